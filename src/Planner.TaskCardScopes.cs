/*
 * Gathers the task editor's save logic and the small closure classes behind the task dialogs.
 * SaveTaskMachine validates the editor's repeat, due date and assignees, builds a request
 * dictionary and posts it through Planner.Api, then marks the editor dialog OK. TaskScope carries
 * the state one open task shares: its endpoint path, the loaded response, the task record and the
 * owning Planner. TaskDialogScope, CommentsScope and ReviewScope hold that TaskScope and the modal
 * form, and their handlers call the API and then close the modal or refresh it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form {
  private sealed partial class TaskEditorForm {
  internal partial struct SaveTaskMachine : IAsyncStateMachine {
    /// <summary>
    /// Resumes the task-save state machine: state 0 means the API call was pending and its awaiter
    /// is parked in savedAwaiter; any other state runs the validation and builds the request.
    /// </summary>
    void IAsyncStateMachine.MoveNext()
    {
      try
      {
        TaskAwaiter<Dictionary<string, object>> awaiter;
        if (state != 0)
        {
          // When the editor has no repeat control, repeat is empty and no repeat validation or
          // "repeat" field applies; otherwise the selected position indexes RepeatIds.
          repeat = form.repeat == null ? "" : Planner.RepeatIds[form.repeat.SelectedIndex];
          // Today here is the UTC date shifted by five hours: at 20:00 UTC on day X the shifted
          // time is 01:00 on day X+1, so a due date of X is rejected for a repeating task.
          if (repeat.Length != 0 && (!form.due.Checked || form.due.Value.Date < DateTime.UtcNow.AddHours(5.0).Date))
          {
            throw new InvalidOperationException("Для повтора выберите сегодняшний или будущий срок.");
          }
          // Reading due.Value is meaningful here because the check above already requires due to
          // be checked when repeat is set.
          if (repeat == "weekdays" && (form.due.Value.DayOfWeek == DayOfWeek.Saturday || form.due.Value.DayOfWeek == DayOfWeek.Sunday))
          {
            throw new InvalidOperationException("Для повтора по будням выберите срок с понедельника по пятницу.");
          }
          body = new Dictionary<string, object>();
          body.Add("title", form.title.Text);
          body.Add("description", form.description.Text);
          body.Add("priority", Planner.PriorityIds[form.priority.SelectedIndex]);
          // An unchecked due date is sent as an empty string rather than left out of the request.
          body.Add("due", form.due.Checked ? form.due.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
          // This check runs after body is filled but before the request is sent, so an empty
          // assignee list still throws before any API call.
          if (form.people.CheckedIndices.Count == 0)
          {
            throw new InvalidOperationException("Выберите хотя бы одного исполнителя.");
          }
          // Checked list positions are mapped through PersonId into the ids sent as "people".
          body["people"] = form.people.CheckedIndices.Cast<int>().Select(form.PersonId).ToArray();
          if (repeat.Length != 0)
          {
            body["repeat"] = repeat;
          }
          if (form.scope.task != null)
          {
            // Only an existing task has a record in scope.task, so only edits send its current
            // version value back.
            body["version"] = form.scope.task["version"];
          }
          if (form.chosenTemplate != null)
          {
            body["template_id"] = Planner.Id(form.chosenTemplate);
          }
          // A new task posts to "tasks"; an existing one posts to "tasks/<id>/edit".
          awaiter = form.scope.planner.Api(form.scope.task == null ? "tasks" : "tasks/" + Planner.Id(form.scope.task) + "/edit", body).GetAwaiter();
          if (!awaiter.IsCompleted)
          {
            // State 0 with the awaiter saved in savedAwaiter tells the next MoveNext call to resume at
            // GetResult.
            state = 0;
            savedAwaiter = awaiter;
            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
            return;
          }
        }
        else
        {
          // The parked awaiter is cleared and state set to -1 before GetResult, so a failure from
          // the API lands in the catch below.
          awaiter = savedAwaiter;
          savedAwaiter = default(TaskAwaiter<Dictionary<string, object>>);
          state = -1;
        }
        awaiter.GetResult();
        // DialogResult is set only after the API call returns without throwing, so a validation or
        // request failure leaves the editor open.
        form.dialog.modal.DialogResult = DialogResult.OK;
      }
      catch (Exception e)
      {
        // State -2 marks the machine finished whether it ends by exception or by result.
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

  private sealed class DueShortcutScope {
    public Planner.TaskEditorForm form;

    public Planner.TaskEditorDialog outerScope;

    public Planner.TaskEditorScope rootScope;

    public int days;

    /// <summary>
    /// Sets the due picker to today (same five-hour shift) plus days and checks it; days 0 gives
    /// today, 1 gives tomorrow.
    /// </summary>
    public void SetDue(object sender, EventArgs args)
    {
      this.form.due.Value = DateTime.UtcNow.AddHours(5.0).Date.AddDays(this.days);
      this.form.due.Checked = true;
    }
  }

  private sealed class TaskScope {
    /// <summary>
    /// Endpoint prefix for this task; actions append suffixes such as "/delete", "/comments" or
    /// "/attachment" to it.
    /// </summary>
    public string path;

    /// <summary>
    /// Loaded task response; RenderComments reads its "comments" list and PostComment replaces it
    /// with a fresh fetch.
    /// </summary>
    public Dictionary<string, object> result;

    public Dictionary<string, object> task;

    public int[] assigned;

    public bool canUpdate;

    public FlowLayoutPanel panel;

    public Planner planner;
  }

  private sealed class TaskDialogScope {
  public Planner.TaskScope taskScope;

  public Form modal;

  public async Task StopRepeat()
  {
    // The default button is the second one, so pressing Enter answers No; the modal closes only
    // after the API call completes.
    if (MessageBox.Show(this.modal, "Остановить будущие повторы этой серии?", "Повторение задачи", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
    {
      await this.taskScope.planner.Api(this.taskScope.path + "/stop-repeat", new Dictionary<string, object>());
      this.modal.Close();
    }
  }

  public async Task Delete()
  {
    // A repeating task gets a question saying later tasks of the series still appear on schedule;
    // any other task is asked about by its title.
    string question = Planner.IsRepeating(this.taskScope.task) ? "Удалить эту задачу? Следующие задачи серии появятся по расписанию." : "Удалить задачу «" + Planner.TextOf(this.taskScope.task, "title") + "»?";
    if (MessageBox.Show(this.modal, question, "Удаление задачи", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
    {
      await this.taskScope.planner.Api(this.taskScope.path + "/delete", new Dictionary<string, object>
      {
        { "version", this.taskScope.task["version"] }
      });
      this.modal.Close();
    }
  }

  public void OpenChats(object sender, EventArgs args)
  {
    // The modal is closed before the planner switches to the chats view for this task's id.
    this.modal.Close();
    this.taskScope.planner.EnterChats(Planner.Id(this.taskScope.task));
  }

  public Task ShowChecklist()
  {
    return this.taskScope.planner.ShowChecklist(this.modal, this.taskScope.path, this.taskScope.canUpdate);
  }

  public Task ShowHistory()
  {
    return this.taskScope.planner.History(this.modal, this.taskScope.path);
  }

  public async Task SaveTemplate()
  {
    await this.taskScope.planner.Api("templates", new Dictionary<string, object>
    {
      { "task_id", Planner.Id(this.taskScope.task) },
      { "title", Planner.TextOf(this.taskScope.task, "title") },
      { "description", Planner.TextOf(this.taskScope.task, "description") }
    });
    MessageBox.Show(this.modal, "Шаблон сохранён. Его можно выбрать при создании задачи.", "Шаблоны задач");
  }

  public Task Edit()
  {
    // The modal closes only when EditTask returns true; either way a completed task is returned.
    if (this.taskScope.planner.EditTask(this.taskScope.task, this.taskScope.assigned))
    {
      this.modal.Close();
    }
    return Task.FromResult<int>(0);
  }

  public async Task DownloadAttachment()
  {
    // A null body is passed for this read of the attachment's metadata, whose "name" becomes the
    // suggested file name.
    Dictionary<string, object> attachment = await this.taskScope.planner.Api(this.taskScope.path + "/attachment", null);
    using (SaveFileDialog dialog = new SaveFileDialog
    {
      FileName = Path.GetFileName(Planner.TextOf(attachment, "name")),
      Title = "Сохранить вложение"
    })
    {
      if (dialog.ShowDialog(this.modal) == DialogResult.OK)
      {
        await this.taskScope.planner.DownloadAttachment(this.taskScope.path, attachment, dialog.FileName);
      }
    }
  }
  }

  private sealed class CommentsScope {
  public Planner.TaskDialogScope dialogScope;

  public Planner.TaskScope taskScope;

  public TextBox comments;

  public Action update;

  public TextBox comment;

  public void RenderComments()
  {
    Dictionary<string, object>[] entries = Planner.Items(this.taskScope.result, "comments");
    // Each paragraph is "name · dd.MM.yyyy HH:mm" over the body, with times shifted to UTC+5 and
    // body newlines turned into CRLF so the TextBox shows line breaks.
    string[] paragraphs = entries.Select((Dictionary<string, object> c) => Planner.TextOf(c, "name") + " · " + DateTimeOffset.Parse(Planner.TextOf(c, "created"), CultureInfo.InvariantCulture).ToOffset(TimeSpan.FromHours(5.0)).ToString("dd.MM.yyyy HH:mm") + "\r\n" + Planner.TextOf(c, "body").Replace("\n", "\r\n")).ToArray();
    this.comments.Text = ((paragraphs.Length == 0) ? "Комментариев пока нет." : string.Join("\r\n\r\n", paragraphs));
    if (this.taskScope.planner.focusedComment.HasValue)
    {
      // Entries without an "id" key are skipped before their id is compared with the planner's
      // focused comment.
      int index = Array.FindIndex(entries, (Dictionary<string, object> entry) => entry.ContainsKey("id") && Planner.Id(entry) == this.taskScope.planner.focusedComment.Value);
      if (index >= 0)
      {
        Planner.TaskScope scope = this.taskScope;
        // Each earlier paragraph plus its four-character CRLF CRLF separator is summed: lengths 10
        // and 20 before index 2 give 10+4+20+4 = 38.
        int offset = paragraphs.Take(index).Sum((string paragraph) => paragraph.Length + 4);
        // Selection and scrolling wait for the Shown event, when the modal is on screen and its
        // controls can take focus.
        this.dialogScope.modal.Shown += (object sender, EventArgs args) =>
        {
          scope.panel.ScrollControlIntoView(this.comments.Parent);
          this.comments.Focus();
          this.comments.Select(offset, paragraphs[index].Length);
          this.comments.ScrollToCaret();
        };
      }
    }
  }

  public Task Mention()
  {
    return this.taskScope.planner.InsertMention(this.dialogScope.modal, this.taskScope.path, this.comment);
  }

  public async Task PostComment()
  {
    await this.taskScope.planner.Api(this.taskScope.path + "/comments", new Dictionary<string, object>
    {
      { "body", this.comment.Text }
    });
    // After posting, the whole task is fetched again so the comment list comes from the server
    // before update redraws it.
    this.taskScope.result = await this.taskScope.planner.Api(this.taskScope.path, null);
    this.update();
    // The input box is cleared only after both calls succeed, so a failed post keeps the typed
    // text.
    this.comment.Clear();
  }
  }

  private sealed partial class ReviewScope {
    public Planner.CommentsScope commentsScope;
    public Planner.TaskDialogScope dialogScope;
    public Planner.TaskScope taskScope;
    public TextBox note;
    /// <summary>
    /// Accept and Return go through this delegate with "accept" or "return", not through Decide
    /// directly.
    /// </summary>
    public Func<string, Task> decide;

  [System.Diagnostics.DebuggerStepThrough]
  public Task Decide(string decision)
  {
    // The state machine starts at state -1 and runs synchronously until its first await that is
    // not yet complete; the returned task tracks it.
    Planner.ReviewScope.ReviewMachine machine = default(Planner.ReviewScope.ReviewMachine);
    machine.review = this;
    machine.decision = decision;
    machine.builder = AsyncTaskMethodBuilder.Create();
    machine.state = -1;
    machine.builder.Start(ref machine);
    return machine.builder.Task;
  }

  public Task Accept()
  {
    return this.decide("accept");
  }

  public Task Return()
  {
    return this.decide("return");
  }

  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
  internal partial struct ReviewMachine : IAsyncStateMachine {
  /// <summary>
  /// Starts at -1 from Decide.
  /// </summary>
  public int state;
  public AsyncTaskMethodBuilder builder;
  public Planner.ReviewScope review;
  public string decision;
  public Dictionary<string, object> body;
  private TaskAwaiter<Dictionary<string, object>> awaiter;
  private object boxed;
  }
  }
}
