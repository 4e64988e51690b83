/*
 * Runs the inbox and task-editor flows of the planner window. Small holder classes (InboxChoice,
 * InboxDialog, InboxEntry, TaskEditorScope, TaskEditorDialog) carry the state that the dialogs'
 * handlers share. InboxNotice and TaskEditorForm hold references to those holders, so their async
 * Open and Save reach the same planner, task and modal form. Each async wrapper here starts a
 * struct machine at state -1 and returns its builder's Task. EditTask builds the task dialog and
 * blocks on ShowDialog, while the review and lane-drop machines send a versioned request through
 * Api and then close the dialog or refresh the board.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    /// <summary>
    /// Holds the owning planner, the task picked through the inbox and an optional comment id that
    /// stays null until something sets it.
    /// </summary>
    private sealed class InboxChoice
    {
        public Planner planner;
        public Dictionary<string, Object> selectedTask;
        public int? commentId;
    }

    /// <summary>
    /// Keeps the inbox modal in one shared object, so every notice that refers to this instance
    /// works with the same form.
    /// </summary>
    private sealed class InboxDialog
    {
        public Form modal;
    }

    private sealed class InboxEntry
    {
        public Dictionary<string, Object> item;
    }

    private sealed partial class InboxNotice
    {
        /// <summary>
        /// These are references to shared holders, not copies, so a change made through one notice
        /// is seen by every other holder of the same object.
        /// </summary>
        public InboxEntry entry;
        public InboxDialog dialog;
        public InboxChoice choice;
        public string type;
        public bool unread;

        [AsyncStateMachine(typeof(Planner.InboxNotice.OpenNoticeMachine))]
        [System.Diagnostics.DebuggerStepThrough]
        public Task Open()
        {
            // State -1 means not started; builder.Start runs MoveNext on this thread until the
            // first await that is not yet complete, and the returned Task finishes when the
            // machine sets its result or exception.
            Planner.InboxNotice.OpenNoticeMachine stateMachine = default(Planner.InboxNotice.OpenNoticeMachine);
            stateMachine.notice = this;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Carries one notice's references plus a task id; IsTask has the
        /// Func&lt;Dictionary&lt;string, Object&gt;, bool&gt; shape of the machine's
        /// findReloadedTask field.
        /// </summary>
        internal sealed class NoticeTask
        {
            public InboxNotice notice;
            public InboxEntry entry;
            public InboxDialog dialog;
            public InboxChoice choice;
            public int id;

            /// <summary>
            /// Matches by Planner.Id alone, so id 12 matches any dictionary whose Id is 12,
            /// whatever its other fields hold.
            /// </summary>
            internal bool IsTask(Dictionary<string, Object> task)
            {
                return Planner.Id(task) == id;
            }
        }

        [StructLayout(LayoutKind.Auto)]
        internal partial struct OpenNoticeMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public InboxNotice notice;
            public Dictionary<string, Object> body;
            public int commentId;
            public Func<Dictionary<string, Object>, bool> findReloadedTask;
            public NoticeTask noticeTask;
            /// <summary>
            /// One awaiter slot per awaited result type keeps the pending awaiter while the machine
            /// is suspended.
            /// </summary>
            private TaskAwaiter<Dictionary<string, Object>> resultAwaiter;
            private TaskAwaiter awaiter;
        }
    }

    [AsyncStateMachine(typeof(Planner.ShowInboxMachine))]
    [System.Diagnostics.DebuggerStepThrough]
    private Task ShowInbox()
    {
        // Same start pattern as InboxNotice.Open; the planner is the only input the machine gets.
        Planner.ShowInboxMachine stateMachine = default(Planner.ShowInboxMachine);
        stateMachine.planner = this;
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.state = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    [AsyncStateMachine(typeof(Planner.ShowChecklistMachine))]
    [System.Diagnostics.DebuggerStepThrough]
    private Task ShowChecklist(Form owner, string path, bool editable)
    {
        // Owner, path and editable are copied into the machine before Start, because MoveNext
        // reads them from its own fields.
        Planner.ShowChecklistMachine stateMachine = default(Planner.ShowChecklistMachine);
        stateMachine.planner = this;
        stateMachine.owner = owner;
        stateMachine.path = path;
        stateMachine.editable = editable;
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.state = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    [AsyncStateMachine(typeof(Planner.NewTaskMachine))]
    [System.Diagnostics.DebuggerStepThrough]
    private Task ShowTaskDialog()
    {
        // Same start pattern; the returned Task tracks NewTaskMachine until it completes.
        Planner.NewTaskMachine stateMachine = default(Planner.NewTaskMachine);
        stateMachine.planner = this;
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.state = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    /// <summary>
    /// One instance per EditTask call, shared by the form, the dialog holder and each due shortcut,
    /// so all of them see the same task (null for a new task) and the same assignee ids.
    /// </summary>
    private sealed class TaskEditorScope
    {
        public Planner planner;
        public Dictionary<string, Object> task;
        public int[] assigned;
    }

    /// <summary>
    /// Dialog fills modal and panel through its out parameter in EditTask; the template handler
    /// reads modal through this object after its await.
    /// </summary>
    private sealed class TaskEditorDialog
    {
        public TaskEditorScope scope;
        public Form modal;
        public FlowLayoutPanel panel;
    }

    private sealed partial class TaskEditorForm
    {
        public TaskEditorDialog dialog;
        public TaskEditorScope scope;
        public TextBox title;
        public TextBox description;
        public FilterSelector priority;
        public DateTimePicker due;
        public FilterSelector repeat;
        public CheckedListBox people;
        public Dictionary<string, Object>[] choices;
        /// <summary>
        /// Null until a template is picked in the dialog; nothing in EditTask clears it afterwards.
        /// </summary>
        public Dictionary<string, Object> chosenTemplate;

        /// <summary>
        /// The index must be a valid row of people; one past the end of choices throws.
        /// </summary>
        internal int PersonId(int index)
        {
            // Rows of people are built from choices in the same order.
            return Planner.Id(choices[index]);
        }

        [AsyncStateMachine(typeof(Planner.TaskEditorForm.SaveTaskMachine))]
        [System.Diagnostics.DebuggerStepThrough]
        public Task Save()
        {
            // Same start pattern; the machine reaches the fields through form, and EditTask hands
            // Save to Action as the save button's handler.
            Planner.TaskEditorForm.SaveTaskMachine stateMachine = default(Planner.TaskEditorForm.SaveTaskMachine);
            stateMachine.form = this;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        [StructLayout(LayoutKind.Auto)]
        internal partial struct SaveTaskMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public TaskEditorForm form;
            public string repeat;
            public Dictionary<string, Object> body;
            private TaskAwaiter<Dictionary<string, Object>> savedAwaiter;
        }
    }

    /// <summary>
    /// Returns true when the task was saved; a new task is passed as null with no assignees.
    /// </summary>
    private bool EditTask(Dictionary<string, object> task, int[] assigned)
    {
        // The scopes are shared by reference with the template handler, the shortcuts and
        // form.Save, which run only after this method has wired everything and ShowDialog is
        // showing.
        var rootScope = new TaskEditorScope { planner = this, task = task, assigned = assigned };
        var outerScope = new TaskEditorDialog { scope = rootScope };
        var form = new TaskEditorForm { dialog = outerScope, scope = rootScope, choices = assignable };
        // The same caption serves as the window title and as the heading label below.
        string caption = task == null ? "Новая задача" : "Редактирование задачи";
        // The using block disposes the modal when ShowDialog returns, even on an exception, so
        // handlers that finish later must check IsDisposed.
        using (outerScope.modal = Dialog(caption, out outerScope.panel, 650))
        {
            var panel = outerScope.panel;
            panel.Controls.Add(LabelFor(caption, true));
            // The button is added before the fields, but its handler runs only on a click, and by
            // then title, description and priority are already set.
            BindAction(QuietButton(panel, "Из шаблона"), async () =>
            {
                var chosen = await ChooseTemplate(outerScope.modal);
                // A null result means no template was picked; IsDisposed covers a dialog closed
                // while the picker was open, and in both cases the fields stay as they are.
                if (chosen == null || outerScope.modal.IsDisposed) return;
                form.chosenTemplate = chosen;
                form.title.Text = TextOf(chosen, "title");
                form.description.Text = TextOf(chosen, "description");
                // A template without a priority key keeps the current selection.
                if (chosen.ContainsKey("priority")) form.priority.SelectedIndex = PriorityIndex(chosen);
            });
            form.title = Field(panel, "Название", 510, 200);
            form.description = Field(panel, "Описание", 510, 5000, false, true);
            panel.Controls.Add(LabelFor("Приоритет"));
            // A new task starts at priority index 0; an edited task starts at the index
            // PriorityIndex derives from it.
            form.priority = new FilterSelector("Приоритет", PriorityLabels, task == null ? 0 : PriorityIndex(task), 250);
            panel.Controls.Add(form.priority);
            panel.Controls.Add(LabelFor("Срок"));
            form.due = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy", ShowCheckBox = true, Width = 250 };
            // A new task, or one without a due date, leaves the picker unchecked, which stands for
            // no deadline, and its Value stays at the picker's default.
            DateTime? due = task == null ? null : DueDate(task);
            if (due.HasValue) form.due.Value = due.Value;
            form.due.Checked = due.HasValue;
            panel.Controls.Add(form.due);
            var shortcuts = Row(new Padding(0, 6, 0, 0));
            panel.Controls.Add(shortcuts);
            // Labels and day offsets pair by index: the first button gets 0 days, the second 1,
            // the third 7.
            string[] shortcutLabels = { "Сегодня", "Завтра", "Через неделю" };
            int[] shortcutDays = { 0, 1, 7 };
            for (int i = 0; i < shortcutLabels.Length; i++)
            {
                // A new scope per button gives each Click handler its own days; a lambda over i
                // would see the loop's final value of 3 and index past the array.
                var shortcut = new DueShortcutScope { form = form, outerScope = outerScope, rootScope = rootScope, days = shortcutDays[i] };
                QuietButton(shortcuts, shortcutLabels[i]).Click += shortcut.SetDue;
            }
            // The repeat rule is chosen only when the task is created.
            if (task == null)
            {
                panel.Controls.Add(LabelFor("Повтор"));
                // When a task is edited, form.repeat stays null.
                form.repeat = new FilterSelector("Повтор", RepeatLabels, 0, 250);
                panel.Controls.Add(form.repeat);
            }
            panel.Controls.Add(LabelFor("Исполнители"));
            form.people = new CheckedListBox { Width = 510, Height = 150, CheckOnClick = true, IntegralHeight = false, BackColor = Palette.White, ForeColor = Palette.Ink };
            // A person starts checked when their Id is in assigned, so assigned must be non-null
            // even for a new task.
            foreach (var person in form.choices) form.people.Items.Add(TextOf(person, "name"), assigned.Contains(Id(person)));
            panel.Controls.Add(form.people);
            // Title and description are filled only after their fields exist; for a new task they
            // stay empty.
            if (task != null)
            {
                form.title.Text = TextOf(task, "title");
                form.description.Text = TextOf(task, "description");
            }
            Action(panel, "Сохранить задачу", form.Save);
            // True only when the dialog ends with DialogResult.OK; closing it any other way
            // returns false.
            return outerScope.modal.ShowDialog(this) == DialogResult.OK;
        }
    }

    private sealed partial class ReviewScope
    {
        internal partial struct ReviewMachine
        {
            /// <summary>
            /// A first run builds the body and sends the review, and state 0 resumes after that
            /// send. An error from the request is rethrown by GetResult, so the modal stays open
            /// and the returned task faults.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    TaskAwaiter<Dictionary<string, object>> reviewAwaiter;
                    if (state != 0)
                    {
                        body = new Dictionary<string, object>();
                        body.Add("decision", decision);
                        body.Add("note", review.note.Text);
                        // The decision carries the version the card was loaded with.
                        body.Add("version", review.taskScope.task["version"]);
                        // Posts to the task's path plus "/review"; if the reply is not ready, the
                        // awaiter is parked in a field and MoveNext runs again with state 0 when
                        // it completes.
                        reviewAwaiter = review.taskScope.planner.Api(review.taskScope.path + "/review", body).GetAwaiter();
                        if (!reviewAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = reviewAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref reviewAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        reviewAwaiter = awaiter;
                        // The field is reset so the machine does not keep the finished awaiter.
                        awaiter = default(TaskAwaiter<Dictionary<string, object>>);
                        state = -1;
                    }
                    reviewAwaiter.GetResult();
                    review.dialogScope.modal.Close();
                }
                catch (Exception e)
                {
                    // -2 marks the machine as finished; it is set on failure here and on success
                    // below.
                    state = -2;
                    builder.SetException(e);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    private sealed partial class LaneDrop
    {
        internal partial struct DropMachine
        {
            /// <summary>
            /// State -1 is a fresh run that checks the drop; states 0 and 1 resume after the status
            /// request and after the board refresh.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int state = this.state;
                try
                {
                    // Only negative states pass as unsigned values above 1, so the drop check and
                    // the flag run once, at the start.
                    if ((uint)state > 1u)
                    {
                        if (!this.drop.planner.CanDropTask(this.args, this.drop.status))
                        {
                            // A refused drop finishes the task at once, with no request and with
                            // movingTask left unchanged.
                            goto L2;
                        }
                        // The dragged task is copied into the machine before any await, so the
                        // request uses the task held at drop time; movingTask stays true until the
                        // finally below clears it.
                        this.moved = this.drop.planner.draggedTask;
                        this.drop.planner.movingTask = true;
                    }
                    try
                    {
                        TaskAwaiter<Dictionary<string, Object>> statusAwaiter;
                        TaskAwaiter refreshAwaiter;
                        if (state == 1)
                        {
                            refreshAwaiter = this.awaiter;
                            this.awaiter = default(TaskAwaiter);
                            this.state = state = -1;
                            goto L1;
                        }
                        if (state == 0)
                        {
                            statusAwaiter = this.resultAwaiter;
                            this.resultAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                            this.state = state = -1;
                        }
                        else
                        {
                            this.body = new Dictionary<string, Object>();
                            // The body pairs the lane's status id with the task's version; for
                            // example, a drop on lane 2 sends StatusIds[2].
                            this.body.Add("status", Planner.StatusIds[this.drop.status]);
                            this.body.Add("version", this.moved["version"]);
                            statusAwaiter = this.drop.planner.Api("tasks/" + Planner.Id(this.moved) + "/status", this.body).GetAwaiter();
                            if (!statusAwaiter.IsCompleted)
                            {
                                this.state = state = 0;
                                this.resultAwaiter = statusAwaiter;
                                this.builder.AwaitUnsafeOnCompleted(ref statusAwaiter, ref this);
                                return;
                            }
                        }
                        statusAwaiter.GetResult();
                        // The board is refreshed only after the status request succeeded; a failed
                        // request skips the refresh.
                        refreshAwaiter = this.drop.planner.RefreshBoard().GetAwaiter();
                        if (!refreshAwaiter.IsCompleted)
                        {
                            this.state = state = 1;
                            this.awaiter = refreshAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref refreshAwaiter, ref this);
                            return;
                        }
                        L1:
                        refreshAwaiter.GetResult();
                    }
                    catch (Exception exception)
                    {
                        // Errors from either request are reported here and are not passed to the
                        // returned task, which then completes normally.
                        this.drop.planner.ReportActionError(exception, this.drop.planner);
                    }
                    finally
                    {
                        // A suspended machine keeps the move in flight.
                        if (state < 0)
                        {
                            // This runs once per drop: when the inner block ends with the refresh
                            // finished or with an error.
                            this.drop.planner.movingTask = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only exceptions outside the inner block, such as one from CanDropTask, fault
                    // the returned task.
                    this.state = -2;
                    this.builder.SetException(e);
                    return;
                }
                L2:
                this.state = -2;
                this.builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.builder.SetStateMachine(param0);
            }
        }
    }
}
