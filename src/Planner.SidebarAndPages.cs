/*
 * Builds the planner window's sidebar and task pages and keeps small UI state between them.
 * Sidebar adds page buttons according to role, plus the theme selector and the presence list.
 * LoadTheme and SaveTheme keep the theme in a file and in Palette, and SaveTheme also recolours
 * the form. CalendarPage and TodayPage build task views from an array of visible tasks, while the
 * drag, revert and conflict helpers change the task list or reload the board. Three standalone
 * types follow: a counter that reports when a task count grows, a guarded window flash, and a
 * length-and-hash record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    /// <summary>
    /// Set by CalendarPage to the Controls collection of the page it last built.
    /// </summary>
    private Control.ControlCollection calendarControls;
    private readonly TaskOperations taskOperations;

    static Label StyledLabel(string text, Font font, Color color, Padding margin)
    {
        // UseMnemonic is off so an ampersand in a task or person name shows as typed.
        return new Label { Text = text, Font = font, ForeColor = color, Margin = margin, AutoSize = true, UseMnemonic = false };
    }

    static FlowLayoutPanel Row(Padding margin)
    {
        // Children stay on one line because wrapping is off, and the row sizes itself to them.
        return new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Margin = margin
        };
    }

    static PlannerButton QuietButton(Control parent, string text)
    {
        var button = new PlannerButton(Palette.White, Palette.AccentWash, Palette.Ink, Palette.Border)
        {
            Text = text,
            Margin = new Padding(0, 6, 8, 5)
        };
        // The button is already added to parent when it is returned, so callers only attach
        // handlers.
        parent.Controls.Add(button);
        return button;
    }

    static void MarkSelected(PlannerButton button, bool selected)
    {
        button.SetColors(selected ? Palette.AccentWash : Palette.White, Palette.AccentWash,
            selected ? Palette.Accent : Palette.Ink, selected ? Palette.Accent : Palette.Border);
    }

    void MarkPage(PlannerButton page, bool current)
    {
        // CurrentPage is set together with the colours, so the button's state and its look agree.
        page.CurrentPage = current;
        page.SetColors(current ? Palette.SidebarActive : Palette.Sidebar, Palette.SidebarActive, Palette.SidebarText);
    }

    /// <summary>
    /// Run(button, false) claims the button for an action and is false when it is already busy;
    /// Run(button, true) gives it back.
    /// </summary>
    static bool Run(Button button, bool done)
    {
        if (done)
        {
            // Giving back a disposed button changes nothing and still returns true.
            if (!button.IsDisposed) button.Enabled = true;
            return true;
        }
        // A disabled button counts as busy, so a second claim while an action runs gets false.
        if (!button.Enabled) return false;
        button.Enabled = false;
        return true;
    }

    /// <summary>
    /// An unreadable or unknown theme file keeps the default theme.
    /// </summary>
    void LoadTheme()
    {
        try
        {
            PlannerTheme theme;
            // TryParse also accepts numbers, so "7" parses even when no theme has that value;
            // IsDefined rejects such a value.
            if (File.Exists(themePath) && Enum.TryParse(File.ReadAllText(themePath).Trim(), out theme) && Enum.IsDefined(typeof(PlannerTheme), theme))
                Palette.Theme = theme;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    void SaveTheme(PlannerTheme theme)
    {
        // The theme changes for this session even when the file cannot be written, because those
        // errors are ignored.
        Palette.Theme = theme;
        try { Directory.CreateDirectory(Path.GetDirectoryName(themePath)); File.WriteAllText(themePath, theme.ToString()); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        BackColor = root.BackColor = Palette.Canvas;
        ForeColor = Palette.Ink;
    }

    string InboxLabel()
    {
        // Three unread notices add " · 3"; zero adds nothing.
        return "Уведомления" + (unreadInbox > 0 ? " · " + unreadInbox.ToString(Russian) : "");
    }

    Control Sidebar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Palette.Sidebar,
            Padding = new Padding(12, 18, 8, 12),
            Margin = new Padding(0)
        };
        bar.Controls.Add(StyledLabel("Планер команды", Palette.Strong, Palette.Accent, new Padding(6, 0, 0, 2)));
        bar.Controls.Add(StyledLabel(TextOf(profile, "name") + " · " + RoleLabel(profile), Palette.Small, Palette.SidebarText, new Padding(6, 0, 0, 14)));
        // Each page button is added to the bar when it is created, so the order of the calls below
        // is the sidebar's order.
        Func<string, string, PlannerButton> page = delegate(string text, string glyph)
        {
            var button = new PlannerButton(Palette.Sidebar, Palette.SidebarActive, Palette.SidebarText, Color.Empty, true)
            {
                Text = text, IconGlyph = glyph, AutoSize = false, Width = 200, Height = 38, Margin = new Padding(0, 0, 0, 3)
            };
            bar.Controls.Add(button);
            return button;
        };
        // Managers always see the whole team, so they get no personal page.
        if (!Manager)
        {
            personalPage = page("Мои задачи", "check");
            personalPage.Click += delegate { SwitchTaskView(false); };
            MarkPage(personalPage, !showingChats && !showTeamTasks);
        }
        teamPage = page("Задачи команды", "board");
        teamPage.Click += delegate { SwitchTaskView(true); };
        // The team page is current outside chats and review when the user is a manager or has
        // chosen the team view.
        MarkPage(teamPage, !showingChats && !reviewMode && (Manager || showTeamTasks));
        // Reset so that a non-manager does not keep a button from a previous Sidebar call.
        reviewPage = null;
        if (Manager)
        {
            reviewPage = page("На проверке", "clock");
            BindAction(reviewPage, delegate { reviewMode = true; showingChats = false; return RefreshBoard(); });
            MarkPage(reviewPage, !showingChats && reviewMode);
        }
        var chats = page("Чаты", "chat");
        chats.Click += delegate { EnterChats(); };
        MarkPage(chats, showingChats);
        inboxButton = page(InboxLabel(), "alert");
        // Task-returning handlers are attached with BindAction; the other pages use plain Click
        // handlers.
        BindAction(inboxButton, ShowInbox);
        BindAction(page("Корзина", "trash"), ShowTrash);
        if (Admin || Manager) page("Команда", "team").Click += delegate { ShowTeam(); };
        if (Manager) page("Загрузка команды", "clock").Click += delegate { ShowWorkload(); };
        bar.Controls.Add(StyledLabel("Тема", Palette.SmallStrong, Palette.SidebarText, new Padding(6, 10, 0, 3)));
        var theme = new FilterSelector("Тема оформления", ThemeNames, (int)Palette.Theme, 200);
        // The page is rebuilt after the menu's click has finished, because it disposes the selector.
        theme.SelectedIndexChanged += delegate { SaveTheme((PlannerTheme)theme.SelectedIndex); BeginInvoke((Action)DrawBoard); };
        bar.Controls.Add(theme);
        BindAction(page("Проверить обновления", "arrow"), delegate { return CheckUpdates(true); });
        BindAction(page("Выйти", "exit"), SignOutFromBoard);
        bar.Controls.Add(StyledLabel("Сейчас в сети", Palette.SmallStrong, Palette.SidebarText, new Padding(6, 12, 0, 3)));
        // presenceList is replaced here; DrawPresence fills it and returns early whenever it is
        // null or disposed.
        presenceList = Stack(200);
        bar.Controls.Add(presenceList);
        DrawPresence();
        return bar;
    }

    void DrawPresence()
    {
        if (presenceList == null || presenceList.IsDisposed) return;
        presenceList.SuspendLayout();
        // A snapshot is taken first because disposing a control removes it from the collection
        // being walked.
        foreach (Control old in presenceList.Controls.Cast<Control>().ToArray()) old.Dispose();
        // Presence off, no colleagues, or one line per colleague: exactly one of the three is
        // drawn.
        if (!presenceAvailable)
            presenceList.Controls.Add(StyledLabel("Присутствие недоступно", Palette.Small, Palette.Muted, new Padding(6, 2, 0, 2)));
        else if (colleagues.Length == 0)
            presenceList.Controls.Add(StyledLabel("Коллег в сети нет", Palette.Small, Palette.Muted, new Padding(6, 2, 0, 2)));
        else foreach (var colleague in colleagues)
            presenceList.Controls.Add(StyledLabel("● " + TextOf(colleague, "name"), Palette.Small, Palette.SidebarText, new Padding(6, 2, 0, 2)));
        presenceList.ResumeLayout();
    }

    /// <summary>
    /// The shared account acts for the team member chosen here; the server keeps the choice for
    /// the session.
    /// </summary>
    Task ChoosePerson()
    {
        // Row i of the list shows people[i], and the handler relies on that to find the chosen
        // member.
        var people = team.Where(HasAccess).ToArray();
        using (var modal = Dialog("Кто работает в планере", out var panel, 470))
        {
            panel.Controls.Add(LabelFor("Кто работает в планере", true));
            var list = new ListBox { Width = 510, Height = 260, Font = Palette.Strong, BackColor = Palette.White, ForeColor = Palette.Ink };
            list.Items.AddRange(people.Select(person => (object)TextOf(person, "name")).ToArray());
            panel.Controls.Add(list);
            Action(panel, "Выбрать", async delegate
            {
                // With no selection this throws before Close, so the dialog stays open.
                if (list.SelectedIndex < 0) throw new InvalidOperationException("Выберите себя в списке команды.");
                var result = await Api("choose-person", new Dictionary<string, object> { { "member_id", Id(people[list.SelectedIndex]) } });
                // The server's profile replaces the local one before the dialog closes.
                profile = (Dictionary<string, object>)result["profile"];
                modal.Close();
            });
            modal.ShowDialog(this);
        }
        // The dialog is modal, so the work is already done when this completed task is returned.
        return Task.FromResult(0);
    }

    void DrawReview()
    {
        RefreshCurrentTasksView();
    }

    /// <summary>
    /// An async void method cannot be awaited, so every error is caught and reported here.
    /// </summary>
    async void RefreshCurrentTasksView()
    {
        try
        {
            await LoadBoardQuietly();
            // The page is redrawn only while a profile is set and a page updater is registered.
            if (profile != null && updateTaskPage != null) updateTaskPage();
        }
        catch (Exception ex) { ReportActionError(ex, this); }
    }

    void BeginTileTaskDrag(TaskTile tile, Dictionary<string, object> task, int status)
    {
        // Wraps the tile's task in new drag helpers and starts the drag as if from the tile.
        var drag = new TileDrag { laneTask = new LaneTask { task = task }, lane = new LaneCards { planner = this }, tile = tile };
        drag.Begin(tile, EventArgs.Empty);
    }

    void CancelTileTaskDrag()
    {
        // A cancel only clears draggedTask; movingTask is left alone.
        draggedTask = null;
    }

    void RevertTaskUpdate(int id, int fromStatus, string reason)
    {
        // A task no longer on the board is skipped, but the page still redraws and the message
        // still shows.
        var task = tasks.FirstOrDefault(item => Id(item) == id);
        if (task != null) task["status"] = StatusIds[fromStatus];
        if (updateTaskPage != null) updateTaskPage();
        MessageBox.Show(this, "Карточка возвращена в «" + StatusLabels[fromStatus] + "»: " + reason + ".", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void ReportTaskConflict(int id, string message)
    {
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // MessageBox.Show is modal, so the board reloads only after the message is closed.
        RefreshCurrentTasksView();
    }

    void OpenGridTask(DataGridView grid, int rowIndex)
    {
        // Reuses the double-click handler with column 0 of the given row.
        GridCellDoubleClicked(grid, new DataGridViewCellEventArgs(0, rowIndex));
    }

    private sealed class TaskOperations
    {
        private readonly Planner planner;

        public TaskOperations(Planner planner)
        {
            this.planner = planner;
        }

        /// <summary>
        /// Sends the new status with the version of the task as the board holds it.
        /// </summary>
        public Task TransitionTask(int id, string status)
        {
            // First throws InvalidOperationException when the id is not on the board, before any
            // request is sent.
            var task = planner.tasks.First(item => Id(item) == id);
            return planner.Api("tasks/" + id + "/status", new Dictionary<string, object> { { "status", status }, { "version", task["version"] } });
        }
    }

    PlannerButton CalendarButton(string text, EventHandler handler)
    {
        var button = new PlannerButton(Palette.White, Palette.AccentWash, Palette.Ink, Palette.Border) { Text = text };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// The week page shows calendarDate's week; the month page every week that covers its month.
    /// Weeks start on Monday.
    /// </summary>
    Control CalendarPage(Dictionary<string, object>[] visible, DateTime today, Action redraw)
    {
        // DateTime.MinValue means no date has been chosen yet, so the first draw starts at today.
        if (calendarDate == DateTime.MinValue) calendarDate = today;
        DateTime first = monthCalendar ? new DateTime(calendarDate.Year, calendarDate.Month, 1) : calendarDate;
        // Steps back to Monday: (DayOfWeek + 6) % 7 is 0 for Monday, 2 for Wednesday and 6 for
        // Sunday.
        DateTime start = first.AddDays(-(((int)first.DayOfWeek + 6) % 7));
        // A 31-day month starting on a Wednesday begins two days early, giving 33 days to the next
        // month's first and ceil(33/7) = 5 weeks; a 28-day month starting on a Monday gives 4.
        int weeks = monthCalendar ? (int)Math.Ceiling((first.AddMonths(1) - start).TotalDays / 7) : 1;
        var scroll = new BufferedPage { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0), BackColor = Palette.Canvas };
        // Row 0 holds the day names, and the grid sits 52 pixels down, below the title label and
        // chrome added to scroll.
        var grid = new BufferedLayout { Location = new Point(0, 52), ColumnCount = 7, RowCount = weeks + 1, BackColor = Palette.White, CellBorderStyle = TableLayoutPanelCellBorderStyle.Single };
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        for (int column = 0; column < 7; column++)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 7));
            // AbbreviatedDayNames starts at Sunday, so (column + 1) % 7 puts Monday in column 0
            // and Sunday in column 6.
            grid.Controls.Add(StyledLabel(Russian.DateTimeFormat.AbbreviatedDayNames[(column + 1) % 7], Palette.SmallStrong, Palette.Muted, new Padding(6, 7, 0, 0)), column, 0);
        }
        for (int week = 0; week < weeks; week++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / weeks));
        // Titles are cut with an ellipsis, so the tooltip carries each full title.
        var fullTitles = new ToolTip();
        for (int index = 0; index < weeks * 7; index++)
        {
            DateTime day = start.AddDays(index);
            var cell = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), AutoScroll = true, BackColor = day == today ? Palette.AccentWash : Palette.White };
            // Docked controls stack from the last added, so the tasks go in reverse under the date.
            foreach (var task in visible.Where(item => DueDate(item) == day).Reverse())
            {
                var item = new Label { Text = TextOf(task, "title"), Dock = DockStyle.Top, Height = 22, AutoEllipsis = true, UseMnemonic = false, Font = Palette.Small, ForeColor = Palette.StatusTone(StatusIndex(task)), Cursor = Cursors.Hand };
                fullTitles.SetToolTip(item, TextOf(task, "title"));
                item.Click += async delegate { await OpenTask(task); };
                cell.Controls.Add(item);
            }
            // In month view, days from neighbouring months are dimmed.
            bool outside = monthCalendar && day.Month != first.Month;
            cell.Controls.Add(new Label { Text = day.Day.ToString(Russian), Dock = DockStyle.Top, Height = 22, Font = Palette.SmallStrong, ForeColor = outside ? Palette.Faint : Palette.Ink });
            // Cells fill row by row: index 9 is column 2 of grid row 2.
            grid.Controls.Add(cell, index % 7, index / 7 + 1);
        }
        // This is the live collection, so the chrome, range label and grid added after this line
        // are in it too.
        calendarControls = scroll.Controls;
        AddMonthChrome(weeks, scroll, grid, fullTitles, redraw);
        // Month view shows the month name; week view shows its Monday to Sunday range.
        var range = StyledLabel(monthCalendar ? first.ToString("MMMM yyyy", Russian) : start.ToString("d MMMM", Russian) + " — " + start.AddDays(6).ToString("d MMMM yyyy", Russian), Palette.Strong, Palette.Ink, new Padding(0));
        range.Location = new Point(380, 16);
        scroll.Controls.Add(range);
        scroll.Controls.Add(grid);
        return scroll;
    }

    /// <summary>
    /// Overdue, today's and the next seven days' lists, then one card per task below them.
    /// </summary>
    Control TodayPage(Dictionary<string, object>[] visible, DateTime today)
    {
        // An empty view returns the empty-state control, which is told whether the scope has any
        // tasks at all.
        if (visible.Length == 0) return EmptyTasks(TasksInScope().Length != 0);
        var page = new BufferedLayout { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), BackColor = Palette.Canvas };
        // The near lists take their natural height, and the cards fill the rest of the page.
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var near = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
        AddNearLists(near, visible);
        page.Controls.Add(near, 0, 0);
        var items = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Margin = new Padding(0) };
        FillBoardPage(items, visible, today);
        page.Controls.Add(items, 0, 1);
        return page;
    }

    void FillTaskCards(FlowLayoutPanel items, Dictionary<string, object>[] near, bool withPeople, DateTime today)
    {
        foreach (var task in near)
        {
            // Overdue tasks get red text; the card reads title, due label and status joined by " ·
            // ", plus the assignees when withPeople is true.
            var card = new PlannerButton(Palette.White, Palette.AccentWash, Overdue(task, today) ? Palette.Red : Palette.Ink, Palette.Border, true)
            {
                Text = TextOf(task, "title") + " · " + DueLabel(task, today) + " · " + StatusLabels[StatusIndex(task)] + (withPeople ? " · " + Assignees(task) : ""),
                AutoSize = false, Height = 36, Margin = new Padding(0, 0, 0, 4)
            };
            items.Controls.Add(card);
        }
    }
}

internal static class NewTaskNotifier
{
    /// <summary>
    /// -1 means no count has been seen yet; the value is shared by every caller in the process.
    /// </summary>
    private static int known = -1;

    /// <summary>
    /// The first count only sets the baseline; a later, higher count means new tasks arrived.
    /// </summary>
    public static bool Notify(int count)
    {
        // The calls 5 → false (baseline), 7 → true, 7 → false, 4 → false (baseline drops to 4),
        // then 6 → true.
        bool grew = known >= 0 && count > known;
        known = count;
        return grew;
    }
}

internal static class NativeMethods
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool FlashWindow(IntPtr handle, bool invert);

    /// <summary>
    /// With invert set to true, the window's caption is toggled once.
    /// </summary>
    public static void FlashWindow(IntPtr handle)
    {
        // Hosts without user32 (Mono on Linux) go on without the flash.
        try { FlashWindow(handle, true); }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }
}

/// <summary>
/// Pairs a byte length with a SHA-256 text.
/// </summary>
internal sealed class ApprovedAttachmentInformation
{
    public long Length { get; set; }
    public string Sha256 { get; set; }
}
