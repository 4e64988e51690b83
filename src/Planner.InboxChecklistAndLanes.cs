/*
 * Runs the planner's inbox, checklist, new-task and board-lane interactions through async state
 * machines and small holder classes that share references with one another. In the inbox flow,
 * ShowInboxMachine reads the inbox and shows a modal dialog with one button per entry. An entry's
 * OpenNoticeMachine marks it read when needed, finds its task (loading the board if the task is
 * missing), records the choice and closes the dialog; after that the chosen task is opened. The
 * checklist flow loads the steps for a path into a private list, edits them through a view and an
 * editor, and saves them with the revision that was loaded. The board helpers size the board and
 * lane cards, open a tile's task, and carry a dragged tile's task in the planner's draggedTask
 * field until the drop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    private sealed partial class InboxNotice
    {
        internal partial struct OpenNoticeMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Resumes at the step held in state: -1 starts fresh, 0 resumes after the mark-read
            /// call, 1 after the inbox reload and 2 after the board load. The steps run in this
            /// order: mark read, reload the inbox, look the task up in planner.tasks, load the
            /// board and look again if it was missing, then set the comment id and close the
            /// dialog.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    // The switch reads a local copy of state; the field is written only just
                    // before each suspension and on each resumption.
                    int state = this.state;
                    TaskAwaiter<Dictionary<string, Object>> markAwaiter;
                    switch (state)
                    {
                        default:
                            // Clearing the cached lookup delegate on a fresh start makes this run
                            // create its own delegate after a board load.
                            this.findReloadedTask = null;
                            // The new NoticeTask takes copies of the notice's entry, dialog and
                            // choice plus the parsed task id, and its IsTask method serves as the
                            // predicate for both task lookups.
                            this.noticeTask = new Planner.InboxNotice.NoticeTask();
                            this.noticeTask.notice = this.notice;
                            this.noticeTask.entry = this.notice.entry;
                            this.noticeTask.dialog = this.notice.dialog;
                            this.noticeTask.choice = this.notice.choice;
                            // task_id is converted with Convert.ToInt32; a missing key or a value
                            // that cannot be converted throws, which faults the task through the
                            // catch below before any request is sent.
                            this.noticeTask.id = Convert.ToInt32(this.notice.entry.item["task_id"]);
                            // Read entries skip the mark-as-read call and the inbox reload and go
                            // straight to finding the task.
                            if (!this.notice.unread)
                            {
                                goto L2;
                            }
                            // The request body is built only for unread entries, after the check
                            // above.
                            this.body = new Dictionary<string, Object>();
                            this.body.Add("task_id", this.noticeTask.id);
                            this.body.Add("event", this.notice.type);
                            this.body.Add("event_key", this.notice.entry.item["event_key"]);
                            // The entry is marked read through the inbox endpoint using its task
                            // id, event type and event key before the inbox is read again.
                            markAwaiter = this.notice.choice.planner.Api("inbox", this.body).GetAwaiter();
                            // When the call has already completed, control falls through to the
                            // shared GetResult below. Otherwise the awaiter is saved, state
                            // becomes 0 and the method returns, and the builder calls MoveNext
                            // again when the call finishes.
                            if (!markAwaiter.IsCompleted)
                            {
                                this.state = 0;
                                this.resultAwaiter = markAwaiter;
                                // Passing this by ref lets the builder keep the machine across the
                                // suspension, so values needed after the await must be in fields,
                                // not locals.
                                this.builder.AwaitUnsafeOnCompleted(ref markAwaiter, ref this);
                                return;
                            }
                            
                            // This break leads to the same GetResult that the resumed path uses.
                            break;
                        case 0:
                            // On resumption the awaiter is taken back from the field, the field is
                            // cleared, and state -1 marks the machine as running again.
                            markAwaiter = this.resultAwaiter;
                            this.resultAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                            this.state = -1;
                            
                            break;
                        // States 1 and 2 jump straight to their resume labels and skip the
                        // mark-read code.
                        case 1:
                            goto L0;
                        case 2:
                            goto L3;
                    }
                    
                    // GetResult rethrows any failure of the mark-read call, which ends the run in
                    // the catch before the inbox reload. The returned dictionary is discarded.
                    markAwaiter.GetResult();
                    markAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                    // The inbox is read again after marking, and the result is discarded here as
                    // well.
                    TaskAwaiter<Dictionary<string, Object>> inboxAwaiter = this.notice.choice.planner.ReadInbox().GetAwaiter();
                    if (inboxAwaiter.IsCompleted)
                    {
                        goto L1;
                    }
                    
                    this.state = 1;
                    this.resultAwaiter = inboxAwaiter;
                    this.builder.AwaitUnsafeOnCompleted(ref inboxAwaiter, ref this);
                    return;
                    // Resume point for state 1, reached when the inbox reload finished after a
                    // suspension.
                    L0:
                    inboxAwaiter = this.resultAwaiter;
                    this.resultAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                    this.state = -1;
                    L1:
                    inboxAwaiter.GetResult();
                    inboxAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                    // Read entries jump here directly. The first lookup searches the planner's
                    // current task list.
                    L2:
                    this.notice.choice.selectedTask = this.notice.choice.planner.tasks.FirstOrDefault(this.noticeTask.IsTask);
                    // A task found in the current list skips the board load and the second lookup.
                    if (this.notice.choice.selectedTask != null)
                    {
                        goto L5;
                    }
                    
                    // The board is loaded only when the task was not found, so that a second
                    // lookup can search the refreshed list.
                    TaskAwaiter boardAwaiter = this.notice.choice.planner.LoadBoard().GetAwaiter();
                    if (boardAwaiter.IsCompleted)
                    {
                        goto L4;
                    }
                    
                    this.state = 2;
                    this.awaiter = boardAwaiter;
                    this.builder.AwaitUnsafeOnCompleted(ref boardAwaiter, ref this);
                    return;
                    // Resume point for state 2, after the board load finished asynchronously.
                    L3:
                    boardAwaiter = this.awaiter;
                    this.awaiter = default(TaskAwaiter);
                    this.state = -1;
                    L4:
                    boardAwaiter.GetResult();
                    boardAwaiter = default(TaskAwaiter);
                    // The lookup delegate is created once and kept in a field, so resuming this
                    // state machine reuses it.
                    if (this.findReloadedTask == null)
                    {
                        this.findReloadedTask = this.noticeTask.IsTask;
                    }
                    
                    // The second lookup can still return null if the board does not contain the
                    // task.
                    this.notice.choice.selectedTask = this.notice.choice.planner.tasks.FirstOrDefault(this.findReloadedTask);
                    // Both lookup paths meet here with selectedTask either set or null.
                    L5:
                    if (this.notice.choice.selectedTask == null)
                    {
                        // The exception faults the task, and the Close call below is not reached,
                        // so the inbox dialog stays open and no selection is returned.
                        throw new InvalidOperationException("Задача недоступна.");
                    }
                    
                    // Only mention entries jump to a comment, and only when the event key parses
                    // as an integer; otherwise commentId stays as it was cleared to when the inbox
                    // opened.
                    if (this.notice.type == "mention" && int.TryParse(Planner.TextOf(this.notice.entry.item, "event_key"), out this.commentId))
                    {
                        // Example: a mention whose event_key is "57" sets commentId to 57, which
                        // ShowInboxMachine then passes to OpenTask along with the selected task.
                        this.notice.choice.commentId = this.commentId;
                    }
                    
                    // Closing the inbox dialog lets the caller open the selected task after
                    // ShowDialog returns.
                    this.notice.dialog.modal.Close();
                }
                catch (Exception e)
                {
                    // State -2 marks the machine as finished; SetException stores the failure in
                    // the task returned to the caller.
                    this.state = -2;
                    this.builder.SetException(e);
                    return;
                }
                // Normal completion also ends in state -2, and SetResult completes the returned
                // task.
                this.state = -2;
                this.builder.SetResult();
            }
            
            /// <summary>
            /// Forwards the boxed machine to the builder, as the IAsyncStateMachine contract
            /// requires.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.builder.SetStateMachine(param0);
            }
        }
    }
    
    /// <summary>
    /// Reads the inbox, builds a modal dialog of entry buttons, and after the dialog closes opens
    /// whichever task an entry selected. State 0 resumes after the inbox read and state 1 after
    /// OpenTask.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ShowInboxMachine : IAsyncStateMachine
    {
        /// <summary>
        /// -1 while running or before the start, 0 or 1 while suspended at the matching await, and
        /// -2 once finished.
        /// </summary>
        public int state;
        public AsyncTaskMethodBuilder builder;
        public Planner planner;
        public Dictionary<string, Object> inbox;
        public FlowLayoutPanel panel;
        /// <summary>
        /// This one choice object is shared by every notice in the dialog, so the selection an
        /// entry makes is visible here after ShowDialog returns.
        /// </summary>
        public Planner.InboxChoice choice;
        /// <summary>
        /// Holds the suspended inbox read, while awaiter holds the suspended OpenTask call.
        /// </summary>
        private TaskAwaiter<Dictionary<string, Object>> resultAwaiter;
        private object boxed;
        private TaskAwaiter awaiter;
        
        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                // disposeDialog is cleared before each suspending return so the finally block does
                // not dispose the dialog while the method is still awaiting.
                bool disposeDialog = true;
                int state = this.state;
                TaskAwaiter<Dictionary<string, Object>> inboxAwaiter;
                switch (state)
                {
                    default:
                        // A fresh choice is created on each run, so entries from an earlier dialog
                        // cannot write into this one.
                        this.choice = new Planner.InboxChoice();
                        this.choice.planner = this.planner;
                        inboxAwaiter = this.planner.ReadInbox().GetAwaiter();
                        if (!inboxAwaiter.IsCompleted)
                        {
                            this.state = 0;
                            this.resultAwaiter = inboxAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref inboxAwaiter, ref this);
                            disposeDialog = false;
                            return;
                        }
                        
                        break;
                    case 0:
                        inboxAwaiter = this.resultAwaiter;
                        this.resultAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                        this.state = -1;
                        
                        break;
                    case 1:
                        goto L1;
                }
                
                // The inbox comes from the same ReadInbox call that the entries use for their
                // reload after marking read.
                this.inbox = inboxAwaiter.GetResult();
                inboxAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                // A null inbox response ends the method without showing a dialog.
                if (this.inbox == null)
                {
                    // Jumps past the catch to SetResult, so no dialog is created.
                    goto L4;
                }
                
                // Selection is cleared before the dialog opens so a previous run cannot cause a
                // task to be opened when the user closes the inbox without choosing an entry.
                this.choice.selectedTask = null;
                this.choice.commentId = null;
                
                // The InboxDialog holds the modal form so that each notice can close it.
                var dialog = new Planner.InboxDialog();
                dialog.modal = this.planner.Dialog("Уведомления", out this.panel, 510);
                try
                {
                    this.panel.Controls.Add(Planner.LabelFor("Уведомления", true));
                    // Each message becomes one button, and an empty array shows a single
                    // placeholder label instead.
                    Dictionary<string, Object>[] messages = Planner.Items(this.inbox, "messages");
                    if (messages.Length == 0)
                    {
                        this.panel.Controls.Add(Planner.LabelFor("Новых событий пока нет.", false));
                    }

                    // Each message gets its own InboxEntry and InboxNotice, while all of them
                    // share the one dialog and the one choice.
                    foreach (Dictionary<string, Object> message in messages)
                    {
                        var entry = new Planner.InboxEntry();
                        entry.item = message;
                        var notice = new Planner.InboxNotice();
                        notice.entry = entry;
                        notice.dialog = dialog;
                        notice.choice = this.choice;
                        // The event type is read once here and is used for the caption, for the
                        // mark-read body and for the mention check.
                        notice.type = Planner.TextOf(entry.item, "event");
                        string caption;
                        switch (notice.type)
                        {
                            case "assigned":
                                caption = "Вам назначена задача";
                                break;
                            case "due":
                                caption = "Срок задачи";
                                break;
                            case "review":
                                caption = "Отправлено на проверку";
                                break;
                            case "mention":
                                caption = "Вас упомянули";
                                break;
                            case "returned":
                                caption = "Возвращено на доработку";
                                break;
                            // Any event type not listed here, including a missing one, is shown as
                            // accepted.
                            default:
                                caption = "Задача принята";
                                break;
                        }

                        // An entry is unread only when is_read converts to 0; unread entries get a
                        // dot before their caption.
                        notice.unread = Convert.ToInt32(entry.item["is_read"]) == 0;
                        // Example: an unread "review" entry titled Report gives the caption "●
                        // Отправлено на проверку · Report".
                        var button = Planner.QuietButton(this.panel, (notice.unread ? "● " : "") + caption + " · " + Planner.TextOf(entry.item, "title"));
                        button.MaximumSize = new Size(510, 42);
                        // The accessible description holds only the title, without the unread dot
                        // or the caption.
                        button.AccessibleDescription = Planner.TextOf(entry.item, "title");
                        this.planner.BindAction(button, notice.Open);
                    }

                    // ShowDialog blocks until the dialog closes, either through an entry's Close
                    // call or by the user.
                    dialog.modal.ShowDialog(this.planner);
                }
                finally
                {
                    // No await happens inside this try, so disposeDialog is still true here and
                    // the dialog is disposed as soon as ShowDialog returns or throws.
                    if (disposeDialog && dialog.modal != null)
                    {
                        dialog.modal.Dispose();
                    }
                }
                
                // The task opens only after the inbox dialog has closed and been disposed, and
                // only if an entry set a selection.
                if (this.choice.selectedTask == null)
                {
                    goto L3;
                }
                
                // commentId stays null unless a mention entry parsed its event key.
                TaskAwaiter openAwaiter = this.planner.OpenTask(this.choice.selectedTask, this.choice.commentId).GetAwaiter();
                if (openAwaiter.IsCompleted)
                {
                    goto L2;
                }
                
                // Suspends with state 1; on resumption the code jumps to L1 and skips building the
                // dialog again.
                this.state = 1;
                this.awaiter = openAwaiter;
                this.builder.AwaitUnsafeOnCompleted(ref openAwaiter, ref this);
                disposeDialog = false;
                return;
                // Resume point for state 1, after OpenTask finished asynchronously.
                L1:
                openAwaiter = this.awaiter;
                this.awaiter = default(TaskAwaiter);
                this.state = -1;
                L2:
                openAwaiter.GetResult();
                openAwaiter = default(TaskAwaiter);
                // Reached when no task was selected or when OpenTask has finished.
                L3:
                ;
            }
            catch (Exception e)
            {
                this.state = -2;
                this.builder.SetException(e);
                return;
            }
            
            // Reached directly when the inbox read returned null, and otherwise by falling out of
            // the try.
            L4:
            this.state = -2;
            this.builder.SetResult();
        }
        
        [System.Diagnostics.DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
        {
            this.builder.SetStateMachine(param0);
        }
    }
    
    /// <summary>
    /// Shared by the dialog, the view and the editor of one checklist: the loaded response, the
    /// step list being edited, the planner used for API calls, the path, and whether edits are
    /// allowed.
    /// </summary>
    private sealed class ChecklistScope
    {
        /// <summary>
        /// The loaded response is kept so that Save can send back its revision.
        /// </summary>
        public Dictionary<string, Object> result;
        /// <summary>
        /// Each step is a dictionary with "title" and "done" entries; Render, the progress count,
        /// the editor and the check handler all read or write these keys.
        /// </summary>
        public List<Dictionary<string, Object>> steps;
        public Planner planner;
        /// <summary>
        /// "/checklist" is appended to this path for both the load call and the save call.
        /// </summary>
        public string path;
        public bool editable;
    }
    
    /// <summary>
    /// Pairs the shared scope with the modal form, so that Save can close the form once the save
    /// succeeds.
    /// </summary>
    private sealed class ChecklistDialog
    {
        public ChecklistScope checklist;
        public Form modal;
        
        [AsyncStateMachine(typeof(Planner.ChecklistDialog.SaveChecklistMachine))]
        [System.Diagnostics.DebuggerStepThrough]
        public Task Save()
        {
            // The machine starts in state -1 and runs synchronously until the save call first
            // suspends. The returned task completes after Close runs, or faults if the call
            // throws.
            Planner.ChecklistDialog.SaveChecklistMachine stateMachine = default(Planner.ChecklistDialog.SaveChecklistMachine);
            stateMachine.dialog = this;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Posts the revision and steps, then closes the dialog. State 0 resumes after the post.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct SaveChecklistMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public Planner.ChecklistDialog dialog;
            public Dictionary<string, Object> body;
            private TaskAwaiter<Dictionary<string, Object>> awaiter;
            private Object boxed;
            
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    int state = this.state;
                    TaskAwaiter<Dictionary<string, Object>> saveAwaiter;
                    // Any state other than 0 means a fresh start, so the body is built and the
                    // call is issued.
                    if (state != 0)
                    {
                        this.body = new Dictionary<string, Object>();
                        // Revision comes from the result loaded when the dialog opened, not from
                        // the latest save, so a second save in the same dialog sends the same
                        // revision again.
                        this.body.Add("revision", this.dialog.checklist.result["revision"]);
                        // ToArray sends the current step dictionaries in list order, including
                        // every add, rename, removal and check made since the dialog opened.
                        this.body.Add("steps", this.dialog.checklist.steps.ToArray());
                        saveAwaiter = this.dialog.checklist.planner.Api(this.dialog.checklist.path + "/checklist", this.body).GetAwaiter();
                        if (!saveAwaiter.IsCompleted)
                        {
                            this.state = 0;
                            this.awaiter = saveAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref saveAwaiter, ref this);
                            return;
                        }
                        
                    }
                    else
                    {
                        // Resumption path: the awaiter is restored from the field and the field is
                        // reset before GetResult.
                        saveAwaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                        this.state = -1;
                    }
                    
                    saveAwaiter.GetResult();
                    saveAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                    // The dialog closes only after the save call returns without throwing; a
                    // failed save faults the task and leaves the dialog open with the edits
                    // intact.
                    this.dialog.modal.Close();
                }
                catch (Exception e)
                {
                    this.state = -2;
                    this.builder.SetException(e);
                    return;
                }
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
    
    /// <summary>
    /// Holds the progress label and the list box for one checklist. The update and render delegates
    /// are set to ShowProgress and Render when the dialog is built, and the handlers call through
    /// them.
    /// </summary>
    private sealed class ChecklistView
    {
        public ChecklistDialog dialog;
        public ChecklistScope checklist;
        public Label progress;
        public CheckedListBox items;
        public Action update;
        public Action render;
        public void ShowProgress()
        {
            // Example: three steps with one done gives "1 из 3 выполнено"; an empty list gives "0
            // из 0 выполнено".
            progress.Text = checklist.steps.Count(step =>
            {
                // A step counts as done only when its "done" value converts to true.
                return Convert.ToBoolean(step["done"]);
            }) + " из " + checklist.steps.Count + " выполнено";
        }
        
        public void Render()
        {
            // Rebuilds every row from steps; adding a row with a checked state does not raise
            // ItemCheck, so the done flags are not rewritten during render.
            items.Items.Clear();
            foreach (var step in checklist.steps)
            {
                items.Items.Add(Planner.TextOf(step, "title"), Convert.ToBoolean(step["done"]));
            }
            
            // The progress line is refreshed after every rebuild, so adding and removing steps
            // update the counts.
            update();
        }
        
        /// <summary>
        /// Handles ItemCheck. args.Index points into steps because Render adds one row per step, in
        /// order.
        /// </summary>
        public void CheckStep(object sender, ItemCheckEventArgs args)
        {
            if (!checklist.editable)
            {
                // When the checklist is read-only, the requested check state is replaced by the
                // stored done flag, so clicks never change what is shown or saved.
                args.NewValue = Convert.ToBoolean(checklist.steps[args.Index]["done"]) ? CheckState.Checked : CheckState.Unchecked;
                // Resetting NewValue cancels the change before the control applies it.
                return;
            }
            
            // ItemCheck fires before the box updates its own state, so the step is written from
            // NewValue rather than from the control.
            checklist.steps[args.Index]["done"] = args.NewValue == CheckState.Checked;
            // The count comes from the steps list, which already holds the new value, so the label
            // matches the box after the check.
            update();
        }
        
        /// <summary>
        /// Removes the step of the selected row and rebuilds the list; nothing happens when no row
        /// is selected.
        /// </summary>
        public void RemoveStep(object sender, EventArgs args)
        {
            if (items.SelectedIndex < 0)
            {
                return;
            }
            
            // The selected index matches the step index because render rebuilds the list in the
            // same order as steps.
            checklist.steps.RemoveAt(items.SelectedIndex);
            render();
        }
    }
    
    /// <summary>
    /// Adds and renames steps from the shared input box, then rebuilds the view through its render
    /// delegate.
    /// </summary>
    private sealed class ChecklistEditor
    {
        public ChecklistView view;
        public ChecklistDialog dialog;
        public ChecklistScope checklist;
        public TextBox input;
        /// <summary>
        /// Appends a new step from the input text and clears the input.
        /// </summary>
        public void AddStep(object sender, EventArgs args)
        {
            // Blank or whitespace-only text is ignored, and adding stops at 30 steps; rename and
            // remove do not check this limit, so the count can only grow through this handler.
            if (input.Text.Trim().Length == 0 || checklist.steps.Count >= 30)
            {
                return;
            }
            
            // A new step always starts not done.
            checklist.steps.Add(new Dictionary<string, Object>
            {{ "title", input.Text.Trim() }, { "done", false }});
            input.Clear();
            view.render();
        }
        
        /// <summary>
        /// Replaces the title of the selected step with the trimmed input text.
        /// </summary>
        public void RenameStep(object sender, EventArgs args)
        {
            if (view.items.SelectedIndex < 0 || input.Text.Trim().Length == 0)
            {
                return;
            }
            
            // Rename needs both a selected row and non-blank text; the title is stored trimmed,
            // and the done flag of the step is kept.
            checklist.steps[view.items.SelectedIndex]["title"] = input.Text.Trim();
            input.Clear();
            view.render();
        }
    }
    
    /// <summary>
    /// Loads the checklist for a path, then shows an editable or read-only dialog over the owner
    /// form. State 0 resumes after the load.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ShowChecklistMachine : IAsyncStateMachine
    {
        public int state;
        public AsyncTaskMethodBuilder builder;
        public Planner planner;
        /// <summary>
        /// The owner must still be open after the load; it is also the parent of the dialog.
        /// </summary>
        public Form owner;
        public string path;
        /// <summary>
        /// Copied into the scope, where it controls CheckOnClick, the check handler and whether the
        /// editor controls appear.
        /// </summary>
        public bool editable;
        public FlowLayoutPanel panel;
        public Planner.ChecklistScope checklist;
        private TaskAwaiter<Dictionary<string, Object>> awaiter;
        private object boxed;
        
        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                // The flag is cleared before the only suspension, so it is true whenever the
                // finally block below runs.
                bool disposeDialog = true;
                int state = this.state;
                TaskAwaiter<Dictionary<string, Object>> loadAwaiter;
                Planner.ChecklistScope checklist;
                if (state != 0)
                {
                    this.checklist = new Planner.ChecklistScope();
                    this.checklist.path = this.path;
                    this.checklist.editable = this.editable;
                    this.checklist.planner = this.planner;
                    checklist = this.checklist;
                    // A null body is passed for this read, as in the other load calls in these
                    // files.
                    loadAwaiter = this.planner.Api(this.checklist.path + "/checklist", null).GetAwaiter();
                    if (!loadAwaiter.IsCompleted)
                    {
                        // The scope is parked in boxed across the suspension and read back into
                        // the local at resumption.
                        this.boxed = checklist;
                        this.state = 0;
                        this.awaiter = loadAwaiter;
                        this.builder.AwaitUnsafeOnCompleted(ref loadAwaiter, ref this);
                        disposeDialog = false;
                        return;
                    }
                    
                }
                else
                {
                    checklist = (Planner.ChecklistScope)this.boxed;
                    this.boxed = null;
                    loadAwaiter = this.awaiter;
                    this.awaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                    this.state = -1;
                }
                
                // The response is stored before the owner check, even when no dialog follows.
                checklist.result = loadAwaiter.GetResult();
                loadAwaiter = default(TaskAwaiter<Dictionary<string, Object>>);
                // If the owner form was closed while the checklist was loading, no dialog is shown
                // and the method completes normally.
                if (this.owner.IsDisposed)
                {
                    // Jumps to SetResult, so the caller sees a normal completion and no dialog.
                    goto L1;
                }
                
                // Steps are copied into a new list so edits change only this dialog's copy until
                // it is saved.
                this.checklist.steps = Planner.Items(this.checklist.result, "steps").ToList();
                
                var dialog = new Planner.ChecklistDialog();
                dialog.checklist = this.checklist;
                dialog.modal = this.planner.Dialog("Чек-лист", out this.panel, 535);
                try
                {
                    var view = new Planner.ChecklistView();
                    view.dialog = dialog;
                    view.checklist = this.checklist;
                    this.panel.Controls.Add(Planner.LabelFor("Чек-лист", true));
                    view.progress = Planner.LabelFor("", false);
                    this.panel.Controls.Add(view.progress);
                    // With CheckOnClick off, a single click only selects a row; other ways of
                    // toggling still raise ItemCheck, which CheckStep reverts when the list is
                    // read-only.
                    view.items = new CheckedListBox
                    {Width = 510, Height = 260, CheckOnClick = this.checklist.editable, IntegralHeight = false, BackColor = Palette.White, ForeColor = Palette.Ink, HorizontalScrollbar = true};
                    
                    this.panel.Controls.Add(view.items);
                    // Both delegates must be set before the first render, because Render calls
                    // update and would otherwise fail on a null delegate.
                    view.update = view.ShowProgress;
                    view.render = view.Render;
                    view.items.ItemCheck += view.CheckStep;
                    view.render();
                    // Editing controls and the save action exist only for an editable checklist;
                    // otherwise the dialog only displays steps.
                    if (this.checklist.editable)
                    {
                        var editor = new Planner.ChecklistEditor();
                        editor.view = view;
                        editor.dialog = dialog;
                        editor.checklist = this.checklist;
                        // This one input serves both Add and Rename: Add makes a new step from its
                        // text, and Rename applies its text to the selected row.
                        editor.input = Planner.Field(this.panel, "Новый пункт или новое название выбранного", 510, 140, false, false);
                        
                        FlowLayoutPanel buttons = Planner.Row(new Padding(0));
                        this.panel.Controls.Add(buttons);
                        var addButton = Planner.QuietButton(buttons, "Добавить");
                        var renameButton = Planner.QuietButton(buttons, "Переименовать");
                        var removeButton = Planner.QuietButton(buttons, "Удалить");
                        addButton.Click += editor.AddStep;
                        renameButton.Click += editor.RenameStep;
                        removeButton.Click += view.RemoveStep;
                        // Save reads the steps when it is clicked, so it sends every edit made
                        // before the click.
                        this.planner.Action(this.panel, "Сохранить чек-лист", dialog.Save);
                    }
                    
                    // Blocks until the dialog closes, either through a successful save or by the
                    // user.
                    dialog.modal.ShowDialog(this.owner);
                }
                finally
                {
                    // Disposes the dialog after it closes, whether or not a save happened.
                    if (disposeDialog && dialog.modal != null)
                    {
                        dialog.modal.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                this.state = -2;
                this.builder.SetException(e);
                return;
            }
            
            L1:
            this.state = -2;
            this.builder.SetResult();
        }
        
        [System.Diagnostics.DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
        {
            this.builder.SetStateMachine(param0);
        }
    }
    
    /// <summary>
    /// Calls EditTask with a null task and an empty id array and, only if that returns true, awaits
    /// RefreshBoard. State 0 resumes after the refresh.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct NewTaskMachine : IAsyncStateMachine
    {
        public int state;
        public AsyncTaskMethodBuilder builder;
        public Planner planner;
        private TaskAwaiter awaiter;
        private Object boxed;
        
        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                int state = this.state;
                TaskAwaiter refreshAwaiter;
                if (state != 0)
                {
                    // The board is refreshed only when EditTask returns true.
                    if (!this.planner.EditTask(null, new int[0]))
                    {
                        goto L1;
                    }
                    
                    refreshAwaiter = this.planner.RefreshBoard().GetAwaiter();
                    if (!refreshAwaiter.IsCompleted)
                    {
                        this.state = 0;
                        this.awaiter = refreshAwaiter;
                        this.builder.AwaitUnsafeOnCompleted(ref refreshAwaiter, ref this);
                        return;
                    }
                    
                }
                else
                {
                    refreshAwaiter = this.awaiter;
                    this.awaiter = default(TaskAwaiter);
                    this.state = -1;
                }
                
                // GetResult rethrows a refresh failure into the catch, which faults the returned
                // task.
                refreshAwaiter.GetResult();
                refreshAwaiter = default(TaskAwaiter);
                // Reached when EditTask returned false, or when the refresh finished.
                L1:
                ;
            }
            catch (Exception e)
            {
                this.state = -2;
                this.builder.SetException(e);
                return;
            }
            
            this.state = -2;
            this.builder.SetResult();
        }
        
        [System.Diagnostics.DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
        {
            this.builder.SetStateMachine(param0);
        }
    }
    
    /// <summary>
    /// Sizes the board table inside its scroll panel; ScrollResized calls through the sizeBoard
    /// delegate.
    /// </summary>
    private sealed class BoardSizer
    {
        public Panel scroll;
        public TableLayoutPanel board;
        public Action sizeBoard;
        public void SizeBoard()
        {
            // The board is at least 758 wide and fills the scroll panel when it is wider; when the
            // panel is narrower, a horizontal scrollbar will appear, so its height is taken from
            // the board height, which never goes below 90.
            int width = Math.Max(758, scroll.ClientSize.Width);
            // Example: a client area of 600 by 400 gives a width of 758, which is wider than 600,
            // so the bar height (for instance 17) is subtracted and the board becomes 758 by 383.
            // A client area of 900 by 400 gives a board of 900 by 400.
            int scrollBar = width > scroll.ClientSize.Width ? SystemInformation.HorizontalScrollBarHeight : 0;
            board.Size = new Size(width, Math.Max(90, scroll.ClientSize.Height - scrollBar));
        }
        
        public void ScrollResized(object sender, EventArgs args)
        {
            sizeBoard();
        }
    }
    
    /// <summary>
    /// Holds one column's status index for filtering tasks into that column.
    /// </summary>
    private sealed class LaneFilter
    {
        public BoardSizer sizer;
        
        public int status;
        
        /// <summary>
        /// Example: the column with status 2 accepts tasks whose StatusIndex is 2.
        /// </summary>
        public bool InLane(Dictionary<string, Object> task)
        {
            // Matches tasks whose status index equals this column's index.
            return Planner.StatusIndex(task) == status;
        }
    }
    
    /// <summary>
    /// Holds one column's card panel and its tiles; Fit sets every tile to the same width based on
    /// whether the column overflows.
    /// </summary>
    private sealed class LaneCards
    {
        public FlowLayoutPanel cards;
        public List<TaskTile> taskCards;
        public Action fit;
        public Planner planner;
        public void Fit()
        {
            // The total includes each card's top and bottom margins, so the overflow test matches
            // the stacked height.
            int total = taskCards.Sum(card =>
            {
                return card.Height + card.Margin.Vertical;
            });
            
            // Cards narrow by the scrollbar width plus 2 only when their total height, margins
            // included, exceeds the column's visible height. Example: column 300 wide with
            // overflow and a 17-pixel bar gives cards 281 wide.
            int scrollBar = total > cards.ClientSize.Height ? SystemInformation.VerticalScrollBarWidth + 2 : 0;
            // Width never goes below 1, even for a collapsed column.
            int width = Math.Max(1, cards.Width - scrollBar);
            foreach (var card in taskCards)
            {
                // Width is set only when it differs, to avoid extra layout passes on unchanged
                // cards.
                if (card.Width != width)
                {
                    card.Width = width;
                }
            }
        }
        
        /// <summary>
        /// Each resize runs through the fit delegate, so the tile widths follow the column.
        /// </summary>
        public void CardsResized(object sender, EventArgs args)
        {
            fit();
        }
    }

    /// <summary>
    /// Pairs one task with its lane, so a tile's click can open that task through the lane's
    /// planner.
    /// </summary>
    private sealed class LaneTask
    {
        public LaneCards lane;
        public Dictionary<string, Object> task;
        [AsyncStateMachine(typeof(Planner.LaneTask.OpenTaskMachine))]
        [System.Diagnostics.DebuggerStepThrough]
        public void Open(object sender, EventArgs args)
        {
            Planner.LaneTask.OpenTaskMachine stateMachine = default(Planner.LaneTask.OpenTaskMachine);
            stateMachine.laneTask = this;
            // As an async void method, Open returns to the event source once the machine first
            // suspends, and no task is returned to the caller.
            stateMachine.builder = AsyncVoidMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
        }

        [StructLayout(LayoutKind.Auto)]
        internal struct OpenTaskMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncVoidMethodBuilder builder;
            public LaneTask laneTask;
            private TaskAwaiter awaiter;
            private object boxed;
            
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    int state = this.state;
                    TaskAwaiter openAwaiter;
                    if (state != 0)
                    {
                        // A null comment id opens the task without jumping to a comment.
                        openAwaiter = this.laneTask.lane.planner.OpenTask(this.laneTask.task, null).GetAwaiter();
                        if (!openAwaiter.IsCompleted)
                        {
                            this.state = 0;
                            this.awaiter = openAwaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref openAwaiter, ref this);
                            return;
                        }
                        
                    }
                    else
                    {
                        openAwaiter = this.awaiter;
                        this.awaiter = default(TaskAwaiter);
                        this.state = -1;
                    }
                    
                    openAwaiter.GetResult();
                    openAwaiter = default(TaskAwaiter);
                }
                catch (Exception e)
                {
                    this.state = -2;
                    // Because the builder is async void, the exception is raised on the
                    // synchronization context captured at the start, instead of being stored in a
                    // task.
                    this.builder.SetException(e);
                    return;
                }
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
    
    /// <summary>
    /// Starts a tile drag for one task and keeps the planner's draggedTask set while the drag runs.
    /// </summary>
    private sealed class TileDrag
    {
        public LaneTask laneTask;
        public LaneCards lane;
        public TaskTile tile;
        
        public void Begin(object sender, EventArgs args)
        {
            // No drag starts while a move or an open is in progress, or when the task cannot be
            // updated.
            if (lane.planner.movingTask || lane.planner.openingTask || !lane.planner.CanUpdateTask(laneTask.task))
            {
                return;
            }
            
            // draggedTask is set for the duration of DoDragDrop, which blocks until the drop
            // finishes, and is cleared in finally even if the drop throws.
            lane.planner.draggedTask = laneTask.task;
            try
            {
                // The data object carries only a marker string; the drop side reads the task from
                // draggedTask.
                tile.DoDragDrop(new DataObject(Planner.TaskDragFormat, "task"), DragDropEffects.Move);
            }
            finally
            {
                // Clearing draggedTask here means that a later drop test without an active drag
                // has no task to read.
                lane.planner.draggedTask = null;
            }
        }
    }
    
    private sealed partial class LaneDrop
    {
        /// <summary>
        /// The planner checks the drop and performs the move, and status is the target column's
        /// index.
        /// </summary>
        public Planner planner;
        public int status;
        
        public void ShowDropEffect(object sender, DragEventArgs args)
        {
            // Move is allowed only where CanDropTask accepts this column's status; otherwise the
            // cursor shows no drop.
            args.Effect = planner.CanDropTask(args, status) ? DragDropEffects.Move : DragDropEffects.None;
        }

        /// <summary>
        /// Starts DropMachine with this column and the event args; as an async void handler, it
        /// returns once the machine first suspends.
        /// </summary>
        [AsyncStateMachine(typeof(Planner.LaneDrop.DropMachine))]
        [System.Diagnostics.DebuggerStepThrough]
        public void Drop(object sender, DragEventArgs args)
        {
            Planner.LaneDrop.DropMachine stateMachine = default(Planner.LaneDrop.DropMachine);
            stateMachine.drop = this;
            stateMachine.args = args;
            stateMachine.builder = AsyncVoidMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
        }
        
        [StructLayout(LayoutKind.Auto)]
        internal partial struct DropMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncVoidMethodBuilder builder;
            public LaneDrop drop;
            /// <summary>
            /// The event args are kept in a field so they stay available after the machine
            /// suspends.
            /// </summary>
            public DragEventArgs args;
            public Dictionary<string, Object> moved;
            public Dictionary<string, Object> body;
            private TaskAwaiter<Dictionary<string, Object>> resultAwaiter;
            private Object boxed;
            private TaskAwaiter awaiter;
        }
    }
}
