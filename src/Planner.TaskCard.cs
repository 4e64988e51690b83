/*
 * Builds and shows a modal task card, and refreshes the colleague presence list. ShowTask loads
 * one task, shows its details, and adds buttons according to the user's role: Manager, Admin,
 * creator, assignee or repeat owner. After that it shows either a read-only status, a review
 * block, or a status editor with an optional file upload, followed by comments. The handlers get
 * their shared state through TaskScope and TaskDialogScope. Presence refreshes are kept to one at
 * a time by a flag, and results are dropped if the cookie session changed during the request.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    /// <summary>
    /// Fetches the task from the id in the row and disposes the dialog in the finally block, even
    /// on the early return for users who cannot edit.
    /// </summary>
    private async Task ShowTask(Dictionary<string, object> row)
    {
        var path = "tasks/" + Id(row);
        var result = await Api(path, null);
        var task = (Dictionary<string, object>)result["task"];
        // The "people" entries become int ids, so an assignee is found by comparing them with the
        // profile id.
        var assigned = ((IEnumerable)result["people"]).Cast<object>().Select(item => Convert.ToInt32(item)).ToArray();
        // The user can edit when they are a manager or are one of the task's assignees; this
        // controls template saving, status changes and the comments section.
        var canEdit = Manager || assigned.Contains(Id(profile));
        var dialog = Dialog(TextOf(task, "title"), out var panel, 650);
        // The handlers bound below read the path, the loaded task and the permissions through this
        // scope object, not through local variables.
        var taskScope = new TaskScope { planner = this, path = path, result = result, task = task, assigned = assigned, canUpdate = canEdit, panel = panel };
        var dialogScope = new TaskDialogScope { taskScope = taskScope, modal = dialog };
        try
        {
            var header = LabelFor(TextOf(task, "title"), true);
            header.MaximumSize = new Size(510, 0);
            panel.Controls.Add(header);
            // "Today" is the UTC date shifted by five hours, and it is used for both the deadline
            // label and the red overdue colour.
            var today = DateTime.UtcNow.AddHours(5).Date;
            panel.Controls.Add(StyledLabel("Дедлайн · " + DueLabel(task, today) + "  ·  " + PriorityLabels[PriorityIndex(task)], Palette.SmallStrong, Overdue(task, today) ? Palette.Red : Palette.Accent, new Padding(0, 0, 0, 4)));
            panel.Controls.Add(StyledLabel("Автор · " + CreatorLabel(row), Palette.Small, Palette.Muted, new Padding(0, 0, 0, 4)));
            var repeat = RepeatIndex(task);
            if (repeat > 0)
            {
                var active = IsRepeating(task);
                var text = "Повтор · " + RepeatLabels[repeat];
                // A stopped repeat is marked as stopped; for an active repeat, the next date is
                // added only when repeat_next_due parses exactly as yyyy-MM-dd, so a missing or
                // malformed value just leaves it out.
                if (!active) text += " · Остановлен";
                else if (DateTime.TryParseExact(OptionalText(task, "repeat_next_due"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var next)) text += " · Следующий " + next.ToString("dd.MM.yyyy", Russian);
                panel.Controls.Add(StyledLabel(text, Palette.SmallStrong, active ? Palette.Accent : Palette.Muted, new Padding(0, 0, 0, 5)));
                // Only a manager, or the user whose id matches repeat_owner, can stop an active
                // repeat.
                if (active && (Manager || (task.TryGetValue("repeat_owner", out var owner) && owner != null && Convert.ToInt32(owner) == Id(profile))))
                {
                    var stop = QuietButton(panel, "Остановить повторы");
                    BindAction(stop, dialogScope.StopRepeat);
                }
            }
            var overview = Field(panel, "Описание и исполнители", 510, 5500, false, true);
            overview.ReadOnly = true;
            overview.Text = Assignees(row) + "\r\n\r\n" + TextOf(task, "description");
            if (Admin || CreatedByMe(task))
            {
                var remove = QuietButton(panel, "Удалить задачу");
                remove.SetColors(Palette.White, Palette.RedWash, Palette.Red, Palette.Border);
                BindAction(remove, dialogScope.Delete);
            }
            // The creator is added to the assignees, and the set removes duplicates; for example,
            // a creator who is also the only assignee gives a count of 1, so no chat button
            // appears.
            var participants = new HashSet<int>(assigned);
            if (task.TryGetValue("created_by", out var creator) && creator != null) participants.Add(Convert.ToInt32(creator));
            if (participants.Count >= 2 && participants.Contains(Id(profile))) QuietButton(panel, "Чат задачи").Click += dialogScope.OpenChats;
            BindAction(QuietButton(panel, "Чек-лист"), dialogScope.ShowChecklist);
            BindAction(QuietButton(panel, "История изменений"), dialogScope.ShowHistory);
            if (canEdit)
            {
                BindAction(QuietButton(panel, "Сохранить как шаблон"), dialogScope.SaveTemplate);
            }
            if (Manager || CreatedByMe(task)) Action(panel, "Редактировать задачу", dialogScope.Edit);
            // Users who cannot edit get a plain status label, and the dialog opens at this point,
            // so they never see the attachment, review, status or comment controls.
            if (!canEdit)
            {
                panel.Controls.Add(LabelFor("Статус · " + StatusLabels[StatusIndex(task)], false));
                dialog.ShowDialog(this);
                return;
            }
            var existingAttachment = result.ContainsKey("attachment") ? result["attachment"] as Dictionary<string, object> : null;
            if (existingAttachment != null) Action(panel, "Скачать вложение · " + Path.GetFileName(TextOf(existingAttachment, "name")), dialogScope.DownloadAttachment).MaximumSize = new Size(510, 42);
            // Status index 2 means the task is under review, and in that state the status editor
            // is replaced by the review block.
            var awaitingReview = StatusIndex(task) == 2;
            if (awaitingReview)
            {
                panel.Controls.Add(LabelFor("На проверке", false));
                if (Manager)
                {
                    var review = new ReviewScope { dialogScope = dialogScope, taskScope = taskScope };
                    review.note = Field(panel, "Комментарий к решению", 510, 3000, false, true);
                    // The review's decide delegate points to its own Decide method before the
                    // Accept and Return handlers are bound.
                    review.decide = review.Decide;
                    var buttons = Row(new Padding(0, 4, 0, 8));
                    panel.Controls.Add(buttons);
                    Action(buttons, "Принять", review.Accept).Margin = new Padding(0, 0, 8, 0);
                    BindAction(QuietButton(buttons, "Вернуть на доработку"), review.Return);
                }
            }
            if (!awaitingReview)
            {
                panel.Controls.Add(LabelFor("Статус", false));
                var status = new FilterSelector("Статус задачи", StatusLabels, StatusIndex(task), 250);
                panel.Controls.Add(status);
                // These locals are captured by the closures below, which share the selected file
                // path and its display name.
                string attachment = null;
                string attachmentName = null;
                var fileButtonText = StyledLabel("", Palette.Small, Palette.Muted, new Padding(0, 0, 0, 5));
                fileButtonText.MaximumSize = new Size(510, 0);
                var fileButton = Action(panel, "Прикрепить файл до 50 МБ", () =>
                {
                    using (var selector = new OpenFileDialog { Title = "Выбрать файл к выполненной задаче", CheckFileExists = true })
                    {
                        if (selector.ShowDialog(dialog) != DialogResult.OK) return Task.FromResult(0);
                        // The file's byte length goes to FileAttachmentSize before the path is
                        // stored, so the selection is recorded only if that call returns.
                        FileAttachmentSize(new FileInfo(selector.FileName).Length);
                        attachment = selector.FileName;
                        attachmentName = Path.GetFileName(selector.FileName);
                        fileButtonText.Text = attachmentName;
                        fileButtonText.Visible = true;
                    }
                    return Task.FromResult(0);
                });
                panel.Controls.Add(fileButtonText);
                var clearFile = QuietButton(panel, "Убрать выбранный файл");
                clearFile.Click += (sender, args) => { attachment = null; fileButtonText.Text = ""; clearFile.Visible = false; };
                status.SelectedIndexChanged += (sender, args) =>
                {
                    // File controls only apply to status indices 2 and above; the file name and
                    // the clear button also need a selected file.
                    fileButton.Visible = status.SelectedIndex >= 2;
                    fileButtonText.Visible = clearFile.Visible = status.SelectedIndex >= 2 && attachment != null;
                };
                // Once a file is picked, the clear button appears; if the dialog is cancelled and
                // no file is set, it stays hidden.
                fileButton.Click += (sender, args) => clearFile.Visible = attachment != null;
                fileButton.Visible = status.SelectedIndex >= 2;
                fileButtonText.Visible = clearFile.Visible = false;
                Action(panel, "Сохранить статус", async () =>
                {
                    // The body sends the status id along with the version the task had when it was
                    // loaded.
                    var body = new Dictionary<string, object> { { "status", StatusIds[status.SelectedIndex] }, { "version", task["version"] } };
                    // A status below index 2, or no selected file, sends a plain status update
                    // without any upload.
                    if (status.SelectedIndex < 2 || attachment == null)
                    {
                        await Api(path + "/status", body);
                    }
                    else
                    {
                        // The status, file and clear controls are disabled for the whole upload,
                        // so the selection cannot change while it is in progress.
                        status.Enabled = fileButton.Enabled = clearFile.Enabled = false;
                        try
                        {
                            body["attachmentUpload"] = await UploadAttachment(path, attachment, task["version"], (sent, total) =>
                            {
                                // The progress callback can run after the dialog has closed, so it
                                // checks for disposal before updating the label.
                                if (!dialog.IsDisposed) fileButtonText.Text = "Загрузка · " + sent + " из " + total;
                            });
                            // If the dialog was closed during the upload, the status request is
                            // not sent.
                            if (dialog.IsDisposed) return;
                            await Api(path + "/status", body);
                        }
                        finally
                        {
                            // The controls are re-enabled and the file name restored only while
                            // the dialog still exists, whether the upload worked or threw.
                            if (!dialog.IsDisposed)
                            {
                                status.Enabled = fileButton.Enabled = clearFile.Enabled = true;
                                fileButtonText.Text = attachmentName;
                            }
                        }
                    }
                    // The dialog closes only after the status request succeeds; an exception skips
                    // this line.
                    dialog.Close();
                });
            }
            var commentsScope = new CommentsScope { dialogScope = dialogScope, taskScope = taskScope };
            var comments = Field(panel, "Комментарии", 510, 0, false, true);
            comments.ReadOnly = true;
            // The parent of the read-only comments field is fixed at 113 pixels high.
            comments.Parent.Height = 113;
            commentsScope.comments = comments;
            // The scope keeps update as its re-render delegate, and it is called once straight
            // away to fill the comments.
            commentsScope.update = commentsScope.RenderComments;
            commentsScope.update();
            var comment = Field(panel, "Новый комментарий", 510, 3000, false, true);
            commentsScope.comment = comment;
            BindAction(QuietButton(panel, "Упомянуть коллегу"), commentsScope.Mention);
            Action(panel, "Отправить комментарий", commentsScope.PostComment);
            dialog.ShowDialog(this);
        }
        finally { if (dialog != null) dialog.Dispose(); }
    }

    /// <summary>
    /// Starts the presence timer only when a server is set and the timer is stopped, then fetches
    /// presence once without waiting for the first tick.
    /// </summary>
    private async void RefreshPresenceAction()
    {
        if (server == null || presenceTimer.Enabled) return;
        presenceTimer.Start();
        await RefreshPresence();
    }

    private async Task RefreshPresence()
    {
        // Skips the request with no profile, while another fetch is running, or after the form is
        // disposed.
        if (profile == null || presenceFetching || IsDisposed) return;
        // Keeps a reference to the current cookies; if they are replaced during the await, the
        // response is from an old session and is ignored.
        var session = cookies;
        presenceFetching = true;
        try
        {
            var result = await Api("presence", new Dictionary<string, object>());
            if (IsDisposed || !ReferenceEquals(session, cookies)) return;
            colleagues = Items(result, "colleagues");
            presenceAvailable = true;
            DrawPresence();
        }
        catch (Exception)
        {
            // A failure marks presence as unavailable and redraws, but only for the same session
            // on a form that still exists.
            if (!IsDisposed && ReferenceEquals(session, cookies))
            {
                presenceAvailable = false;
                DrawPresence();
            }
        }
        finally { presenceFetching = false; }
    }
}
