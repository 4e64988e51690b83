/*
 * Builds the Planner form's main screen: a fixed sidebar beside either the chat view or a task
 * area with a header, summary tiles, a filter row, view buttons and a content page. Filter and
 * view state lives in fields of the form. Each control handler changes one of those fields and
 * then calls the shared draw closure, which reruns FilterTasks and swaps the content page.
 * TasksInScope decides which tasks the current mode covers, and the match counter and summary
 * tiles are counted from it. FilterTasks narrows that scope by the user's filters and sorts the
 * result. updateTaskPage is assigned at the end of DrawBoard, so SwitchTaskView can refresh the
 * built screen instead of rebuilding it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    private void DrawBoard()
    {
        Reset(2);
        // The sidebar column is fixed at 228 pixels and the second column takes all remaining
        // width.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 228F));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.Controls.Add(Sidebar(), 0, 0);
        // In chat mode the method returns before the task area exists, so draw and updateTaskPage
        // keep whatever they held before.
        if (showingChats)
        {
            root.Controls.Add(BuildChats(), 1, 0);
            return;
        }

        BufferedLayout main = new BufferedLayout
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(30, 24, 30, 22),
            Margin = new Padding(0),
            BackColor = Palette.Canvas
        };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The four auto-sized rows hold the header, summary, filters and view buttons; the fifth
        // row takes the remaining height for the content page.
        for (int i = 0; i < 4; i++) { main.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.Controls.Add(main, 1, 0);

        // today is computed once per DrawBoard as the date five hours ahead of UTC, and every
        // closure below captures this value, so it changes only when DrawBoard runs again.
        DateTime today = DateTime.UtcNow.AddHours(5).Date;
        NotebookHeader heading = new NotebookHeader { Dock = DockStyle.Top, Height = 102, MinimumSize = new Size(0, 102), Margin = new Padding(0, 0, 0, 15) };
        Label title = StyledLabel(WorkspaceHeading(), Palette.Title, Palette.Ink, new Padding(0));
        title.Location = new Point(19, 9); title.BackColor = Color.Transparent; heading.Controls.Add(title);
        Label date = StyledLabel(today.ToString("dddd, d MMMM", Russian), Palette.Small, Palette.Muted, new Padding(0));
        date.BackColor = Color.Transparent;
        heading.Controls.Add(date);
        FlowLayoutPanel headerActions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), BackColor = Palette.RosePaper };
        PlannerButton refresh = QuietButton(headerActions, "Обновить"); BindAction(refresh, RefreshBoard);
        // The invite button is added only for admins, and only when no team member has the role
        // "manager"; this is checked once, while the header is built.
        if (Admin && !team.Any(delegate(Dictionary<string, object> person) { return TextOf(person, "role") == "manager"; }))
        {
            PlannerButton invite = QuietButton(headerActions, "Пригласить руководителя");
            BindAction(invite, delegate { ShowManagerInvite(this); return Task.FromResult(0); });
        }
        Action(headerActions, "+ Новая задача", ShowTaskDialog).Margin = new Padding(0);
        heading.Controls.Add(headerActions);
        // Lays out the header. If the title in the Title font plus the actions does not fit, it
        // switches to the Heading font. If the title still does not fit, the actions wrap below
        // the date. For example, with headerWidth 700, actions 300 and a 420-pixel title, 732 >
        // 700 forces Heading. A 360-pixel Heading title gives 672 <= 700, so the actions sit at x
        // 419. The sticker gap is then 419 - 389 - 12 = 18, which is under 112, so no sticker is
        // drawn.
        Action fitHeadline = delegate
        {
            int headerWidth = heading.ClientSize.Width - 38, actionsWidth = headerActions.GetPreferredSize(Size.Empty).Width;
            title.Font = headerWidth < TextRenderer.MeasureText(title.Text, Palette.Title).Width + actionsWidth + 12
                ? Palette.Heading : Palette.Title;
            bool wrappedActions = headerWidth < title.PreferredWidth + actionsWidth + 12;
            int titleHeight = title.GetPreferredSize(Size.Empty).Height;
            date.Location = new Point(22, title.Top + titleHeight + 2);
            int textBottom = date.Bottom;
            // The header never gets shorter than 102 pixels; when the actions wrap, it also grows
            // to fit them under the text.
            int rowHeight = Math.Max(102, wrappedActions ? textBottom + headerActions.PreferredSize.Height + 18 : textBottom + 12);
            // Setting Height raises Resize, which calls fitHeadline again; assigning only on a
            // change stops that loop once the height settles.
            if (heading.Height != rowHeight) { heading.Height = rowHeight; }
            headerActions.Location = new Point(wrappedActions ? 19 : Math.Max(19, headerWidth + 19 - actionsWidth), wrappedActions ? textBottom + 5 : 27);
            int stickerLeft = title.Right + 10, availableWidth = headerActions.Left - stickerLeft - 12;
            heading.StickerBounds = !wrappedActions && availableWidth >= 112
                ? new Rectangle(stickerLeft + (availableWidth - 112) / 2, 18, 112, 65) : Rectangle.Empty;
        };
        heading.Resize += delegate { fitHeadline(); };
        main.Controls.Add(heading, 0, 0); fitHeadline();
        Control summary = Summary(today); main.Controls.Add(summary, 0, 1);
        // The summary tiles are hidden whenever the main area is less than 640 pixels tall.
        main.SizeChanged += delegate { summary.Visible = main.ClientSize.Height >= 640; };
        summary.Visible = main.ClientSize.Height >= 640;

        FlowLayoutPanel filters = Row(new Padding(0, 0, 0, 8)); main.Controls.Add(filters, 0, 2);
        taskSearch = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10F), Text = searchTerm,
            AccessibleName = "Поиск по задачам", MaxLength = 140, BackColor = Palette.White, ForeColor = Palette.Ink };
        Control searchFrame = InputFrame(taskSearch, 169, 36, new Padding(10, 8, 9, 6));
        searchFrame.Margin = new Padding(0, 0, 8, 5); filters.Controls.Add(searchFrame);
        SetSearchHint(taskSearch);
        // Entry 0 of each selector means no filter, so a stored filter value k matches list index
        // k - 1 in FilterTasks.
        FilterSelector status = new FilterSelector("Фильтр по статусу", new[] { "Все статусы" }.Concat(StatusLabels).ToArray(), statusFilter, 143);
        filters.Controls.Add(status);
        FilterSelector priority = new FilterSelector("Фильтр по приоритету", new[] { "Приоритеты" }.Concat(PriorityLabels).ToArray(), priorityFilter, 152);
        filters.Controls.Add(priority);
        FilterSelector assignee = null;
        if (Manager)
        {
            // FindIndex returns -1 when no member has the stored id, and adding 1 then selects the
            // "all" entry.
            int selected = Array.FindIndex(team, delegate(Dictionary<string, object> person) { return Id(person) == assigneeFilter; }) + 1;
            assignee = new FilterSelector("Фильтр по исполнителю", new[] { "Исполнители" }.Concat(team.Select(delegate(Dictionary<string, object> person) { return TextOf(person, "name"); })).ToArray(), selected, 156);
            filters.Controls.Add(assignee);
        }
        PlannerButton late = QuietButton(filters, "Просрочено"); late.Margin = new Padding(0, 0, 8, 5);
        PlannerButton reset = QuietButton(filters, "Сбросить"); reset.Margin = new Padding(0, 0, 8, 5);

        FlowLayoutPanel views = Row(new Padding(0, 0, 0, 13));
        PlannerButton boardMode = QuietButton(views, "Доска"), tableMode = QuietButton(views, "Список");
        PlannerButton calendar = QuietButton(views, "Календарь"), todayButton = QuietButton(views, "Сегодня");
        // Only managers get the staff toggle; for everyone else it is null, and the later code
        // checks for that.
        PlannerButton staff = Manager ? QuietButton(views, "От сотрудников") : null;
        PlannerButton recurring = QuietButton(views, "С повторами");
        PlannerButton authored = QuietButton(views, "Созданные мной");
        Label matches = StyledLabel("", Palette.Small, Palette.Muted, new Padding(7, 9, 0, 0));
        views.Controls.Add(matches);
        main.Controls.Add(views, 0, 3);
        BufferedPage content = new BufferedPage { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Palette.Canvas };
        main.Controls.Add(content, 0, 4);
        // draw is declared before it is assigned so the closure can pass itself to CalendarPage.
        Action draw = null;
        draw = delegate
        {
            Dictionary<string, object>[] visible = FilterTasks(today);
            int scopeCount = TasksInScope().Length;
            matches.Text = visible.Length.ToString(Russian) + " из " + scopeCount.ToString(Russian) + " задач";
            // Review mode hides the status selector, the overdue toggle and the view buttons;
            // FilterTasks ignores those same filters in review mode.
            status.Visible = late.Visible = !reviewMode;
            boardMode.Visible = tableMode.Visible = calendar.Visible = todayButton.Visible = !reviewMode;
            MarkSelected(boardMode, !listMode && !calendarMode && !todayMode); MarkSelected(tableMode, listMode);
            MarkSelected(calendar, calendarMode); MarkSelected(todayButton, todayMode);
            MarkSelected(late, overdueOnly); if (staff != null) { MarkSelected(staff, staffTasksOnly); }
            MarkSelected(recurring, repeatingOnly); MarkSelected(authored, createdOnly);
            // Calendar and today pages are chosen first, and only outside review mode. Then an
            // empty placeholder is used, flagged when filters hid every task of a non-empty scope.
            // Otherwise the page is a list in review or list mode, or a board.
            Control page = !reviewMode && calendarMode ? CalendarPage(visible, today, draw)
                : !reviewMode && todayMode ? TodayPage(visible, today)
                : visible.Length == 0 ? EmptyTasks(visible.Length == 0 && scopeCount != 0, reviewMode && scopeCount == 0 ? "На проверке пока нет задач" : null)
                : (reviewMode || listMode ? MakeList(visible, today) : MakeBoard(visible, today));
            // The new page is added before the old ones are disposed, and all of it happens under
            // SuspendLayout, so the container is never laid out empty.
            Control[] oldPages = content.Controls.Cast<Control>().ToArray();
            content.SuspendLayout();
            try
            {
                content.Controls.Add(page);
                page.BringToFront();
                foreach (Control oldPage in oldPages) { oldPage.Dispose(); }
            }
            finally
            {
                content.ResumeLayout(true);
            }
        };
        taskSearch.TextChanged += delegate { searchTerm = taskSearch.Text; draw(); };
        status.SelectedIndexChanged += delegate { statusFilter = status.SelectedIndex; draw(); };
        priority.SelectedIndexChanged += delegate { priorityFilter = priority.SelectedIndex; draw(); };
        if (assignee != null)
        {
            // Maps the selection back to a team member's id by position, which relies on team
            // keeping the order it had when the selector was built.
            assignee.SelectedIndexChanged += delegate { assigneeFilter = assignee.SelectedIndex == 0 ? 0 : Id(team[assignee.SelectedIndex - 1]); draw(); };
        }
        // View codes are 0 board, 1 list, 2 calendar and 3 today, and at most one mode flag is
        // set. The title and the summary are refreshed because both WorkspaceHeading and
        // TasksInScope depend on the mode.
        Action<int> setView = delegate(int view)
        {
            listMode = view == 1; calendarMode = view == 2; todayMode = view == 3;
            title.Text = WorkspaceHeading();
            fitHeadline();
            UpdateSummary(summary, today); draw();
        };
        boardMode.Click += delegate { setView(0); }; tableMode.Click += delegate { setView(1); };
        calendar.Click += delegate { setView(2); }; todayButton.Click += delegate { setView(3); };
        late.Click += delegate { overdueOnly = !overdueOnly; draw(); };
        if (staff != null) { staff.Click += delegate { staffTasksOnly = !staffTasksOnly; draw(); }; }
        recurring.Click += delegate { repeatingOnly = !repeatingOnly; draw(); };
        // createdOnly changes TasksInScope, so this toggle refreshes the summary tiles; the other
        // toggles only filter and leave the tiles as they were.
        authored.Click += delegate { createdOnly = !createdOnly; UpdateSummary(summary, today); draw(); };
        // Clearing a non-empty search box raises TextChanged, so draw can run more than once here.
        // The final call makes sure a redraw happens even when no control value changed. The view
        // mode is not reset.
        reset.Click += delegate
        {
            overdueOnly = false; staffTasksOnly = false; repeatingOnly = false; createdOnly = false;
            UpdateSummary(summary, today); taskSearch.Clear();
            status.SelectedIndex = 0; priority.SelectedIndex = 0;
            if (assignee != null) { assignee.SelectedIndex = 0; }
            draw();
        };
        // Rebuilds the title, page markers, summary and content from the current fields without
        // recreating controls; SwitchTaskView calls it after changing scope.
        updateTaskPage = delegate
        {
            title.Text = WorkspaceHeading();
            fitHeadline();
            if (personalPage != null) { MarkPage(personalPage, !showTeamTasks); }
            MarkPage(teamPage, !reviewMode && (Manager || showTeamTasks));
            if (reviewPage != null) { MarkPage(reviewPage, reviewMode); }
            UpdateSummary(summary, today);
            draw();
        };
        draw();
    }

    /// <summary>
    /// Leaving chats always rebuilds the whole board. Otherwise nothing happens before the board
    /// exists, or outside review mode when the user is a manager or already sees the requested
    /// scope.
    /// </summary>
    void SwitchTaskView(bool shared)
    {
        if (showingChats)
        {
            showingChats = false;
            showTeamTasks = shared;
            reviewMode = false;
            DrawBoard();
            return;
        }
        if (updateTaskPage == null || (!reviewMode && (Manager || showTeamTasks == shared))) { return; }
        reviewMode = false;
        showTeamTasks = shared;
        updateTaskPage();
    }

    /// <summary>
    /// Managers may update any task; other users only tasks that list their own profile id among
    /// the people, and never when profile is null.
    /// </summary>
    bool CanUpdateTask(Dictionary<string, object> task)
    {
        return Manager || (profile != null && Items(task, "people").Any(delegate(Dictionary<string, object> person)
        {
            return Id(person) == Id(profile);
        }));
    }

    /// <summary>
    /// Review mode takes precedence over today, and today over calendar; otherwise the heading
    /// depends on whether team tasks are shown.
    /// </summary>
    string WorkspaceHeading()
    {
        if (reviewMode) { return "На проверке"; }
        if (todayMode) { return "Сегодня"; }
        if (calendarMode) { return "Календарь"; }
        return Manager || showTeamTasks ? "Задачи команды" : "Мои задачи";
    }

    /// <summary>
    /// Checks run in a fixed order. Review mode keeps status index 2, and createdOnly then applies
    /// too. Outside today mode, createdOnly returns every task the user created, ignoring the
    /// personal or team scope. Today mode keeps tasks whose status index is not 3, that are
    /// assigned to the user, and that are due within seven days (overdue ones included). A task due
    /// eight days ahead, or with no due date, is left out. Non-managers in personal view get the
    /// tasks they may update.
    /// </summary>
    Dictionary<string, object>[] TasksInScope()
    {
        if (reviewMode)
        {
            return tasks.Where(delegate(Dictionary<string, object> task)
            {
                return StatusIndex(task) == 2 && (!createdOnly || CreatedByMe(task));
            }).ToArray();
        }
        if (createdOnly && !todayMode) { return tasks.Where(CreatedByMe).ToArray(); }
        if (todayMode)
        {
            // Uses the same five-hour offset as DrawBoard, so both agree on the current date.
            DateTime today = DateTime.UtcNow.AddHours(5).Date;
            return tasks.Where(delegate(Dictionary<string, object> task)
            {
                if (createdOnly && !CreatedByMe(task)) { return false; }
                DateTime? due = DueDate(task);
                return StatusIndex(task) != 3 && due.HasValue && due.Value <= today.AddDays(7) &&
                    Items(task, "people").Any(delegate(Dictionary<string, object> person) { return Id(person) == Id(profile); });
            }).ToArray();
        }
        if (!Manager && !showTeamTasks) { return tasks.Where(CanUpdateTask).ToArray(); }
        return tasks;
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses; an empty or differently formatted value yields null.
    /// </summary>
    static DateTime? DueDate(Dictionary<string, object> task)
    {
        DateTime value;
        return DateTime.TryParseExact(
            TextOf(task, "due"),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out value
        ) ? (DateTime?)value : null;
    }

    /// <summary>
    /// A task without a due date compares as DateTime.MaxValue and is never overdue, and a task due
    /// today is not overdue yet. This check reads the raw status text rather than StatusIndex.
    /// </summary>
    static bool Overdue(Dictionary<string, object> task, DateTime today)
    {
        return TextOf(task, "status") != "done" && (DueDate(task) ?? DateTime.MaxValue) < today;
    }

    /// <summary>
    /// Cases are checked in order: no date, overdue, today, tomorrow. Today and tomorrow apply only
    /// to tasks not done, so a done task due tomorrow shows its plain date. The year is shown only
    /// when it differs from the current one.
    /// </summary>
    static string DueLabel(Dictionary<string, object> task, DateTime today)
    {
        DateTime? due = DueDate(task);
        if (!due.HasValue) { return "Без срока"; }
        if (Overdue(task, today))
        {
            return "Просрочено · " + due.Value.ToString("dd MMM", Russian);
        }
        if (TextOf(task, "status") != "done" && due.Value == today) { return "Сегодня"; }
        if (TextOf(task, "status") != "done" && due.Value == today.AddDays(1)) { return "Завтра"; }
        return due.Value.ToString(due.Value.Year == today.Year ? "dd MMM" : "dd.MM.yyyy", Russian);
    }

    static string Assignees(Dictionary<string, object> task)
    {
        return String.Join(", ", Items(task, "people").Select(delegate(Dictionary<string, object> person) { return TextOf(person, "name"); }));
    }

    /// <summary>
    /// Returns null both when the key is missing and when its value is not a dictionary.
    /// </summary>
    static Dictionary<string, object> Creator(Dictionary<string, object> task)
    {
        object value;
        return task.TryGetValue("creator", out value) ? value as Dictionary<string, object> : null;
    }

    /// <summary>
    /// A task with no creator counts as created by the manager, matching the fallback label in
    /// CreatorLabel.
    /// </summary>
    static bool FromStaff(Dictionary<string, object> task)
    {
        Dictionary<string, object> creator = Creator(task);
        return creator != null && TextOf(creator, "role") != "manager";
    }

    static string CreatorLabel(Dictionary<string, object> task)
    {
        Dictionary<string, object> creator = Creator(task);
        return creator == null ? "Руководитель" : TextOf(creator, "name");
    }

    /// <summary>
    /// A missing key yields an empty string, and Convert.ToString turns a stored null into an empty
    /// string as well.
    /// </summary>
    static string OptionalText(Dictionary<string, object> task, string key)
    {
        object value;
        return task.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// An unknown or empty rule gives IndexOf -1, which clamps to 0, the same index that
    /// IsRepeating treats as not repeating.
    /// </summary>
    static int RepeatIndex(Dictionary<string, object> task)
    {
        return Math.Max(0, Array.IndexOf(RepeatIds, OptionalText(task, "repeat_rule")));
    }

    /// <summary>
    /// Repeating requires a known non-zero rule and a repeat_active value that is present, non-null
    /// and converts to true.
    /// </summary>
    static bool IsRepeating(Dictionary<string, object> task)
    {
        object active;
        return RepeatIndex(task) > 0 && task.TryGetValue("repeat_active", out active) && active != null && Convert.ToBoolean(active);
    }

    /// <summary>
    /// Unknown values clamp to index 0, so they match the first status or priority in filters and
    /// counts.
    /// </summary>
    static int StatusIndex(Dictionary<string, object> task) { return Math.Max(0, Array.IndexOf(StatusIds, TextOf(task, "status"))); }
    static int PriorityIndex(Dictionary<string, object> task) { return Math.Max(0, Array.IndexOf(PriorityIds, TextOf(task, "priority"))); }

    /// <summary>
    /// Every filter must match. Search is a case-insensitive substring match on title or
    /// description under the Russian culture, using the trimmed term. Results are sorted by due
    /// date with undated tasks last, then by higher priority index, then by higher id.
    /// </summary>
    Dictionary<string, object>[] FilterTasks(DateTime today)
    {
        string query = searchTerm.Trim();
        return TasksInScope().Where(delegate(Dictionary<string, object> task)
        {
            bool statusMatch = reviewMode || statusFilter == 0 || StatusIndex(task) == statusFilter - 1;
            bool priorityMatch = priorityFilter == 0 || PriorityIndex(task) == priorityFilter - 1;
            bool assigneeMatch = assigneeFilter == 0 || Items(task, "people").Any(delegate(Dictionary<string, object> person) { return Id(person) == assigneeFilter; });
            bool overdueMatch = reviewMode || !overdueOnly || Overdue(task, today);
            bool staffMatch = !staffTasksOnly || FromStaff(task);
            bool repeatingMatch = !repeatingOnly || IsRepeating(task);
            bool searchMatch = query.Length == 0 || Russian.CompareInfo.IndexOf(TextOf(task, "title"), query, CompareOptions.IgnoreCase) >= 0 ||
                Russian.CompareInfo.IndexOf(TextOf(task, "description"), query, CompareOptions.IgnoreCase) >= 0;
            return statusMatch && priorityMatch && assigneeMatch && overdueMatch && staffMatch && repeatingMatch && searchMatch;
        }).OrderBy(delegate(Dictionary<string, object> task) { return DueDate(task) ?? DateTime.MaxValue; })
          .ThenByDescending(PriorityIndex).ThenByDescending(Id).ToArray();
    }

    /// <summary>
    /// Tile height is the larger of the scaled 94-point minimum and the measured label and number
    /// heights plus 32 pixels scaled by DPI; at 144 DPI that padding term is 48.
    /// </summary>
    Control Summary(DateTime today)
    {
        int scale;
        using (Graphics graphics = CreateGraphics())
        {
            int minimumHeight = Palette.Px(graphics, 94F);
            Size labelSize = TextRenderer.MeasureText(graphics, "Просрочено", Palette.SmallStrong);
            Size numberSize = TextRenderer.MeasureText(graphics, "123", Palette.Number);
            scale = Math.Max(minimumHeight, labelSize.Height + numberSize.Height + (int)Math.Ceiling(32 * graphics.DpiY / 96));
        }
        TableLayoutPanel metrics = new TableLayoutPanel { ColumnCount = 4, RowCount = 1, MinimumSize = new Size(0, scale), Height = scale, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 16) };
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        for (int i = 0; i < 4; i++) { metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F)); }
        string[] labels = { "Всего задач", "В процессе", "Просрочено", "Завершено" };
        Color[] colors = { Palette.Ink, Palette.Accent, Palette.Red, Palette.Green };
        for (int i = 0; i < 4; i++)
        {
            // Tile i goes into column i, and only the last tile has no right margin, so the four
            // columns line up with the edges.
            MetricTile tile = new MetricTile(labels[i], "", colors[i])
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, i == 3 ? 0 : 10, 1)
            };
            metrics.Controls.Add(tile, i, 0);
        }
        // UpdateSummary finds tiles by child index, so it depends on these four tiles being added
        // first and in this order.
        UpdateSummary(metrics, today);
        return metrics;
    }

    void UpdateSummary(Control summary, DateTime today)
    {
        Dictionary<string, object>[] scope = TasksInScope();
        // The second tile counts status indexes 1 and 2, the third uses Overdue, and the fourth
        // counts index 3, all within TasksInScope rather than the filtered list.
        int[] values = { scope.Length, scope.Count(delegate(Dictionary<string, object> task) { return StatusIndex(task) == 1 || StatusIndex(task) == 2; }),
            scope.Count(delegate(Dictionary<string, object> task) { return Overdue(task, today); }), scope.Count(delegate(Dictionary<string, object> task) { return StatusIndex(task) == 3; }) };
        for (int i = 0; i < values.Length; i++) { ((MetricTile)summary.Controls[i]).SetValue(values[i].ToString(Russian)); }
    }
}
