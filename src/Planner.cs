/*
 * Builds the chat page and several modal dialogs of the planner form: a recycle bin with restore,
 * a task's change history, the team's weekly workload and a template picker. It also uploads one
 * file to a task in parts. BuildChats keeps all chat state in locals that its closures share.
 * setState redraws the controls from that state, load fetches one page of messages, and a 6-second
 * timer checks for a newer message. The dialogs fill a list from Dialog and show it modally. The
 * upload asks the server for a target, sends the file part by part while collecting each part's
 * ETag, then registers the parts with the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class Planner : Form {
    /// <summary>
    /// 524288 is 512 × 1024 bytes. Each PUT body in UploadPresignedAttachment is at most this size,
    /// and its read buffer is allocated at exactly this length.
    /// </summary>
    private const int AttachmentPartSize = 524288;
    /// <summary>
    /// 52428800 is 50 × 1024 × 1024 bytes. It is the inclusive upper bound that FileAttachmentSize
    /// accepts, matching the "50 МБ" in its error text.
    /// </summary>
    private const int AttachmentLimit = 52428800;
    private const string UpdateOrigin = "https://team-planner-updates.example/";
    private const string ReleasePublicKey = "BgIAAACkAABSU0ExAAwAAAEAAQDtxIx7sJr6vFrWPNz4rlbZ3jchc/pMU6f8waUM+5bvxhvfHRILxUMa8NSOTtoQg6ciA8xscz1UBdyK8YqhwV4GL8VUXMwWfNRdHgzbqIOw9WGod6/6/QdSUQuQPYxiQNkZs7POXTdvZciioyJCzx6ESFuN3rU42seOOG7x0360QvB8vFUO0NVYrfippIjPKNFaPUppsFTbKNyWFBetvwCZc7kxwv4nDouiXHaNJnDrkRAwO6wDRcQtn08D+mbFR5TOS0NpdzoCuE2J1GmOkOUKmAADBTkuvLNVMIViPOeqdJcjlAZER698HGlRPBa8YS1kQOsJUcVmi4hDLymciyykbrsEo3sjKWOZtlIXQ3OkY8BUkyi2Mk2EUdgK3PWVB+ZEMV+CsgagLN5zQ5V8RgkbEIzj4W2x7C713LeyYL0lFvO7nxGElKHoc+Eu7u6jpy225QIaxCbxOUaDzsuvyTzKAxQt+kbDGuCpy07VXgrnxIqjZ8zIi61L3A5igYbqZ7w=";
    private const string TaskDragFormat = "TeamPlanner.Task";
    /// <summary>
    /// Lets EnterChats skip rebuilding when the chat page is already shown.
    /// </summary>
    private bool showingChats;
    /// <summary>
    /// The chat tab to reopen: 0 personal, 1 task, 2 archive. BuildChats reads it once and setState
    /// writes it back, so the tab survives page rebuilds.
    /// </summary>
    private int chatSection;
    private int chatEntry;
    /// <summary>
    /// Task group id whose chat should be selected on the next chat page build; setState resets it
    /// to 0 once it has been used.
    /// </summary>
    private int requestedChat;
    /// <summary>
    /// Unsent message text keyed by chat path. BuildChats captures this same instance, so drafts
    /// outlive each rebuilt chat page.
    /// </summary>
    private readonly Dictionary<string, string> chatDrafts;
    private bool createdOnly;
    private int? focusedComment;
    private TableLayoutPanel root;
    private readonly JavaScriptSerializer json;
    private readonly SessionStore sessionStore;
    private readonly string settingsPath;
    private CookieContainer cookies;
    private CookieContainer refreshing;
    private RememberedSession rememberedSession;
    private bool rememberRequested;
    private Uri server;
    private Dictionary<string, object> profile;
    private Dictionary<string, object>[] tasks;
    private Dictionary<string, object>[] team;
    private Dictionary<string, object>[] assignable;
    private readonly System.Windows.Forms.Timer presenceTimer;
    private Dictionary<string, object>[] colleagues;
    private FlowLayoutPanel presenceList;
    private bool presenceFetching;
    private bool presenceAvailable;
    private readonly string themePath;
    private bool checkingUpdates;
    private bool todayMode;
    private bool calendarMode;
    private bool reviewMode;
    private bool monthCalendar;
    private DateTime calendarDate;
    private PlannerButton reviewPage;
    private PlannerButton inboxButton;
    private int unreadInbox;
    private bool fetchingInbox;
    private bool listMode;
    private bool showTeamTasks;
    private bool overdueOnly;
    private bool staffTasksOnly;
    private bool repeatingOnly;
    private bool openingTask;
    private Dictionary<string, object> draggedTask;
    private bool movingTask;
    private string searchTerm;
    private int statusFilter;
    private int priorityFilter;
    private int assigneeFilter;
    private TextBox taskSearch;
    private Action updateTaskPage;
    private PlannerButton personalPage;
    private PlannerButton teamPage;
    /// <summary>
    /// Win32 SendMessage with Unicode marshalling, so a string lParam is passed as a pointer to
    /// UTF-16 text.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, string lParam);

    /// <summary>
    /// Returns early when the chat page is already up and no task chat is requested. A nonzero
    /// taskId always rebuilds, so that BuildChats can preselect that task's chat.
    /// </summary>
    private void EnterChats(int taskId = 0) {
        if (showingChats && taskId == 0) return;
        showingChats = true;
        requestedChat = taskId;
        DrawBoard();
    }
    /// <summary>
    /// Builds the chat page and wires every handler as a closure over shared locals. Its data
    /// appears only after HandleCreated: the directory loads first, then setState fills the list,
    /// then the poller starts, then the chosen chat's history loads.
    /// </summary>
    private Control BuildChats() {
        // Captured at build time and sent as the "user" field. loadDirectory compares it with
        // cookies by reference and drops results that arrive after the session object changed.
        var session = cookies;
        // Starts empty so the first setState shows the placeholder. loadDirectory later stores the
        // combined person and group list under the "people" key, and setState reads only that key.
        var directory = new Dictionary<string, object> { { "people", new Dictionary<string, object>[0] }, { "groups", new Dictionary<string, object>[0] } };

        var page = new BufferedLayout { Dock = DockStyle.Fill, Padding = new Padding(30, 24, 30, 22), ColumnCount = 1, RowCount = 2, Margin = new Padding(0), BackColor = Palette.Canvas };
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var heading = new NotebookHeader { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
        var titleLabel = StyledLabel("Чаты", Palette.Title, Palette.Ink, new Padding(0));
        titleLabel.BackColor = Color.Transparent;
        titleLabel.Location = new Point(18, 6);
        heading.Controls.Add(titleLabel);
        heading.Resize += (sender, args) => titleLabel.Width = Math.Max(1, heading.ClientSize.Width - 32);
        page.Controls.Add(heading, 0, 0);

        // Started in the HandleCreated handler and stopped when the page is disposed.
        var poller = new System.Windows.Forms.Timer { Interval = 6000 };

        var shell = new BufferedLayout { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.Controls.Add(shell, 0, 1);

        var listPanel = new Surface(Palette.White, Palette.Border, 14) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(8) };
        var sidebar = new BufferedLayout { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
        sidebar.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        sidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var chooser = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0) };
        string[] tabNames = { "Личные", "Задачи", "Архив" };
        PlannerButton[] tabButtons = new PlannerButton[tabNames.Length];
        // Working copy of the tab index. Clicks and loadDirectory change it, and setState copies
        // it back to chatSection.
        int section = chatSection;
        for (int i = 0; i < tabNames.Length; i++) {
            chooser.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / tabNames.Length));
            var tab = new PlannerButton(Palette.White, Palette.AccentWash, Palette.Ink, Color.Empty, false) { Text = tabNames[i], Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(2, 0, 2, 0), Margin = new Padding(0, 0, 2, 4) };
            tabButtons[i] = tab;
            chooser.Controls.Add(tab, i, 0);
        }
        // The fixed 43 px item height fits two lines: the name at y+8 with height 19 and the
        // detail at y+27 with height 14, ending at 41.
        var channels = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BackColor = Palette.White, ForeColor = Palette.Ink, BorderStyle = BorderStyle.None, Font = Palette.SmallStrong, AccessibleName = "Список чатов", DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 43 };
        channels.DrawItem += (sender, e) => {
            e.DrawBackground();
            // DrawItem can fire with index -1, or with a stale index while the items are being
            // refilled.
            if (e.Index < 0 || e.Index >= channels.Items.Count) return;
            const int rightInset = 11;
            // The row is inset 8 px on each side, and the text starts 15 px into the row and stops
            // 11 px short of its right edge. For a 240 px item, bounds are 224 wide and the text
            // gets 224 − 15 − 11 = 198 px.
            Rectangle bounds = new Rectangle(e.Bounds.Left + 8, e.Bounds.Top, e.Bounds.Width - 16, e.Bounds.Height);
            int textWidth = bounds.Width - 15 - rightInset;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Color background = selected ? Palette.AccentWash : Palette.White;
            using (SolidBrush backBrush = new SolidBrush(background)) e.Graphics.FillRectangle(backBrush, e.Bounds);
            if (selected) using (Pen border = new Pen(Palette.AccentSoft)) e.Graphics.DrawRectangle(border, bounds.X, bounds.Y + 1, bounds.Width - 1, bounds.Height - 3);
            var entry = channels.Items[e.Index] as Dictionary<string, object>;
            using (SolidBrush textBrush = new SolidBrush(Palette.Ink)) e.Graphics.DrawString(entry == null ? channels.GetItemText(channels.Items[e.Index]) : TextOf(entry, "name"), Palette.SmallStrong, textBrush, new Rectangle(bounds.X + 15, bounds.Y + 8, textWidth, 19));
            // The placeholder string is not a dictionary, so entry is null and the empty map
            // yields an empty subtitle.
            string subtitle = OptionalText(entry ?? new Dictionary<string, object>(), "detail");
            using (SolidBrush brush = new SolidBrush(Palette.Muted)) e.Graphics.DrawString(string.IsNullOrEmpty(subtitle) ? "" : subtitle, Palette.Small, brush, new Rectangle(bounds.X + 15, bounds.Y + 27, textWidth, 14));
        };
        sidebar.Controls.Add(chooser, 0, 0);
        sidebar.Controls.Add(channels, 0, 1);
        listPanel.Controls.Add(sidebar);
        shell.Controls.Add(listPanel, 0, 0);

        var detail = new Surface(Palette.White, Palette.Border, 14) { Dock = DockStyle.Fill, Padding = new Padding(14), Margin = new Padding(0) };
        var detailLayout = new BufferedLayout { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = new Padding(0) };
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 41));
        detail.Controls.Add(detailLayout);
        shell.Controls.Add(detail, 1, 0);
        Label title = new Label { Text = "Выберите чат", Dock = DockStyle.Fill, Height = 40, ForeColor = Palette.Ink, Font = Palette.Heading, AutoEllipsis = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 4) };
        detailLayout.Controls.Add(title, 0, 0);
        var history = Row(new Padding(0));
        Button older = QuietButton(history, "Ранее");
        older.AccessibleName = "Загрузить более ранние сообщения";
        // Stays off until a load reports morePagesAvailable; setState then enables it when nothing
        // is busy.
        older.Enabled = false;
        Label notice = StyledLabel("", Palette.Small, Palette.Muted, new Padding(0, 8, 0, 0));
        history.Controls.Add(notice);
        detailLayout.Controls.Add(history, 0, 1);
        var messageScroller = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, BackColor = Palette.Canvas, AccessibleName = "История сообщений" };
        Surface ledger = new Surface(Palette.Canvas, Palette.Border, 9) { Dock = DockStyle.Fill, Padding = new Padding(9), Margin = new Padding(0, 0, 0, 7) };
        ledger.Controls.Add(messageScroller);
        detailLayout.Controls.Add(ledger, 0, 2);
        // The 2000 limit matches the counter label beneath, which turns red from 1900 characters.
        var input = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 2000, BorderStyle = BorderStyle.None, AccessibleName = "Сообщение", BackColor = Palette.White, ForeColor = Palette.Ink };
        Surface composeBox = new Surface(Palette.White, Palette.Border, 9) { Dock = DockStyle.Fill, Padding = new Padding(7), Margin = new Padding(0) };
        composeBox.Controls.Add(input);
        detailLayout.Controls.Add(composeBox, 0, 3);
        var composer = Row(new Padding(0, 4, 0, 0));
        var sendMessage = QuietButton(composer, "Отправить");
        sendMessage.SetColors(Palette.Accent, Palette.AccentHover, Palette.OnAccent);
        // The counter must stay the last control in composer, because the second TextChanged
        // handler finds it by that position.
        composer.Controls.Add(StyledLabel("0/2000", Palette.Small, Palette.Muted, new Padding(8, 10, 0, 0)));
        detailLayout.Controls.Add(composer, 0, 4);

        // Rows of the last loaded page. The send check and the poller's scroll restore read it.
        var shown = new Dictionary<string, object>[0];
        var drafts = chatDrafts;
        // Path of the selected chat, or null when none is chosen; every action requires it.
        string channelPath = null;
        // Text of the newest shown message and the path it was loaded for. The poller compares
        // both against its probe to decide whether to reload.
        object lastBody = null;
        string lastPath = null;
        // Key of the last message sent. The poller skips a probed message carrying this key.
        string submitNonce = null;
        // Message ids: oldest is the paging cursor for "Ранее", and latest is the newest id from
        // the last full reload.
        long oldest = 0, latest = 0;
        // Busy flags. loading, sending and filling block the poller and each other, and refilling
        // stops setState from re-entering through SelectedIndexChanged.
        bool filling = false, loading = false, sending = false, archived = false, more = false, initialized = false, refilling = false;
        int pollCount = 0;
        // The directory's people and task groups become path entries, one per chat, that the
        // sections filter by prefix.
        Func<Task> loadDirectory = async () => {
            var data = await Api("chat");
            if (page.IsDisposed || !ReferenceEquals(session, cookies)) return;
            // Person id 7 gives path "/planner/finalFrom/person/finalTo/person/7".
            var entries = Items(data, "people").Select(person => new Dictionary<string, object> { { "path", "/planner/finalFrom/person/finalTo/person/" + Id(person) }, { "name", TextOf(person, "name") }, { "detail", "Личный чат" } }).ToList();
            foreach (var group in Items(data, "groups")) {
                bool closed = Yes(group, "archived");
                string kind = closed ? "task-archive" : "task";
                // An archived group 12 gives ".../task-archive/finalTo/task-archive/12", and an
                // open one ".../task/finalTo/task/12". Only group entries carry groupId, which
                // setState reads when matching a requested chat.
                entries.Add(new Dictionary<string, object> { { "path", "/planner/finalFrom/" + kind + "/finalTo/" + kind + "/" + Id(group) }, { "name", TextOf(group, "name") }, { "detail", closed ? "Архив задачи" : "Чат задачи" }, { "groupId", Id(group) } });
                // A chat requested from a task card opens the section that holds it.
                if (Id(group) == requestedChat) section = closed ? 2 : 1;
            }
            directory["people"] = entries.ToArray();
        };
        // A chat is chosen, and its history has been loaded.
        Func<int> filled = () => (channelPath != null ? 1 : 0) + (channelPath != null && lastPath == channelPath ? 1 : 0);
        // Builds bubbles without day headings, off screen. The poller uses them only to add up
        // their heights.
        Func<object, Control[]> rows = messages => ((System.Collections.IEnumerable)messages).Cast<Dictionary<string, object>>().Select(row => Bubble(row, false)).ToArray();
        // Queues the action on the page's UI thread through BeginInvoke. Before the handle exists
        // or after disposal, the action is silently dropped.
        Action<Action> onPage = action => {
            if (page.IsHandleCreated && !page.IsDisposed) page.BeginInvoke(action);
        };
        // Rebuilds the tabs, the chat list, the selection, the title, the draft and the enabled
        // states from the shared locals. It is called after every state change.
        Action setState = () => {
            for (int i = 0; i < tabButtons.Length; i++) MarkSelected(tabButtons[i], i == section);
            chatSection = section;
            string onlyPath = section == 0 ? "/planner/finalFrom/person/finalTo/person/" : (section == 1 ? "/planner/finalFrom/task/finalTo/task/" : "/planner/finalFrom/task-archive/finalTo/task-archive/");
            // Filters by ordinal prefix. ".../finalFrom/task/" does not match archive paths,
            // because those continue "task-archive" after "finalFrom/".
            var filtered = Array.FindAll(directory["people"] as Dictionary<string, object>[] ?? new Dictionary<string, object>[0], path => TextOf(path, "path").StartsWith(onlyPath, StringComparison.Ordinal));
            // Taken before Items.Clear resets it, so the same index can be reselected after the
            // refill.
            int selected = channels.SelectedIndex;
            // Refilling the list raises SelectedIndexChanged, whose handler calls setState again.
            refilling = true;
            channels.Items.Clear();
            // A placeholder string stands in for an empty list, which leaves no chat chosen; the
            // draw handler shows it through GetItemText because it is not a dictionary.
            if (filtered.Length == 0) { channels.Items.Add("—----- Нет диалогов -----—"); channelPath = null; }
            else {
                channels.Items.AddRange(filtered);
                // Runs only on the first fill with entries: either the requested task chat is
                // found, or the old index is clamped into range.
                if (channelPath == null && !initialized) {
                    initialized = true;
                    if (requestedChat != 0) {
                        for (int i = 0; i < filtered.Length; i++) {
                            Dictionary<string, object> item = filtered[i];
                            // channelPath is null in this branch, so this is always the item's own
                            // path.
                            string itemPath = channelPath ?? TextOf(item, "path");
                            // A requested task chat is matched among the section's task paths
                            // longer than the bare prefix, by groupId.
                            if (itemPath.StartsWith(onlyPath, StringComparison.Ordinal) && itemPath.Length > onlyPath.Length && ToLong(item["groupId"]) == requestedChat) {
                                selected = i;
                                break;
                            }
                        }
                        // Cleared so that later refills do not jump back to the requested chat.
                        requestedChat = 0;
                    } else selected = Math.Min(Math.Max(selected, 0), filtered.Length - 1);
                }
                // On later refills, a list that shrank keeps its last entry selected instead of an
                // index past the end.
                if (selected >= filtered.Length) selected = filtered.Length - 1;
                if (selected < 0) {
                    channelPath = null;
                    history.Visible = false;
                } else {
                    channels.SelectedIndex = selected;
                    channelPath = TextOf(filtered[selected], "path");
                    // The "Ранее" row shows only for open task chats; personal and archive chats
                    // hide it.
                    history.Visible = channelPath.StartsWith("/planner/finalFrom/task/", StringComparison.Ordinal);
                }
            }
            refilling = false;
            // The list and the send button are locked while a load or send is running, so the chat
            // cannot change under it.
            channels.Enabled = !(loading || sending);
            sendMessage.Enabled = channelPath != null && !(loading || sending);
            // Writing needs a real chat path and a selected item that is still in the list.
            // Splitting "/planner/finalFrom/person/finalTo/person/7" on '/' gives 8 parts, the
            // first empty.
            bool canWrite = channelPath != null && channelPath.Split('/').Length > 4 && Array.IndexOf(channels.Items.OfType<object>().ToArray(), channels.SelectedItem) >= 0;
            input.Enabled = canWrite;
            string savedDraft;
            // Restores the draft saved for this chat. Setting Text raises TextChanged, which
            // writes back the same value.
            input.Text = channelPath != null && drafts.TryGetValue(channelPath, out savedDraft) ? savedDraft : "";
            input.SelectionStart = input.Text.Length;
            older.Enabled = more && !(loading || sending);
            title.Text = (!string.IsNullOrEmpty(channelPath)) ? TextOf(Array.Find(filtered, path => TextOf(path, "path") == channelPath), "name") : "Выберите чат";
            for (int index = 0; index < tabButtons.Length; index++) {
                PlannerButton chip = tabButtons[index];
                // The active tab gets a fixed colour and the others get ChipColor of their text. A
                // chip is repainted only when its style string changes.
                string color = section == index ? "#D9771F" : ChipColor(chip.Text);
                if (chip.Style != color) { chip.Style = color; chip.Invalidate(); }
            }
        };
        Action resizeBubbles = () => {
            // Follow the flow panel's client area, not the scrollbar-free parent.
            // Otherwise a scrollbar appears and the bubbles keep their old width.
            // Leave enough room for ledger padding, borders and the scrollbar.
            int width = Math.Max(260, messageScroller.ClientSize.Width - 74);
            foreach (Control bubble in messageScroller.Controls) {
                bubble.MaximumSize = new Size(width, 0);
                bubble.Margin = new Padding(0, 0, 0, 18);
            }
        };
        messageScroller.Resize += (sender, args) => {
            resizeBubbles();
            // The layout is queued, so it runs after the resize has finished.
            onPage(() => messageScroller.PerformLayout());
        };
        // With replace set to true, it loads the newest 40 messages (cursor 0); with false, it
        // loads the 40 before oldest. It does nothing without a chat, while another load runs, or
        // for a replace while archived is set.
        Func<bool, Task> load = async replace => {
            if (channelPath == null || loading || (replace && archived)) return;
            // setState runs with loading set, so the list, send button and "Ранее" are disabled
            // during the request.
            loading = true; setState();
            notice.Text = "Загружаются сообщения…";
            try {
                await Warm();
                // Tries twice. The exception filter swallows only the first failure and waits 120
                // ms; a second failure reaches the outer catch and its message goes to notice.
                for (int attempt = 0; attempt < 2; attempt++) try {
                    Dictionary<string, object> pageMap = Map(await ApiImmediate("POST", "/messages/messages-paginated/load-paginated-messages", new Dictionary<string, object> { { "user", session }, { "path", channelPath }, { "prevCursor", replace ? (object)0 : oldest }, { "size", 40 }, { "searchWord", "" } }, session));
                    var rows = Items(pageMap, "messages");
                    // Each load clears the scroller and shows only the page just returned, so
                    // paging back replaces the view rather than adding to it.
                    onPage(() => {
                        messageScroller.SuspendLayout();
                        messageScroller.Controls.Clear();
                        string lastHeading = "";
                        foreach (var item in rows) {
                            if (item == null) continue;
                            var row = item as Dictionary<string, object>;
                            string day = TextOf(row, "date");
                            // Only the first row of each run of equal dates gets a day heading.
                            // Dates A, A, B give headings on rows 1 and 3.
                            bool newDay = day != lastHeading;
                            lastHeading = day;
                            Control bubble = Bubble(row, newDay);
                            messageScroller.Controls.Add(bubble);
                        }
                        resizeBubbles();
                        messageScroller.PerformLayout();
                        messageScroller.ResumeLayout();
                    });
                    shown = rows;
                    // Drives whether setState enables "Ранее".
                    more = Yes(pageMap, "morePagesAvailable");
                    notice.Text = shown.Length == 0 ? "Сообщений пока нет." : (more ? "Есть более ранние сообщения." : "");
                    if (shown.Length > 0) {
                        // After a load the first row is the oldest shown, and it becomes the
                        // cursor for "Ранее".
                        oldest = Id(shown[0]);
                        long newest = Id(shown[shown.Length - 1]);
                        // Only a full reload moves latest, so after paging back the poller still
                        // compares against the newest page's id.
                        if (replace) latest = newest;
                    }
                    // The poller compares this with the newest probed body.
                    lastBody = shown.Length == 0 ? null : shown[shown.Length - 1]["text"];
                    lastPath = channelPath;
                    onPage(resizeBubbles);
                    return;
                } catch (Exception) when (attempt == 0) { await Task.Delay(120); }
            } catch (Exception exception) {
                notice.Text = exception.Message;
            } finally {
                loading = false;
                setState();            }
        };
        // Drops the paging cursors and reloads the newest page of the selected chat.
        Func<Task> selectChannel = async () => {
            filling = false;
            oldest = latest = 0;
            await load(true);
            setState();
        };
        // Reloads the newest page up to attempts times while the history is shorter than the
        // visible area. It does nothing while any other operation is busy.
        Func<int, Task> fill = async attempts => {
            if (filling || sending || loading || archived || channelPath == null) return;
            filling = true;
            try {
                for (int attempt = 0; attempt < attempts && HistoryShorterThanView(messageScroller); attempt++)
                    await load(true);
            } finally { filling = false; }
        };
        Func<Task> submit = () => AccessErrorsAsync(async () => {
            // Uses the same more-than-four-parts test as canWrite in setState.
            if (channelPath == null || channelPath.Split('/').Length <= 4) {
                MessageBox.Show("Сначала выберите чат.", "Сообщения", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string text = input.Text.Trim();
            if (text.Length == 0) {
                MessageBox.Show("Введите текст сообщения.", "Сообщения", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Kept so the filling flag can be restored after the post-send reload.
            bool wasFillingHistory = filling;
            sending = true;
            setState();
            notice.Text = "Сообщение отправляется…";
            bool accepted = false;
            try {
                // A fresh GUID is sent as "key" and kept in submitNonce, so the poller can
                // recognise this message by its key.
                Dictionary<string, object> response = Map(await ApiImmediate("POST", "/messages/create-message", new Dictionary<string, object> { { "user", session }, { "path", channelPath }, { "text", text }, { "key", submitNonce = Guid.NewGuid().ToString() } }, session));
                // A missing or negative id counts as not accepted: the text stays in the input,
                // and finally clears sending.
                if (ToLong(response.ContainsKey("id") ? response["id"] : null, -1) < 0) return;

                accepted = true;
                // Clearing the input raises TextChanged, which stores an empty draft; the next
                // line then removes the entry.
                input.Text = "";
                drafts.Remove(channelPath);
                notice.Text = "Сообщение отправлено.";
                // sending is cleared before the reload below, because load is not blocked by it.
                // The controls are disabled and repainted by hand for the 320 ms pause.
                sending = false;
                onPage(() => {
                    sendMessage.Enabled = false; input.Enabled = false; channels.Enabled = false;
                    older.Enabled = false;
                    input.Refresh();
                    sendMessage.Refresh();
                    channels.Refresh();
                    older.Refresh();
                });
                await Task.Delay(320);

                filling = wasFillingHistory;
                oldest = latest = 0;
                bool loaded = false;
                // Up to two reloads. Success means the last shown row of this chat has exactly the
                // sent text; otherwise it waits 180 ms and tries again.
                for (int attempt = 0; attempt < 2 && !loaded; attempt++) {
                    try {
                        await load(true);
                        loaded = lastPath == channelPath && shown.Length > 0 && TextOf(shown[shown.Length - 1], "text") == text;
                        if (!loaded) await Task.Delay(180);
                    } catch (Exception) when (attempt == 0) {
                        await Task.Delay(180);
                    }
                }
                if (!loaded) notice.Text = "Сообщение отправлено. История обновляется…";
            }
            catch (Exception error) {
                // Once the server has accepted the message, later errors only go to notice.
                // Earlier errors are rethrown to the Click or KeyDown handler, which shows a
                // message box.
                if (accepted) {
                    filling = wasFillingHistory;
                    oldest = latest = 0;
                    notice.Text = error.Message + ". Страница остаётся открытой.";
                }
                else throw;
            }
            finally {
                sending = false;
                setState();
                onPage(() => input.Refresh());
            }
        });
        channels.SelectedIndexChanged += async (sender, args) => {
            // setState's Items.Clear and SelectedIndex assignment raise this event themselves.
            if (refilling) return;
            filling = false;
            // setState copies the new SelectedIndex into channelPath before the load.
            setState();
            try {
                await load(true);
                setState();
            } catch (Exception ex) { notice.Text = ex.Message; }
        };
        for (int i = 0; i < tabButtons.Length; i++) {
            int index = i;
            tabButtons[i].Click += async (sender, args) => {
                bool changed = section != index;
                section = index;
                filling = false;
                setState();
                // Clicking the current tab only redraws it; nothing is reloaded.
                if (!changed) return;
                onPage(() => detail.PerformLayout());
                // The layout passes around short delays let the resized detail area settle. The
                // second load, after resetting the cursors, reloads the newest page again.
                await Task.Delay(60);
                onPage(() => {
                    detail.PerformLayout();
                    messageScroller.PerformLayout();
                });
                try {
                    await load(true);
                    setState();
                    onPage(() => messageScroller.PerformLayout());
                    await Task.Delay(120);
                    oldest = latest = 0;
                    onPage(() => messageScroller.Refresh());
                    await load(true);
                    setState();
                    onPage(() => {
                        messageScroller.Refresh();
                        Refresh();
                    });
                }
                catch (Exception error) { notice.Text = error.Message; }
            };
        }
        // filling is held during paging, so the poller and fill do not start a reload over the
        // older page.
        older.Click += async (sender, args) => { filling = true; setState(); try { await load(false); } catch (Exception ex) { notice.Text = ex.Message; } finally { filling = false; setState(); } };
        sendMessage.Click += async (sender, args) => {
            filling = false;
            setState();
            try {
                await submit();
            } catch (Exception ex) {
                sending = false;
                setState();
                onPage(() => MessageBox.Show(ex.Message, "Отправка не выполнена", MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
        };
        input.TextChanged += (sender, args) => {
            if (channelPath != null) drafts[channelPath] = input.Text;
        };
        input.KeyDown += async (sender, args) => {
            // Enter without Shift sends, and Shift+Enter inserts a new line. SuppressKeyPress
            // stops Enter from also adding a line break.
            if (args.KeyCode != Keys.Enter || args.Shift || !input.Enabled || sending) return;
            args.SuppressKeyPress = true;
            filling = false;
            setState();
            try {
                await submit();
            } catch (Exception ex) {
                sending = false;
                setState();
                onPage(() => MessageBox.Show(ex.Message, "Отправка не выполнена", MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
        };
        poller.Tick += async (sender, args) => {
            // Polls are background checks. Do not start one while the user is
            // interacting with the channel controls or scrolling older messages.
            if (Form.ActiveForm != this) return;
            // Polls only when the current chat's history is loaded, nothing is busy, and the
            // scroller is at its top position.
            if (!page.Visible || filled() < 2 || loading || sending || filling ||
                messageScroller.VerticalScroll.Value > messageScroller.VerticalScroll.Minimum) return;
            // Captured so that a chat switch during the awaits can be detected and the result
            // dropped.
            string polledPath = channelPath;
            try {
                await Warm();
                DateTime probed = DateTime.Now;
                // A page of size 1 returns only the newest message, which is all the comparison
                // needs.
                Dictionary<string, object> latestPage = Map(await ApiImmediate("POST", "/messages/messages-paginated/load-paginated-messages", new Dictionary<string, object> { { "user", session }, { "path", polledPath }, { "prevCursor", 0 }, { "size", 1 }, { "searchWord", "" } }, session));
                if (polledPath != channelPath) return;
                // A probe that answered more than 5 s late is discarded.
                if (!messageScroller.Visible || DateTime.Now - probed > TimeSpan.FromSeconds(5)) return;
                bool newLatest = false;
                foreach (object messageValue in Items(latestPage, "messages")) {
                    var message = messageValue as Dictionary<string, object>;
                    if (message == null) continue;
                    newLatest = true;
                    object newestBody = message.ContainsKey("text") ? message["text"] : null;
                    // Background checks must neither scroll the user nor duplicate a message
                    // returned by the send action or shown automatically while the user waits.
                    bool showsSubmittedMessage = !string.IsNullOrEmpty(submitNonce) && TextOf(message, "key") == submitNonce;
                    // Any unseen newest row is new: equal body text from two
                    // people is distinct and must not be suppressed at a
                    // nominal batch boundary.
                    if (!showsSubmittedMessage && (Id(message) != latest || !Equals(newestBody, lastBody) || lastPath != polledPath)) {
                        onPage(() => lastBody = newestBody);
                        // Measured again after the awaits, because the user may have scrolled
                        // since the entry check.
                        bool keepViewport = messageScroller.VerticalScroll.Value > messageScroller.VerticalScroll.Minimum;
                        long remembered = latest;
                        await load(true);
                        DateTime finished = DateTime.Now;
                        if (!page.Visible || channelPath != polledPath || DateTime.Now - finished > TimeSpan.FromSeconds(5)) return;
                        if (keepViewport) try {
                            // Counts rows on the new page older than the previous newest id. With
                            // latest 50 and new ids 45–60, the five rows 45–49 count.
                            long prepend = shown.Count(shownMessage => Id(shownMessage) < remembered);
                            if (prepend > 0) {
                                // Fetches that many rows from before oldest and builds them off
                                // screen, only to measure their heights.
                                Dictionary<string, object> moved = Map(await ApiImmediate("POST", "/messages/messages-paginated/load-paginated-messages", new Dictionary<string, object> { { "user", session }, { "path", polledPath }, { "prevCursor", oldest }, { "size", prepend }, { "searchWord", "" } }, session));
                                if (polledPath != channelPath) return; // A new user gesture supersedes this poll.
                                if (!page.Visible || DateTime.Now - finished > TimeSpan.FromSeconds(5)) return;
                                var added = rows(moved["messages"]);
                                if (added.Length >= prepend)
                                    onPage(() => {
                                        // Scrolls down by the height plus vertical margins of the
                                        // measured rows, capped at the scroll maximum.
                                        messageScroller.VerticalScroll.Value = Math.Min(messageScroller.VerticalScroll.Maximum, added.Sum(row => row.Height + row.Margin.Vertical));
                                        messageScroller.PerformLayout();
                                    });
                            }
                        } catch (Exception) { }
                    }
                    // The probe holds one message, so only the first valid one is considered.
                    break;
                }
                // An empty chat still counts as loaded for this path, so filled() stays at 2.
                if (!newLatest) {
                    lastBody = null;
                    lastPath = polledPath;
                }
                // A mid-flight open/send request owns the visible state.  A stale
                // background response must not reintroduce the old chip/button enabledness.
                if (!loading && !sending && channelPath == polledPath) setState();
            } catch (Exception) { }
            // Every fifth tick yields once to the message loop.
            if (++pollCount % 5 == 0) await Task.Yield();
        };
        // Lets setState run its one-time selection after the directory has loaded.
        initialized = false;
        page.HandleCreated += async (sender, args) => {
            // Order matters: without the directory, setState shows the placeholder, and without a
            // selection, selectChannel has nothing to load.
            await loadDirectory();
            setState();
            poller.Start();
            await selectChannel();
        };
        page.Disposed += (sender, args) => poller.Stop();
        input.TextChanged += (sender, args) => {
            Label counter = composer.Controls[composer.Controls.Count - 1] as Label;
            if (counter != null) {
                counter.Text = input.TextLength.ToString() + "/2000";
                // Turns red from 1900 of the 2000 allowed characters.
                counter.ForeColor = input.TextLength >= 1900 ? Palette.Red : Palette.Muted;
            }
        };
        MarkSelected(tabButtons[section], true);
        setState();        return page;
    }

    /// <summary>
    /// Returns false with no profile, or when created_by is missing or null. Otherwise it compares
    /// it as an int with the profile's id.
    /// </summary>
    private bool CreatedByMe(Dictionary<string, object> task) {
        return profile != null && task.ContainsKey("created_by") && task["created_by"] != null && Convert.ToInt32(task["created_by"]) == Id(profile);
    }
    /// <summary>
    /// Lists up to 100 deleted items and shows only TASK rows. A click restores the task, with its
    /// leading 'T' stripped ("T42" becomes "42"), and closes with OK. An OK result reopens the
    /// dialog with a fresh list; any other result ends it.
    /// </summary>
    private async Task ShowRecentlyDeleted() {
        var result = await ApiImmediate("GET", "/api/planner/tasks/recently-deleted?size=100&type=task");
        var items = Items(Map(result), "content");

        FlowLayoutPanel list;
        var dialog = Dialog("Корзина", out list, 430);
        foreach (var row in items) {
            if (TextOf(row, "type") != "TASK") continue;
            var button = QuietButton(list, TextOf(row, "title_task") + " · " + TextOf(row, "deleted_date"));
            button.Font = Palette.ItemFont;
            button.Width = 410;
            button.Click += async (sender, args) => {
                await Api("POST", "/api/planner/tasks/" + TextOf(row, "id").TrimStart('T') + "/restore");
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
                await RefreshBoard();
            };
        }
        try {
            if (dialog.ShowDialog(this) == DialogResult.OK) await ShowRecentlyDeleted();
        } finally {
            dialog.Dispose();
        }
    }

    /// <summary>
    /// Joins people ids into names separated by ", ". An unknown id 7 becomes "Участник 7", and a
    /// null value gives an empty string.
    /// </summary>
    private static string HistoryPeople(object value, IDictionary<int, string> people) {
        return string.Join(", ", Enumerable.Cast<object>((System.Collections.IEnumerable)value ?? new object[0])
            .Select(person => { string name; return people.TryGetValue(Convert.ToInt32(person), out name) ? name : "Участник " + person; }));
    }
    /// <summary>
    /// Builds one summary line per history entry by comparing the old and new entity maps field by
    /// field. Cookies are passed only when no profile is loaded.
    /// </summary>
    private async Task ShowHistory(Form owner, string path) {
        Dictionary<string, object> result = Map(await ApiImmediate("GET", "/api/planner/rough-copies/" + path.TrimStart('T') + "/history?body=", profile == null ? cookies : null));
        var people = new Dictionary<int, string>();
        // Maps person id to full name. A repeated id keeps the last name given.
        foreach (Dictionary<string, object> person in Items(result, "person")) {
            people[Id(person)] = TextOf(person, "fio");
        }

        FlowLayoutPanel list;
        var dialog = Dialog("История задачи", out list, 520);
        foreach (var row in Items(result, "history")) {
            // A null side becomes an empty map, so every field on it reads as absent.
            Dictionary<string, object> before = row["oldEntity"] == null ? new Dictionary<string, object>() : (Dictionary<string, object>)row["oldEntity"];
            Dictionary<string, object> after = row["newEntity"] == null ? new Dictionary<string, object>() : (Dictionary<string, object>)row["newEntity"];
            // Task entries read "Задача обновлена". Other entries count as a draft update when
            // both sides have an id, and as a draft creation otherwise.
            string summary = TextOf(row, "entity") == "task" ? "Задача обновлена" : (before.ContainsKey("id") && after.ContainsKey("id") ? "Черновик задачи обновлён" : "Создан черновик задачи");
            // Mentioned only when the flag flips in either direction.
            if (Yes(before, "gos") && !Yes(after, "gos")) summary += ". Гособоронзаказ: нет";
            if (Yes(after, "gos") && !Yes(before, "gos")) summary += ". Гособоронзаказ: да";
            if (!Same(before, after, "title")) summary += ". Задача: " + TextOf(before, "title") + " → " + TextOf(after, "title");
            if (!Same(before, after, "description")) summary += ". Текст изменён";
            // A change to either end of the deadline shows both ranges through DateLabel. A
            // missing key is passed to ToLong as null.
            if (!Same(before, after, "deadlineStart") || !Same(before, after, "deadlineEnd")) summary += ". Срок: " + DateLabel(ToLong(before.ContainsKey("deadlineStart") ? before["deadlineStart"] : null), ToLong(before.ContainsKey("deadlineEnd") ? before["deadlineEnd"] : null)) + " → " + DateLabel(ToLong(after.ContainsKey("deadlineStart") ? after["deadlineStart"] : null), ToLong(after.ContainsKey("deadlineEnd") ? after["deadlineEnd"] : null));
            if (!Same(before, after, "statusId")) summary += ". Статус: " + TextOf(before, "status") + " → " + TextOf(after, "status");
            // The author is compared only when both sides have one; both ids must be in the
            // history's person list, or the indexer throws.
            if (before.ContainsKey("userTypeId") && after.ContainsKey("userTypeId") && !Same(before, after, "userTypeId")) summary += ". Автор: " + people[Convert.ToInt32(before["userTypeId"])] + " → " + people[Convert.ToInt32(after["userTypeId"])];
            object beforeAssignees = before.ContainsKey("assignees") ? before["assignees"] : null;
            object afterAssignees = after.ContainsKey("assignees") ? after["assignees"] : null;
            // Compared as normalised JSON text, so lists that serialise the same count as
            // unchanged.
            if (!string.Equals(NormalJson(beforeAssignees), NormalJson(afterAssignees), StringComparison.Ordinal))
                summary += ". Исполнители: " + HistoryPeople(beforeAssignees, people) + " → " + HistoryPeople(afterAssignees, people);
            // Each group type listed on the entry is compared by its code, and the changed ones
            // are joined with "; ".
            var changedGroupTypes = Items(row, "homeGroupTypes").Where(type => !Same(before, after, "homeGroupTypes", TextOf(type, "code")))
                .Select(type => TextOf(type, "name") + ": " + HistoryPeople(before.ContainsKey("homeGroupTypes") ? before["homeGroupTypes"] : null, people) + " → " + HistoryPeople(after.ContainsKey("homeGroupTypes") ? after["homeGroupTypes"] : null, people)).ToArray();
            if (changedGroupTypes.Length != 0)
                summary += ". Группы работ: " + string.Join("; ", changedGroupTypes);

            // The header line is the date, then the user's name, plus a note when the whole
            // history is shown.
            var date = LabelFor(TextOf(ValueOfMap(row, "date"), "date") + " · " + TextOf(row, "user_name") + (Yes(row, "full") ? " · показана вся история" : ""), false);
            date.Width = 500;
            var text = LabelFor(summary, false);
            text.Width = 500;
            // Screen readers get the full text even when a label is cut off.
            foreach (Label label in new[] { date, text }) label.AccessibleDescription = label.Text;
            list.Controls.Add(date);
            list.Controls.Add(text);
        }
        dialog.ShowDialog(owner);
        dialog.Dispose();
    }

    /// <summary>
    /// Only managers see it. It counts open tasks per active team member for the current
    /// Monday-to-Sunday week.
    /// </summary>
    private void ShowWorkload() {
        if (!Manager) return;
        // Today's date at UTC+5, with the time cut to midnight.
        DateTime today = DateTime.UtcNow.AddHours(5).Date;
        // Steps back to Monday. Sunday (0) gives (0+6)%7 = 6 days back, and Wednesday (3) gives 2.
        DateTime monday = today.AddDays(-((((int)today.DayOfWeek) + 6) % 7));
        DateTime sunday = monday.AddDays(6);
        FlowLayoutPanel list;
        using (var dialog = Dialog("Загрузка команды", out list, 520)) {
            list.Controls.Add(LabelFor("Загрузка команды", true));
            list.Controls.Add(LabelFor(monday.ToString("dd.MM", Russian) + " — " + sunday.ToString("dd.MM", Russian), false));
            var table = new DataGridView { Width = 510, Height = 365, ReadOnly = true, RowHeadersVisible = false, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Palette.White, BorderStyle = BorderStyle.None, AccessibleName = "Загрузка команды по сотрудникам", SelectionMode = DataGridViewSelectionMode.FullRowSelect, EnableHeadersVisualStyles = false, ColumnHeadersHeight = 45 };
            table.ColumnHeadersDefaultCellStyle.BackColor = Palette.RosePaper;
            table.ColumnHeadersDefaultCellStyle.ForeColor = Palette.Ink;
            table.DefaultCellStyle.SelectionBackColor = Palette.AccentWash;
            table.DefaultCellStyle.SelectionForeColor = Palette.Ink;
            table.Columns.Add("name", "Сотрудник");
            table.Columns[0].FillWeight = 155;
            table.Columns.Add("doing", "В работе");
            table.Columns.Add("overdue", "Просрочено");
            table.Columns.Add("thisWeek", "Срок на неделе");
            // Tasks with status index 3 are left out. A task is filed under every person on it, so
            // a task shared by two people counts for both.
            var byPerson = tasks.Where(task => StatusIndex(task) != 3)
                .SelectMany(task => Items(task, "people").Select(person => new { Person = Id(person), Task = task }))
                .ToLookup(item => item.Person, item => item.Task);
            foreach (Dictionary<string, object> person in team.Where(person => !AccessRevoked(person))) {
                Dictionary<string, object>[] checks = byPerson[Id(person)].ToArray();
                // Counts tasks in work (status 1 or 2), overdue tasks, and tasks due between
                // Monday and Sunday inclusive.
                table.Rows.Add(TextOf(person, "name"), checks.Count(task => StatusIndex(task) == 1 || StatusIndex(task) == 2), checks.Count(task => Overdue(task, today)), checks.Count(task => DueDate(task) >= monday && DueDate(task) <= sunday));
            }
            list.Controls.Add(table);
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Returns the template whose button was clicked, passed back through dialog.Tag, or null when
    /// the dialog closes any other way.
    /// </summary>
    private async Task<Dictionary<string, object>> SelectTemplate(Form owner) {
        Dictionary<string, object>[] templates = Items(Map(await ApiImmediate("GET", "/api/planner/templates", profile == null ? cookies : null)), "content");

        FlowLayoutPanel list;
        var dialog = Dialog("Шаблоны и повторяющиеся задачи", out list, 390);
        foreach (var template in templates) {
            // The button shows "все" when autorun is set and "руководитель" otherwise.
            Button button = QuietButton(list, TextOf(template, "name") + " · " + (Yes(template, "autorun") ? "все" : "руководитель"));
            button.Font = Palette.ItemFont;
            button.Width = 370;
            button.Click += (sender, args) => { dialog.Tag = template; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
        }
        DialogResult result = dialog.ShowDialog(owner);
        var picked = result == DialogResult.OK ? (Dictionary<string, object>)dialog.Tag : null;
        dialog.Dispose();
        return picked;    
    }
    /// <summary>
    /// Accepts 1 to 52428800 bytes and throws for an empty or larger file. The limit is far below
    /// int.MaxValue, so the cast cannot overflow.
    /// </summary>
    private static int FileAttachmentSize(long size) {
        if (size < 1L || size > AttachmentLimit) {
            throw new InvalidOperationException("Выберите непустой файл размером до 50 МБ.");
        }
        return (int)size;
    }

    /// <summary>
    /// Asks the server for one multipart target, sends the file in parts of at most 512 KiB to the
    /// same URL, and registers the collected part ETags. It returns a "title (size МБ)" label.
    /// </summary>
    private async Task<string> UploadPresignedAttachment(string path, string source, object version, Action<int, int> progress) {
        int size = FileAttachmentSize(new FileInfo(source).Length);
        var presigned = Map(Response("Prepare file upload", await Api("POST", "/api/filesof/attachments/draft/presigned/with-multipart", new Dictionary<string, object> {
            { "count", 1 }, { "size", size }, { "filenamePrefix", "planner/to/480/" }, { "taskId", path.TrimStart('T') }, { "taskVersion", version }
        })));
        Dictionary<string, object>[] files = Items(presigned, "urls");
        if (files.Length != 1) throw new InvalidOperationException("SNARK did not return a file upload target. No file was attached.");
        var file = files[0];
        var hashes = new List<string>();
        // The part count comes from the server, and the loop below checks each part's length
        // against it.
        int parts = Convert.ToInt32(file["partCount"]);
        using (var input = File.OpenRead(source)) {
            byte[] buffer = new byte[AttachmentPartSize];
            // Each part goes as one request body of partSize bytes, so the buffer holds a full part.
            for (int part = 1; part <= parts; part++) {
                int offset = 0;
                // A single Read may return fewer bytes than asked for, so reading repeats until
                // the buffer is full or the file ends.
                while (offset < buffer.Length) {
                    int read = input.Read(buffer, offset, buffer.Length - offset);
                    if (read == 0) break;
                    offset += read;
                }
                // For a 1,200,000-byte file, parts 1 and 2 expect 524288 bytes each and part 3
                // expects 151,424.
                long expectedLength = size - (long)(part - 1) * AttachmentPartSize;
                int partSize = expectedLength < AttachmentPartSize ? (int)expectedLength : AttachmentPartSize;
                // Throws if the server's part count runs past the file, a part comes up short, or
                // the last part ends before the file's length.
                if (partSize <= 0 || offset != partSize || (part == parts && input.Position != size)) throw new InvalidOperationException("SNARK selected a partially written file. No file was attached.");
                var request = (HttpWebRequest)WebRequest.Create(TextOf(file, "url"));
                request.Method = "PUT";
                request.ContentLength = partSize;
                using (var stream = request.GetRequestStream()) stream.Write(buffer, 0, partSize);
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    // The ETag is required; each part is recorded as "number:tag" for
                    // registration.
                    string tag = response.Headers["ETag"]; if (tag == null || tag.Length == 0) throw new InvalidOperationException("Storage did not confirm a file part. No file was attached.");
                    hashes.Add(part + ":" + tag);
                }
                // Reports the part just sent and the total, starting at 1.
                if (progress != null) progress(part, parts);
            }
        }

        // Registration sends the part tags with the multipart id and both the stored and the
        // original file names.
        var stored = Items(Map(Response("Save file", await Api("POST", "/api/filesof/files/to/480/registrate/task/" + path.TrimStart('T') + "/with-multipart", new Dictionary<string, object> {
            { "hashSums", hashes.ToArray() }, { "multipartId", TextOf(file, "multipartId") }, { "filename", TextOf(file, "filename") }, { "originalTitle", Path.GetFileName(source) }, { "description", "" }, { "archived", false }, { "authorId", Id(profile) }
        }))), "files");
        // Without exactly one stored file, the label uses the presigned name and the local size.
        // 1,200,000 bytes gives 1.1 МБ.
        if (stored.Length != 1) return TextOf(file, "filename") + " (" + Math.Round(size / 1048576.0, 1) + " МБ)";
        var saved = stored[0];
        // Otherwise the label uses the stored title and the server-reported size, in МБ rounded to
        // one decimal.
        return TextOf(saved, "title") + " (" + Math.Round(Convert.ToDecimal(saved["size"]) / 1048576M, 1) + " МБ)";
    }
}
