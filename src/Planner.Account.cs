/*
 * Runs the account side of the planner window: start-up, sign-in, the remembered session, loading
 * the board, team management and attachment saving. When the window is first shown it reads the
 * stored session and either opens the login card or continues with Begin. Every screen is built by
 * clearing the root table through Reset and adding a centred card from AccountPanel. Buttons made
 * with Action or BindAction run their task while Run holds the button. Their errors go to
 * ReportActionError, which on session expiry drops the stored session, returns to login and closes
 * any dialogs owned above this form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    /// <summary>
    /// True only when a profile is loaded and its role text is exactly "manager". A null profile
    /// gives false without reading any key.
    /// </summary>
    bool Manager
    {
        get { return profile != null && TextOf(profile, "role") == "manager"; }
    }
    /// <summary>
    /// Same test as Manager, but for the exact role text "admin".
    /// </summary>
    bool Admin
    {
        get { return profile != null && TextOf(profile, "role") == "admin"; }
    }
    /// <summary>
    /// Any role other than the two matched ones, including an empty or unknown value, falls through
    /// to the employee label.
    /// </summary>
    static string RoleLabel(Dictionary<string, object> person)
    {
        switch (TextOf(person, "role"))
        {
            case "manager":
                return "Руководитель";
            case "admin":
                return "Администратор";
            default:
                return "Сотрудник";
        }
    }
    /// <summary>
    /// Keeps preferences under the user's local application data, in a TeamPlanner subfolder, and
    /// hands that folder to the internal constructor.
    /// </summary>
    public Planner()
        : this(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TeamPlanner"))
    {
        // Runs once the window is on screen, so the login card or the board is built on a visible
        // form. The session store gets the current UTC time with the read. A null result means
        // there is nothing to restore, and the user is sent to login.
        Shown += async delegate
        {
            CheckUpdatesLater();
            rememberedSession = sessionStore.Read(DateTime.UtcNow);
            if (rememberedSession == null)
                Login();
            else
                await Begin();
        };
    }

    /// <summary>
    /// Takes the preferences folder as a parameter, so the same set-up works with any folder. The
    /// server address, the stored session and the theme all live as files inside it.
    /// </summary>
    internal Planner(string preferences)
    {
        root = new TableLayoutPanel();
        json = new JavaScriptSerializer();
        // Ticks every 30 seconds once started. It is stopped again by Login and by LoadBoard, and
        // disposed when the form closes.
        presenceTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        chatDrafts = new Dictionary<string, string>();
        taskOperations = new TaskOperations(this);
        // Login sets the per-account state again; the remembered-session path starts from these.
        searchTerm = "";
        // All four fields share one zero-length array, so code that walks them before any board is
        // loaded finds no entries instead of null.
        tasks = team = assignable = colleagues = new Dictionary<string, object>[0];
        settingsPath = System.IO.Path.Combine(preferences, "server.txt");
        sessionStore = new SessionStore(System.IO.Path.Combine(preferences, "session.bin"));
        themePath = System.IO.Path.Combine(preferences, "theme.txt");
        // LoadTheme runs before the Palette colours below are assigned to the form.
        LoadTheme();
        DoubleBuffered = true;
        Text = "Планер команды";
        Icon = AppIcon;
        Font = new Font("Segoe UI", 10F);
        ForeColor = Palette.Ink;
        BackColor = Palette.Canvas;
        StartPosition = FormStartPosition.CenterScreen;
        // The restored size is capped at 1680 by 1050, otherwise the working area less a margin.
        // For example, a 1366 by 728 working area gives 1334 by 668. The window then opens
        // maximized, so this size only applies once it is restored.
        var availableScreen = Screen.PrimaryScreen.WorkingArea;
        ClientSize = new Size(
            Math.Min(1680, availableScreen.Width - 32),
            Math.Min(1050, availableScreen.Height - 60));
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(790, 560);
        root.Dock = DockStyle.Fill;
        root.BackColor = Palette.Canvas;
        Controls.Add(root);
        FormClosed += delegate { presenceTimer.Dispose(); };
        // Each tick starts a presence refresh and an inbox poll. The timer does not wait for the
        // async refresh to finish.
        presenceTimer.Tick += async delegate { await RefreshPresence(); };
        presenceTimer.Tick += PollInbox;
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException when the key is absent. A present key holding null
    /// becomes an empty string. Invariant culture keeps numbers such as 1.5 formatted with a dot on
    /// any system locale.
    /// </summary>
    static string TextOf(Dictionary<string, object> data, string key)
    {
        return Convert.ToString(data[key], CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// The deserializer yields JSON arrays as non-generic collections and JSON objects as
    /// dictionaries. Each element is cast, so a non-object element throws InvalidCastException.
    /// </summary>
    static Dictionary<string, object>[] Items(Dictionary<string, object> data, string key)
    {
        return System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Cast<Dictionary<string, object>>((System.Collections.IEnumerable)data[key]));
    }
    /// <summary>
    /// A missing "id" key throws; a null value converts to 0. LoadBoard treats 0 as a profile with
    /// no person chosen yet.
    /// </summary>
    static int Id(Dictionary<string, object> data)
    {
        return Convert.ToInt32(data["id"]);
    }
    /// <summary>
    /// A missing key or a null value means access is kept. Otherwise the value goes through
    /// Convert.ToBoolean, so true or the string "True" reports the member as revoked.
    /// </summary>
    static bool AccessRevoked(Dictionary<string, object> data)
    {
        object value;
        return data.TryGetValue("disabled", out value)
               && value != null
               && Convert.ToBoolean(value);
    }
    /// <summary>
    /// Returns the label at the index where key sits in ids. The key must be present, and labels
    /// must be at least as long as ids. A missing key gives index -1 and an
    /// IndexOutOfRangeException.
    /// </summary>
    static string Display(string key, string[] ids, string[] labels)
    {
        return labels[Array.IndexOf(ids, key)];
    }

    /// <summary>
    /// Nulls the references to the previous screen's controls first, so later checks on these
    /// fields find null rather than disposed controls. The child list is copied to an array before
    /// disposing because disposing a control removes it from root.Controls during the loop.
    /// </summary>
    void Reset(int columns)
    {
        AcceptButton = null;
        taskSearch = null;
        updateTaskPage = null;
        personalPage = teamPage = null;
        root.SuspendLayout();
        foreach (Control item in System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Cast<Control>(root.Controls))) item.Dispose();
        root.RowStyles.Clear();
        // Callers add their own column styles after this; only the single full-height row is set
        // here.
        root.ColumnStyles.Clear(); root.ColumnCount = columns; root.RowCount = 1;
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.ResumeLayout();
    }

    static Label LabelFor(string text, bool heading = false)
    {
        return StyledLabel(
            text,
            heading ? Palette.Heading : Palette.SmallStrong,
            heading ? Palette.Ink : Palette.Muted,
            new Padding(0, 8, 0, 5));
    }

    static FlowLayoutPanel Stack(int width)
    {
        return new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Width = width,
            Margin = new Padding(0)
        };
    }

    /// <summary>
    /// Adds a caption label and a framed text box to the panel and returns the box, whose Text the
    /// caller reads later. The frame is 86 pixels tall for multiline boxes and 37 otherwise.
    /// </summary>
    static TextBox Field(
        FlowLayoutPanel panel, string label, int width, int max,
        bool secret = false, bool multiline = false)
    {
        var box = new TextBox
        {
            MaxLength = max,
            Multiline = multiline,
            UseSystemPasswordChar = secret,
            BorderStyle = BorderStyle.None,
            ForeColor = Palette.Ink,
            BackColor = Palette.White,
            AccessibleName = label
        };
        if (multiline) box.ScrollBars = ScrollBars.Vertical;
        panel.Controls.Add(LabelFor(label));
        panel.Controls.Add(InputFrame(
            box, width, multiline ? 86 : 37, new Padding(10, 8, 10, 7)));
        return box;
    }

    /// <summary>
    /// A multiline box fills the frame. A single-line box is docked to the top, so it keeps its own
    /// height inside the padding. Clicking the frame's padding moves focus into the box.
    /// </summary>
    static Surface InputFrame(
        TextBox input, int width, int height, Padding padding)
    {
        var frame = new Surface(Palette.White, Palette.Border, 8)
        {
            Width = width,
            Height = height,
            Padding = padding,
            Margin = new Padding(0, 0, 0, 8)
        };
        input.Dock = input.Multiline ? DockStyle.Fill : DockStyle.Top;
        frame.Controls.Add(input);
        frame.Click += delegate { input.Focus(); };
        return frame;
    }

    /// <summary>
    /// Reading Handle creates the native edit window if it does not exist yet, so the message
    /// always has a target.
    /// </summary>
    static void SetSearchHint(TextBox search)
    {
        try { SendMessage(search.Handle, 0x1501, IntPtr.Zero, "Поиск по задачам"); }
        // Hosts without user32 (Mono on Linux) show the box without its placeholder.
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Returns the button so callers can make it the AcceptButton or change its margin after it has
    /// been added to the panel.
    /// </summary>
    Button Action(Control panel, string label, Func<Task> action)
    {
        var button = new PlannerButton(Palette.Accent, Palette.AccentHover, Palette.OnAccent)
        {
            Text = label,
            Margin = new Padding(0, 6, 8, 5)
        };
        BindAction(button, action);
        panel.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// When Run refuses the first call, the click is ignored, so a press during a running action
    /// does not start it twice. The finally call releases the button whether the task finishes or
    /// throws. Errors are reported over the button's own form, or over this window when the button
    /// is no longer on a form.
    /// </summary>
    void BindAction(Button button, Func<Task> action)
    {
        button.Click += async delegate
        {
            if (!Run(button, false)) return;
            try { await action(); }
            catch (Exception ex) { ReportActionError(ex, button.FindForm() ?? this); }
            finally { Run(button, true); }
        };
    }

    /// <summary>
    /// Nothing is shown once the main window is disposed. Any error other than an expired session
    /// only gets a message box. An expired session forgets the stored session and opens the login
    /// card with the server's message. It then walks the Owner chain: for a dialog opened from
    /// another dialog, the inner one closes, then the outer, and the walk stops at this form.
    /// </summary>
    void ReportActionError(Exception error, Form owner)
    {
        if (IsDisposed)
            return;
        if (!(error is SessionExpiredException))
        {
            MessageBox.Show(owner, error.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ForgetRememberedSession();
        Login(error.Message);
        while (owner != null && owner != this)
        {
            Form parent = owner.Owner;
            if (!owner.IsDisposed)
                owner.Close();
            owner = parent;
        }
    }

    /// <summary>
    /// Checks the preferences file first, then the older file beside the executable, and trims
    /// either. A missing file, an I/O error or a permission error falls through to the built-in
    /// default address.
    /// </summary>
    string SavedAddress()
    {
        var oldSettings = System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Адрес сервера.txt");
        try
        {
            if (System.IO.File.Exists(settingsPath))
                return System.IO.File.ReadAllText(settingsPath).Trim();
            if (System.IO.File.Exists(oldSettings))
                return System.IO.File.ReadAllText(oldSettings).Trim();
        }
        catch (System.IO.IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return "https://team-planner.example";
    }

    /// <summary>
    /// Clears every per-account field so nothing from the previous user remains: filters, modes,
    /// drafts, lists, cookies and the remembered session. The timer is stopped first so no presence
    /// tick runs against the emptied state.
    /// </summary>
    void Login(string notice = null)
    {
        presenceTimer.Stop();
        colleagues = new Dictionary<string, object>[0];
        showTeamTasks = false;
        showingChats = false;
        chatEntry = chatSection = 0;
        chatDrafts.Clear();
        createdOnly = false;
        reviewMode = todayMode = calendarMode = listMode = monthCalendar = false;
        calendarDate = DateTime.MinValue;
        unreadInbox = 0;
        profile = null;
        cookies = new CookieContainer();
        rememberedSession = null;
        rememberRequested = false;
        tasks = new Dictionary<string, object>[0];
        team = new Dictionary<string, object>[0];
        assignable = new Dictionary<string, object>[0];
        searchTerm = "";
        statusFilter = priorityFilter = assigneeFilter = 0;
        overdueOnly = false;
        staffTasksOnly = false;
        repeatingOnly = false;

        // The card grows from 465 to 500 pixels when a notice line has to fit above the fields.
        var panel = AccountPanel("Вход в планер", notice == null ? 465 : 500);
        if (notice != null)
            panel.Controls.Add(StyledLabel(
                notice, Palette.SmallStrong, Palette.Muted,
                new Padding(0, 0, 0, 5)));
        var address = Field(panel, "Адрес сервера", 365, 250);
        address.Text = SavedAddress();
        var login = Field(panel, "Логин планера", 365, 40);
        var password = Field(panel, "Пароль", 365, 128, true);
        // Starts checked. Authenticate receives the check box itself and reads its state when the
        // user signs in.
        var remember = new CheckBox
        {
            Text = "Запомнить вход на этом устройстве",
            Checked = true,
            AutoSize = true,
            ForeColor = Palette.Ink,
            Margin = new Padding(0, 3, 0, 6)
        };
        panel.Controls.Add(remember);
        AcceptButton = Action(panel, "Войти", delegate
        {
            return Authenticate(address, login, password, remember);
        });
    }

    /// <summary>
    /// With no error, the card shows only the status text and no buttons while a restore is
    /// running. With an error it grows to 295 pixels and offers a retry through RestoreSession and
    /// a sign-out for another account.
    /// </summary>
    void ConnectionPanel(string error = null)
    {
        var panel = AccountPanel("Подключение к планеру",
            error == null ? 235 : 295);
        var status = StyledLabel(
            error ?? "Проверяем сохранённый вход…",
            Palette.Small, Palette.Muted,
            new Padding(0, 0, 0, 14));
        status.MaximumSize = new Size(365, 0);
        panel.Controls.Add(status);
        if (error == null) return;
        AcceptButton = Action(panel, "Повторить подключение", delegate
        {
            return RestoreSession();
        });
        var anotherAccount = QuietButton(panel, "Войти под другим аккаунтом");
        BindAction(anotherAccount, async delegate
        {
            await SignOut();
        });
    }

    /// <summary>
    /// Does nothing unless the user asked to be remembered. The field takes the new capture only
    /// after the store reports success. On failure, the previous value stays and the user is told.
    /// </summary>
    void SaveRememberedSession()
    {
        if (!rememberRequested)
            return;
        var captured = RememberedSession.Capture(
            server, cookies, DateTime.UtcNow);
        if (sessionStore.Save(captured))
        {
            rememberedSession = captured;
            return;
        }
        MessageBox.Show(
            this,
            "Windows не удалось сохранить вход на этом устройстве.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The field is cleared before the store is asked, so the window stops treating the session as
    /// remembered even when Forget returns false. The store's result is passed back.
    /// </summary>
    bool ForgetRememberedSession()
    {
        var saved = rememberedSession;
        rememberedSession = null;
        return sessionStore.Forget(saved);
    }
    /// <summary>
    /// Clears the screen to one full-width column and centres a fixed-width card in it, since
    /// Anchor None in a table cell centres the control. The inner stack paints theme stickers near
    /// its top right edge, placed from its current client width.
    /// </summary>
    FlowLayoutPanel AccountPanel(string title, int height = 392)
    {
        Reset(1);
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        var panel = new Surface(Palette.White, Palette.Border, 18)
        {
            Width = 429,
            Height = height,
            Anchor = AnchorStyles.None,
            Padding = new Padding(32, 25, 31, 24)
        };
        var form = Stack(365);
        form.AutoScroll = true;
        form.Paint += delegate(object sender, PaintEventArgs args)
        {
            int width = form.ClientSize.Width;
            if (Palette.Theme == PlannerTheme.Garden)
            {
                NotebookStickers.Flower(args.Graphics, new Rectangle(width - 81, 14, 22, 22),
                    Palette.Lilac);
                NotebookStickers.Cat(args.Graphics, new Rectangle(width - 57, 3, 46, 36),
                    Palette.RosePaper, Palette.Accent);
            }
            else if (Palette.Theme == PlannerTheme.Night)
                NotebookStickers.Moon(args.Graphics,
                    new Rectangle(width - 105, 0, 96, 45));
        };
        // Turning AutoSize off after docking keeps the stack at the card's size. Extra fields then
        // scroll instead of growing past the card.
        form.Dock = DockStyle.Fill; form.AutoSize = false;
        var brand = StyledLabel(
            "Планер команды", Palette.SmallStrong, Palette.Accent,
            new Padding(0, 0, 0, 8));
        brand.BackColor = Palette.AccentWash;
        brand.Padding = new Padding(9, 3, 9, 3);
        form.Controls.Add(brand);
        form.Controls.Add(StyledLabel(title, Palette.Heading, Palette.Ink, new Padding(0, 0, 0, 12)));
        panel.Controls.Add(form); root.Controls.Add(panel, 0, 0);
        return form;
    }

    /// <summary>
    /// Shows a card with two password fields. Saving sends them to SubmitInitialPassword, and the
    /// second button signs out instead.
    /// </summary>
    void ChangeInitialPassword()
    {
        var panel = AccountPanel("Смена временного пароля");
        var current = Field(panel, "Временный пароль", 365, 128, true);
        var password = Field(panel, "Новый пароль (от 12 символов)", 365, 128, true);
        AcceptButton = Action(panel, "Сохранить пароль", delegate
        {
            return SubmitInitialPassword(current, password);
        });
        Action(panel, "Выйти", SignOut);
    }

    /// <summary>
    /// Reads the profile endpoint and rebuilds the board from it. Review mode survives only for
    /// managers, who get emptied task lists and the review screen. A disconnected flag logs out and
    /// returns to login. Otherwise it flashes the window for new tasks, sets the title and draws
    /// the board. If the profile id is 0, a person is chosen afterwards.
    /// </summary>
    async Task LoadBoard()
    {
        var result = await Api("profile");
        profile = (Dictionary<string, object>)result["profile"];
        if (reviewMode)
        {
            if (!Manager)
                reviewMode = false;
            else
            {
                // The colleagues list is left as it was here, because only the other three lists
                // are emptied for review.
                tasks = new Dictionary<string, object>[0];
                team = new Dictionary<string, object>[0];
                assignable = new Dictionary<string, object>[0];
                unreadInbox = Convert.ToInt32(result["unread_inbox_count"]);
                DrawReview();
                return;
            }
        }
        tasks = Items(result, "tasks");
        team = Items(result, "team");
        colleagues = Items(result, "colleagues");
        assignable = Items(result, "assignable");
        unreadInbox = Convert.ToInt32(result["unread_inbox_count"]);
        // Stopped before the disconnect check, so no tick runs while the logout call and the login
        // card are under way.
        presenceTimer.Stop();
        // A response without the key is treated as false.
        if (Convert.ToBoolean(result.ContainsKey("disconnected")
            ? result["disconnected"] : false))
        {
            await Api("logout", new Dictionary<string, object>());
            Login("Слишком много вкладок используют этот вход. Оставьте одну вкладку и войдите снова.");
            return;
        }
        // The window flashes only when the notifier returns true for the server's count of new
        // board tasks.
        if (NewTaskNotifier.Notify(
            Convert.ToInt32(result["new_board_task_count"])))
            NativeMethods.FlashWindow(Handle);
        // An unread count of 3 appends " (3)"; a count of 0 adds nothing. The demo suffix needs
        // both a remembered session and the admin role.
        Text = "Планер команды"
               + (rememberedSession != null && Admin ? " — Demo mode" : "")
               + (unreadInbox > 0 ? " (" + unreadInbox + ")" : "");
        DrawBoard();
        if (Id(profile) == 0) await ChoosePerson();
        RefreshPresenceAction();
    }

    /// <summary>
    /// The requested height is capped at the screen's working area less 64. For example, 650
    /// requested on a 680-pixel area gives 616. The scrolling stack is handed back through the out
    /// parameter for callers to fill.
    /// </summary>
    Form Dialog(string title, out FlowLayoutPanel panel, int height = 650)
    {
        int available = Screen.FromControl(this).WorkingArea.Height - 64;
        var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(582, Math.Min(height, available)),
            MinimumSize = new Size(576, 320),
            Font = Font,
            ForeColor = Palette.Ink,
            BackColor = Palette.Canvas,
            Icon = AppIcon,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false
        };
        panel = Stack(530);
        panel.AutoSize = false;
        panel.Dock = DockStyle.Fill;
        panel.AutoScroll = true;
        panel.Padding = new Padding(24, 18, 24, 20);
        dialog.Controls.Add(panel);
        return dialog;
    }

    /// <summary>
    /// Each successful change closes this dialog and calls ShowTeam again, so the list is rebuilt
    /// from the fresh team data inside the click handler. When the nested dialog ends, this call
    /// returns as well. teamChanged then triggers one board redraw, unless login has cleared the
    /// profile.
    /// </summary>
    void ShowTeam()
    {
        var teamChanged = false;
        using (var modal = Dialog("Команда", out var panel, Admin ? 625 : 572))
        {
            panel.Controls.Add(LabelFor("Команда", true));
            var list = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Palette.White,
                ForeColor = Palette.Ink,
                IntegralHeight = false,
                AccessibleName = "Участники команды",
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 31
            };
            // Items only supply the row count and selection. DrawItem builds each row's text again
            // from team at the same index, so the list order must match team.
            Action draw = delegate
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var person in team)
                    list.Items.Add(
                        TextOf(person, "name") + "  ·  "
                        + (AccessRevoked(person) ? "Доступ удалён" : RoleLabel(person))
                        + "  ·  " + TextOf(person, "login"));
                list.EndUpdate();
            };
            list.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                // Guards against indices that no longer match team.
                if (args.Index < 0 || args.Index >= team.Length) return;
                bool selected = (args.State & DrawItemState.Selected) != 0;
                using (var background = new SolidBrush(
                    selected ? Palette.AccentWash : Palette.White))
                    args.Graphics.FillRectangle(background, args.Bounds);
                var person = team[args.Index];
                var text = new Rectangle(args.Bounds.Left + 6, args.Bounds.Top,
                    args.Bounds.Width - 12, args.Bounds.Height);
                var line = TextOf(person, "name") + "  ·  "
                    + (AccessRevoked(person) ? "Доступ удалён" : RoleLabel(person))
                    + "  ·  " + TextOf(person, "login");
                TextRenderer.DrawText(args.Graphics, line, Palette.Small, text,
                    Palette.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if ((args.State & DrawItemState.Focus) != 0)
                    args.DrawFocusRectangle();
            };
            var listFrame = new Surface(
                Palette.White, Palette.Border, 12)
            {
                Width = 510, Height = 140,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 10)
            };
            listFrame.Controls.Add(list);
            panel.Controls.Add(listFrame);
            draw();
            // Offered only to admins, and only while no member has the manager role. The team
            // dialog is closed before the invite is reset, and the invite dialog is then owned by
            // the main window.
            if (Admin && !System.Linq.Enumerable.Any(
                System.Linq.Enumerable.Cast<Dictionary<string, object>>(team),
                person => TextOf(person, "role") == "manager"))
                Action(panel, "Пригласить руководителя", async delegate
                {
                    modal.Close();
                    await Api("team/reset-manager-invite", new Dictionary<string, object>());
                    ShowManagerInvite(this);
                });
            var name = Field(panel, "Имя сотрудника", 510, 80);
            var login = Field(panel, "Логин латиницей", 510, 40);
            var password = Field(panel, "Временный пароль (от 12 символов)", 510, 128, true);
            var actions = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 5, 0, 8)
            };
            panel.Controls.Add(actions);
            Action(actions, "Добавить сотрудника", async delegate
            {
                // Name and login are trimmed before the blank check and before sending. The
                // password is sent exactly as typed.
                if (name.Text.Trim() == "" || login.Text.Trim() == "")
                    throw new InvalidOperationException(
                        "Укажите имя сотрудника и его логин.");
                await Api("team/create-member", new Dictionary<string, object>
                {
                    {"name", name.Text.Trim()}, {"login", login.Text.Trim()},
                    {"password", password.Text}
                });
                await LoadBoardQuietly();
                modal.Close();
                teamChanged = true;
                ShowTeam();
            }).Margin = new Padding(0, 0, 8, 0);
            // This button needs a selected member who is not revoked, plus confirmation. It sends
            // the text of the temporary-password field as the new password. teamChanged stays
            // false here, so the board is not redrawn.
            var resetPassword = QuietButton(actions, "Сбросить пароль");
            BindAction(resetPassword, async delegate
            {
                if (list.SelectedIndex < 0)
                    throw new InvalidOperationException(
                        "Выберите сотрудника.");
                if (AccessRevoked(team[list.SelectedIndex]))
                    throw new InvalidOperationException(
                        "Сначала Вера должна восстановить доступ к прежней ссылке.");
                if (MessageBox.Show(modal,
                    "Сотрудник получит новый временный пароль и должен будет сменить его при следующем входе. Его прежние cookies и рабочая сессия перестанут действовать.",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning)
                    != DialogResult.OK)
                    return;
                await Api("team/reset-member-password",
                    new Dictionary<string, object>
                    {
                        {"member_id", Id(team[list.SelectedIndex])},
                        {"new_password", password.Text}
                    });
                modal.Close();
                ShowTeam();
            });
            if (Admin)
            {
                var removeAccess = QuietButton(actions, "Удалить доступ");
                BindAction(removeAccess, async delegate
                {
                    if (list.SelectedIndex < 0)
                        throw new InvalidOperationException(
                            "Выберите участника.");
                    var selected = team[list.SelectedIndex];
                    // The member with id 1 cannot lose access; the check runs before any request
                    // is sent.
                    if (Id(selected) == 1)
                        throw new InvalidOperationException(
                            "Прежнюю ссылку Веры нельзя удалить.");
                    await Api("team/remove-member-access",
                        new Dictionary<string, object>
                        {
                            {"member_id", Id(selected)}
                        });
                    await LoadBoardQuietly();
                    modal.Close();
                    teamChanged = true;
                    ShowTeam();
                });
            }
            if (Admin)
            {
                var erase = QuietButton(panel, "Стереть аккаунт и имя");
                BindAction(erase, async delegate
                {
                    if (list.SelectedIndex < 0)
                        throw new InvalidOperationException(
                            "Выберите участника.");
                    // Refuses to erase the account that is signed in, compared by id, and the
                    // member with id 1. Both checks run before the confirmation box appears.
                    if (Id(profile) == Id(team[list.SelectedIndex]))
                        throw new InvalidOperationException(
                            "Вы уже вошли в этот аккаунт. Выйдите, затем войдите на Общем аккаунте и удалите аккаунт.");
                    if (Id(team[list.SelectedIndex]) == 1)
                        throw new InvalidOperationException(
                            "Прежнюю ссылку Веры нельзя удалить.");
                    if (MessageBox.Show(modal,
                        "Имя и логин будут стёрты, пароль станет недействительным. Переданные сегодняшние задачи вернутся к создателям. Данные о присутствии станут неотличимы от пустого аккаунта. prior-owner12345 сможет создать другое имя.",
                        Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning)
                        != DialogResult.OK)
                        return;
                    await Api("team/erase-member", new Dictionary<string, object>
                    {
                        {"member_id", Id(team[list.SelectedIndex])}
                    });
                    await LoadBoardQuietly();
                    modal.Close();
                    teamChanged = true;
                    ShowTeam();
                });
            }

            // Blocks until the dialog closes. The using block then disposes it together with its
            // controls.
            modal.ShowDialog(this);
        }
        if (teamChanged && profile != null) DrawBoard();
    }
    /// <summary>
    /// Copying stays disabled until a link has been created. Each press of create asks the server
    /// for a new link and puts its url into the read-only field.
    /// </summary>
    void ShowManagerInvite(Form owner)
    {
        using (var modal = Dialog("Приглашение руководителя", out var panel, 380))
        {
            panel.Controls.Add(LabelFor("Приглашение руководителя", true));
            var info = StyledLabel(
                "Ссылка действует три дня. При создании новой ссылки предыдущая перестанет работать.",
                Palette.Small, Palette.Muted, new Padding(0, 0, 0, 12));
            info.MaximumSize = new Size(510, 0);
            panel.Controls.Add(info);
            var link = Field(panel, "Одноразовая ссылка", 510, 1024);
            link.ReadOnly = true;
            var copy = Action(panel, "Скопировать ссылку", delegate
            {
                // Copying is synchronous, so a completed task is returned to fit the Func<Task>
                // signature.
                Clipboard.SetText(link.Text);
                return Task.FromResult(0);
            });
            copy.Enabled = false;
            var create = Action(panel, "Создать ссылку", async delegate
            {
                var result = await Api("team/create-manager-invite",
                    new Dictionary<string, object>());
                link.Text = TextOf(result, "url");
                copy.Enabled = true;
            });
            // Action appends buttons in call order. This moves create to copy's position so it
            // comes before copy.
            panel.Controls.SetChildIndex(create, panel.Controls.GetChildIndex(copy));
            modal.ShowDialog(owner);
        }
    }

    /// <summary>
    /// The info dictionary must hold an ApprovedAttachmentInformation under "_approved", or the
    /// cast throws. The file is read off the UI thread and checked against the approved length and
    /// SHA-256. The verified byte array is what gets written, so the saved copy matches the
    /// approved hash.
    /// </summary>
    async Task SaveAttachment(string path, Dictionary<string, object> info, string destination)
    {
        var information = (ApprovedAttachmentInformation)info["_approved"];
        var bytes = await Task.Run(() => File.ReadAllBytes(path));
        if (bytes.LongLength != information.Length)
            throw new InvalidOperationException("Файл изменился перед загрузкой. Выберите его ещё раз.");
        var hash = new StringBuilder();
        // Each byte becomes two lowercase hex digits, so 10 becomes "0a". The comparison ignores
        // case, so an uppercase stored hash still matches.
        foreach (var item in SHA256.Create().ComputeHash(bytes)) hash.AppendFormat("{0:x2}", item);
        if (!string.Equals(hash.ToString(), information.Sha256,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Файл изменился после выбора. Выберите его ещё раз.");
        // File.Delete does not throw when the destination is absent. A missing folder or a locked
        // file still throws here.
        File.Delete(destination);
        await Task.Run(() => File.WriteAllBytes(destination, bytes));
    }
}
