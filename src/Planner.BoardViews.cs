/*
 * Builds the planner form's task views: an empty-state panel, a four-lane board whose cards can be
 * dragged between statuses, and a sortable read-only grid. The board and the grid take the same
 * array of task dictionaries and today's date. They read each task through helpers such as
 * StatusIndex, PriorityIndex and DueLabel and use the returned indexes into the parallel id and
 * label arrays below. A drop depends on the shared draggedTask and movingTask fields set by tile
 * dragging. A valid drop asks taskOperations to change the status, then refreshes the view on the
 * UI thread, or reverts or reports the failure there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
	/// <summary>
	/// StatusIds, StatusLabels and the board's column positions share one index; index 2 ("review")
	/// is the status CanDropTask refuses to drag a task out of.
	/// </summary>
	private static readonly string[] StatusIds = new[] { "todo", "doing", "review", "done" };
	private static readonly string[] StatusLabels = new[] { "К выполнению", "В работе", "На проверке", "Готово" };
	private static readonly string[] PriorityIds = new[] { "normal", "high", "urgent" };
	private static readonly string[] PriorityLabels = new[] { "Обычный", "Высокий", "Срочный" };
	/// <summary>
	/// Index 0 is the empty id meaning no repeat, and RepeatLabels is indexed by RepeatIndex in
	/// step with it.
	/// </summary>
	private static readonly string[] RepeatIds = new[] { "", "daily", "weekdays", "weekly", "monthly" };
	private static readonly string[] RepeatLabels = new[] { "Без повтора", "Каждый день", "По будням", "Каждую неделю", "Каждый месяц" };
	private static readonly Icon AppIcon = Icon.ExtractAssociatedIcon(typeof(Planner).Assembly.Location);
	private static readonly string[] ThemeNames = new[] { "Розовый сад", "Лунная ночь", "Минимализм" };
	/// <summary>
	/// Used both for formatting lane counts and for culture-aware string comparison when the grid
	/// sorts.
	/// </summary>
	private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

	/// <summary>
	/// A non-null title replaces the heading and switches the detail to the review text; otherwise
	/// filtered picks between the no-match and no-task texts, and Manager picks which advice is
	/// shown.
	/// </summary>
	private Control EmptyTasks(bool filtered, string title = null)
	{
		var panel = new Surface(Palette.White, Palette.Border, 12)
		{
			Dock = DockStyle.Fill,
			Margin = new Padding(0)
		};
		var wrap = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 1,
			Padding = new Padding(18),
			Margin = new Padding(1),
			BackColor = Color.Transparent
		};
		wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		var content = Stack(395);
		content.Anchor = AnchorStyles.None;
		var text = title ?? (filtered ? "По фильтрам ничего не найдено" : "Задач пока нет");
		var sticker = new BufferedPage
		{
			Size = new Size(118, 67),
			Margin = new Padding(0, 0, 0, 8),
			BackColor = Palette.White
		};
		sticker.Paint += delegate(object sender, PaintEventArgs args) { NotebookStickers.Decorate(args.Graphics, sticker.ClientRectangle); };
		// The sticker is shown only outside the Minimal theme; otherwise it is disposed, because
		// it never joins a parent that would dispose it.
		if (Palette.Theme != PlannerTheme.Minimal)
		{
			content.Controls.Add(sticker);
		}
		else
		{
			sticker.Dispose();
		}
		content.Controls.Add(StyledLabel(text, Palette.Heading, Palette.Ink, new Padding(0, 0, 0, 8)));
		var detail = title != null ? "Здесь появятся задачи, отправленные на проверку." : (filtered ? "Измените условия поиска или сбросьте фильтры." : (Manager ? "Создайте задачу, укажите срок и назначьте исполнителей." : "Добавьте свою задачу или дождитесь назначения от руководителя."));
		var info = StyledLabel(detail, Palette.Small, Palette.Muted, new Padding(0));
		// A height of 0 leaves height unlimited, so this caps only the width at 405 and long text
		// wraps.
		info.MaximumSize = new Size(405, 0);
		content.Controls.Add(info);
		wrap.Controls.Add(content, 0, 0);
		panel.Controls.Add(wrap);
		return panel;
	}

	/// <summary>
	/// Each status gets one lane holding the tasks whose StatusIndex equals that lane's index; the
	/// board sits inside an auto-scrolling panel so narrow windows can scroll sideways.
	/// </summary>
	private Control MakeBoard(Dictionary<string, object>[] selected, DateTime today)
	{
		var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0) };
		var board = new TableLayoutPanel { Location = Point.Empty, Padding = new Padding(0), ColumnCount = 4, RowCount = 1 };
		board.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		for (var status = 0; status < StatusIds.Length; status++)
		{
			board.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
			// The for-loop variable is shared across iterations, but ToArray runs the filter right
			// away, so each lane gets its own tasks.
			var tasksInLane = selected.Where(delegate(Dictionary<string, object> task) { return StatusIndex(task) == status; }).ToArray();
			var lane = MakeLane(tasksInLane, status, today);
			board.Controls.Add(lane, status, 0);
		}

		scroll.Controls.Add(board);

		Action sizeBoard = delegate
		{
			board.Size = scroll.ClientSize;
			// Below a form width of 1100 the board gets a fixed width: 201 × 4 lanes + 11 × 3 gaps
			// = 837 px, wider than the panel, so it scrolls instead of squeezing lanes.
			if (ClientSize.Width < 1100)
			{
				board.AutoSize = false;
				board.Width = 201 * StatusIds.Length + 11 * System.Math.Max(0, StatusIds.Length - 1);
				board.Height = scroll.ClientSize.Height;
				board.Location = Point.Empty;
				return;
			}

			// On wide windows the board fills the panel, or takes its preferred width if that is
			// larger.
			board.Width = System.Math.Max(scroll.ClientSize.Width, board.PreferredSize.Width);
			board.Height = scroll.ClientSize.Height;
			board.Location = Point.Empty;
		};

		// Resizing re-runs the same sizing, so both width rules follow the window.
		scroll.Resize += delegate { sizeBoard(); };
		sizeBoard();
		return scroll;
	}

	private Control MakeLane(Dictionary<string, object>[] tasksInLane, int status, DateTime today)
	{
		var lane = new Surface(Palette.Lane, Palette.Border, 13)
		{
			Dock = DockStyle.Fill,
			Margin = new Padding(0, 0, status == StatusIds.Length - 1 ? 0 : 11, 0),
			Padding = new Padding(8)
		};
		var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), BackColor = Palette.Lane };
		shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
		shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		var heading = new LaneHeading(StatusLabels[status], tasksInLane.Length.ToString(Russian), status)
		{
			Dock = DockStyle.Fill,
			Margin = new Padding(0)
		};
		shell.Controls.Add(heading, 0, 0);
		// Lane, heading, card list, empty label and each card all register as drop targets,
		// because a drop over a child control raises events on that child, not on the lane.
		AcceptTaskDrop(lane, status);
		AcceptTaskDrop(heading, status);
		var cards = new FlowLayoutPanel
		{
			Dock = DockStyle.Fill,
			Margin = new Padding(0),
			AutoScroll = true,
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			BackColor = Palette.Lane
		};
		AcceptTaskDrop(cards, status);
		if (tasksInLane.Length == 0)
		{
			var empty = StyledLabel("Нет задач", Palette.Small, Palette.Muted, new Padding(3, 9, 0, 0));
			AcceptTaskDrop(empty, status);
			cards.Controls.Add(empty);
		}
		var taskCards = new List<TaskTile>();
		foreach (var task in tasksInLane)
		{
			// The foreach variable is fresh on each pass, so every card opens its own task.
			EventHandler open = delegate { OpenTask(task); };
			var priority = PriorityIndex(task);
			// Priority 2 gets red, 1 amber, anything else the muted color and the plain lane
			// background.
			var accent = priority == 2 ? Palette.Red : (priority == 1 ? Palette.Amber : Palette.Muted);
			var wash = priority == 2 ? Palette.RedWash : (priority == 1 ? Palette.AmberWash : Palette.Lane);
			var people = Assignees(task);
			// Only managers see an author line, and only for tasks where FromStaff is true.
			var author = (Manager && FromStaff(task)) ? ("Автор · " + CreatorLabel(task)) : "";
			var repeat = IsRepeating(task) ? ("↻ " + RepeatLabels[RepeatIndex(task)]) : "";
			var card = new TaskTile(TextOf(task, "title"), people.Length == 0 ? "Без исполнителей" : people, DueLabel(task, today), PriorityLabels[priority], author, repeat, (Overdue(task, today) ? Palette.Red : Palette.Muted), accent, wash);
			card.Click += open;
			card.DragRequested += delegate { BeginTileTaskDrag(card, task, status); };
			AcceptTaskDrop(card, status);
			cards.Controls.Add(card);
			taskCards.Add(card);
		}
		// Cards are stretched to the list's client width minus 10, never below 160; for example, a
		// width of 250 gives 240-px cards, then FitContents recomputes each card's height.
		Action fit = delegate
		{
			var tileWidth = System.Math.Max(160, cards.ClientSize.Width - 10);
			foreach (var taskCard in taskCards)
			{
				taskCard.MaximumSize = new Size(tileWidth, 0);
				taskCard.Width = tileWidth;
				taskCard.FitContents();
			}
		};
		cards.Resize += delegate { fit(); };
		shell.Controls.Add(cards, 0, 1);
		lane.Controls.Add(shell);
		fit();
		return lane;
	}

	private void AcceptTaskDrop(Control target, int status)
	{
		target.AllowDrop = true;
		// DragEnter and DragOver share one check, so the cursor shows Move only over lanes that
		// would accept the task.
		DragEventHandler valid = delegate(object sender, DragEventArgs args)
		{
			args.Effect = CanDropTask(args, status) ? DragDropEffects.Move : DragDropEffects.None;
		};
		target.DragEnter += valid;
		target.DragOver += valid;
		target.DragDrop += delegate(object sender, DragEventArgs args)
		{
			if (!CanDropTask(args, status))
			{
				return;
			}
			// The id and original status are copied from draggedTask before CancelTileTaskDrag
			// runs, so the continuation uses these copies rather than the shared field.
			var taskId = Id(draggedTask);
			var fromStatus = StatusIndex(draggedTask);
			CancelTileTaskDrag();
			var parent = FindForm();
			// The continuation may run off the UI thread, so both the success and failure paths go
			// through BeginInvoke while the form still has a live handle; otherwise they run
			// inline.
			taskOperations.TransitionTask(taskId, StatusIds[status]).ContinueWith(delegate(Task task)
			{
				if (!task.IsFaulted)
				{
					Action retry = delegate { RefreshCurrentTasksView(); };
					if (parent != null && !parent.IsDisposed && parent.IsHandleCreated)
					{
						parent.BeginInvoke(retry);
					}
					else
					{
						retry.Invoke();
					}
					return;
				}
				var error = task.Exception.GetBaseException().Message;
				// A failure message containing this phrase moves the task back to fromStatus; any
				// other error is reported as a conflict for that task.
				bool revert = error.Contains("отозвана исполнителем");
				Action recover = delegate
				{
					if (revert)
					{
						RevertTaskUpdate(taskId, fromStatus, "задача уже вернулась в работу");
					}
					else
					{
						ReportTaskConflict(taskId, error);
					}
				};
				if (parent != null && !parent.IsDisposed && parent.IsHandleCreated)
				{
					parent.BeginInvoke(recover);
				}
				else
				{
					recover();
				}
			});
		};
	}

	/// <summary>
	/// A drop is allowed only while a tile drag is active, no move is already running, the task is
	/// not in review, the target lane differs from its current status, and the data carries the
	/// task drag format.
	/// </summary>
	private bool CanDropTask(DragEventArgs args, int status)
	{
		return draggedTask != null
			&& !movingTask
			&& StatusIndex(draggedTask) != 2
			&& StatusIndex(draggedTask) != status
			&& args.Data.GetDataPresent(TaskDragFormat);
	}

	private Control MakeList(Dictionary<string, object>[] selected, DateTime today)
	{
		var grid = new DataGridView
		{
			Dock = DockStyle.Fill,
			RowHeadersVisible = false,
			ReadOnly = true,
			AllowUserToAddRows = false,
			AllowUserToDeleteRows = false,
			AllowUserToResizeRows = false,
			MultiSelect = false,
			SelectionMode = DataGridViewSelectionMode.FullRowSelect,
			BorderStyle = BorderStyle.None,
			BackgroundColor = Palette.White,
			GridColor = Palette.Border,
			CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
			EnableHeadersVisualStyles = false,
			ColumnHeadersHeight = 42,
			ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
			ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
			AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
			AccessibleName = "Список задач"
		};
		grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
		{
			BackColor = Palette.Lane,
			ForeColor = Palette.Muted,
			SelectionBackColor = Palette.Lane,
			SelectionForeColor = Palette.Muted,
			Padding = new Padding(11, 0, 0, 0),
			Font = Palette.SmallStrong
		};
		grid.DefaultCellStyle = new DataGridViewCellStyle
		{
			BackColor = Palette.White,
			ForeColor = Palette.Ink,
			Font = Palette.Small,
			SelectionBackColor = Palette.AccentWash,
			SelectionForeColor = Palette.Ink,
			Padding = new Padding(11, 0, 4, 0)
		};
		grid.RowTemplate.Height = 45;
		var columns = new[] { "Задача", "Статус", "Исполнители", "Срок", "Приоритет" };
		// The weights add up to 100, so each column's FillWeight is its percentage share of the
		// filled width.
		var weights = new[] { 31f, 19f, 22f, 15f, 13f };
		for (var column = 0; column < columns.Length; column++)
		{
			grid.Columns.Add(new DataGridViewTextBoxColumn
			{
				HeaderText = columns[column],
				FillWeight = weights[column],
				MinimumWidth = column == 0 ? 135 : 105,
				SortMode = DataGridViewColumnSortMode.Automatic
			});
		}
		// Managers get a sixth Author column at index 5; each row's cell 5 is filled below.
		if (Manager)
		{
			grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Автор", FillWeight = 19f, MinimumWidth = 106, SortMode = DataGridViewColumnSortMode.Automatic });
		}

		foreach (var task in selected)
		{
			var status = StatusIndex(task);
			var title = TextOf(task, "title");
			var repeating = IsRepeating(task);
			// Cell values follow the column order above; repeating tasks get a ↻ prefix, and the
			// row's Tag keeps the task for OpenGridTask.
			var row = grid.Rows.Add(new object[] { repeating ? "↻ " + title : title, StatusLabels[status], Assignees(task), DueLabel(task, today), PriorityLabels[PriorityIndex(task)] });
			var gridRow = grid.Rows[row];
			gridRow.Tag = task;
			gridRow.Cells[0].Style.Font = Palette.SmallStrong;
			gridRow.Cells[1].Style.ForeColor = Palette.StatusTone(status);
			if (Overdue(task, today))
			{
				// Overdue dates stay red even in the selected row, because the selection color is
				// set as well.
				gridRow.Cells[3].Style.ForeColor = gridRow.Cells[3].Style.SelectionForeColor = Palette.Red;
			}
			if (PriorityIndex(task) != 0)
			{
				gridRow.Cells[4].Style.ForeColor = PriorityIndex(task) == 2 ? Palette.Red : Palette.Amber;
			}
			gridRow.Cells[0].ToolTipText = repeating ? (title + " · " + RepeatLabels[RepeatIndex(task)]) : title;
			if (Manager)
			{
				gridRow.Cells[5].Value = CreatorLabel(task);
				if (FromStaff(task))
				{
					gridRow.Cells[5].Style.ForeColor = Palette.Accent;
				}
			}
		}

		// Columns sort as culture-aware Russian strings, with null cells treated as empty;
		// GridSortCompare then sorts status, due date and priority by the task's own values.
		grid.SortCompare += delegate(object sender, DataGridViewSortCompareEventArgs args)
		{
			var left = args.CellValue1 == null ? "" : Convert.ToString(args.CellValue1, Russian);
			var right = args.CellValue2 == null ? "" : Convert.ToString(args.CellValue2, Russian);
			args.SortResult = string.Compare(left, right, Russian, CompareOptions.StringSort);
			args.Handled = true;
		};
		grid.SortCompare += GridSortCompare;
		// A content click and a double click both open the row's task through OpenGridTask.
		grid.CellContentClick += delegate(object sender, DataGridViewCellEventArgs args) { OpenGridTask(grid, args.RowIndex); };
		grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs args) { OpenGridTask(grid, args.RowIndex); };
		grid.KeyDown += delegate(object sender, KeyEventArgs args)
		{
			// Enter or Space opens the current row; SuppressKeyPress stops the grid from also
			// moving to the next row on Enter.
			if ((args.KeyCode == Keys.Enter || args.KeyCode == Keys.Space) && grid.CurrentRow != null)
			{
				args.Handled = true;
				args.SuppressKeyPress = true;
				OpenGridTask(grid, grid.CurrentRow.Index);
			}
		};
		return grid;
	}

	/// <summary>
	/// Ctrl+F focuses and selects the search box while it exists, returning true so no other
	/// handler sees the key.
	/// </summary>
	protected override bool ProcessCmdKey(ref Message message, Keys keys)
	{
		if (keys == (Keys.Control | Keys.F) && taskSearch != null && !taskSearch.IsDisposed)
		{
			taskSearch.Focus();
			taskSearch.SelectAll();
			return true;
		}
		return base.ProcessCmdKey(ref message, keys);
	}

	/// <summary>
	/// The presence timer is disposed when the form closes.
	/// </summary>
	private void PlannerClosed(object sender, FormClosedEventArgs args)
	{
		presenceTimer.Dispose();
	}

	/// <summary>
	/// Access is the negation of AccessRevoked for the given person dictionary.
	/// </summary>
	private static bool HasAccess(Dictionary<string, object> person)
	{
		return !AccessRevoked(person);
	}

	private static byte[] ReadLatestRelease()
	{
		// Reads latest.json through ReadReleaseFile with a size argument of 8192.
		return ReadReleaseFile("latest.json", 8192);
	}
}
