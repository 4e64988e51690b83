/*
 * Opens task cards in a signed-in planner and checks what each account may do with them: comments
 * with mentions, status changes with attachments, downloads, checklists, repeating-task actions,
 * deletion, and refusals for bad files or stale versions. The Card and Modal helpers return the
 * dialog an action opens. PickFile answers the file dialog by typing a path and pressing Open or
 * Save. NewFile writes random bytes of a chosen size, so the attachment tests can cross size
 * boundaries. Results are checked against the server through Session.Api after the card closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class TaskCardTests
{
    static Task<Form> Card(Planner planner, Dictionary<string, object> task, int? comment = null)
    {
        // The optional comment id opens the card at that comment. Modal.Open returns the card form
        // the call shows.
        return Modal.Open(() => Ui.Call(planner, "OpenTask", task, comment));
    }

    /// <summary>Answers Mono's file dialog with a path.</summary>
    static async Task PickFile(Action open, string path)
    {
        var picker = await Modal.Open(open);
        // The editable drop-down combo box serves as the file name field. The Open or Save button
        // is then pressed by its caption.
        Ui.All(picker).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Ui.All(picker).OfType<Button>().First(button => button.Text.Contains("Open") || button.Text.Contains("Save")).PerformClick();
    }

    static string NewFile(int size)
    {
        var path = Path.Combine(Path.GetTempPath(), "card-" + Guid.NewGuid().ToString("N") + ".bin");
        var bytes = new byte[size];
        // Seeding Random with the size makes the contents the same for a given size on every run.
        new Random(size).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void MemberCommentsWithAMentionAndSendsToReviewWithAFile()
    {
        // The file is 1000 bytes over 524288.
        string file = NewFile(524288 + 1000);
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("anna", "member-pass-2026"))
            {
                string title = "Карточка " + Modal.Id();
                var task = await Modal.NewTask(planner, title, 3);
                var card = await Card(planner, task);
                Assert.Contains(title, Ui.Texts(card));
                Assert.Contains("Автор · Анна Смирнова", Ui.Texts(card));
                var mention = await Modal.Open(() => Modal.Click(card, "Упомянуть коллегу"));
                var people = Ui.All(mention).OfType<ListBox>().Single();
                people.SelectedIndex = people.Items.IndexOf("Игорь Петров · @igor");
                Modal.Click(mention, "Вставить упоминание");
                var boxes = Ui.All(card).OfType<TextBox>().ToArray();
                // The card's last two text boxes are taken as the comment history and, last of
                // all, the new-comment input.
                TextBox comments = boxes[boxes.Length - 2], comment = boxes[boxes.Length - 1];
                // The inserted mention is padded with one space on each side.
                Assert.Equal(" @igor ", comment.Text);
                comment.AppendText("посмотри");
                Modal.Click(card, "Отправить комментарий");
                await Ui.Until(() => comment.Text == "");
                Assert.StartsWith("Анна Смирнова · ", comments.Text);
                // The history entry starts with the author and ends with the sent text.
                Assert.EndsWith("@igor посмотри", comments.Text);

                // The test expects selector index 2 to save the task as "review", as the server
                // check below confirms.
                Ui.All(card).OfType<FilterSelector>().Single().SelectedIndex = 2;
                await PickFile(() => Modal.Click(card, "Прикрепить файл до 50 МБ"), file);
                await Ui.Until(() => Ui.Texts(card).Contains(Path.GetFileName(file)));

                Modal.Click(card, "Сохранить статус");
                // Saving closes or hides the card once the upload and status change succeed.
                await Ui.Until(() => card.IsDisposed || !card.Visible, 40);
                var saved = await Session.Api(planner, "tasks/" + task["id"]);
                Assert.Equal("review", ((Dictionary<string, object>)saved["task"])["status"]);
                // The server stores the attachment under the picked file's name.
                Assert.Equal(Path.GetFileName(file), ((Dictionary<string, object>)saved["attachment"])["name"]);
            }
        }, 90);
    }

    [Fact]
    public void ManagerDownloadsTheAttachmentAndAcceptsWithANote()
    {
        // The file is twice 524288 bytes plus 5; the copy goes next to it.
        string file = NewFile(2 * 524288 + 5), copy = file + ".copy";
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                var task = await Modal.NewTask(planner, "Приёмка " + Modal.Id(), 2);
                string path = "tasks/" + task["id"];
                // The attachment is uploaded without the card. The returned ticket then joins the
                // status change to review.
                var ticket = await (Task<string>)Ui.Call(planner, "UploadAttachment", path, file, task["version"], (Action<int, int>)delegate { });
                await Session.Api(planner, path + "/status", Modal.D("status", "review", "version", task["version"], "attachmentUpload", ticket));
                var card = await Card(planner, task);
                await PickFile(() => Modal.Click(card, "Скачать вложение · " + Path.GetFileName(file)), copy);
                await Ui.Until(() => File.Exists(copy));
                // The downloaded copy must match the original byte for byte.
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
                // The first editable text box on the card takes the acceptance note, which is
                // saved as a comment.
                Ui.All(card).OfType<TextBox>().First(box => !box.ReadOnly).Text = "Принято без замечаний";
                Modal.Click(card, "Принять");
                await Ui.Until(() => !card.Visible);
                var saved = await Session.Api(planner, path);
                Assert.Equal("done", ((Dictionary<string, object>)saved["task"])["status"]);
                Assert.Contains("Принято без замечаний", string.Join(" ", ((System.Collections.ArrayList)saved["comments"]).Cast<Dictionary<string, object>>().Select(c => c["body"])));
            }
        }, 90);
    }

    [Fact]
    public void ChecklistIsEditedBySomeoneWhoMayEditAndOnlyReadByOthers()
    {
        string title = "Чек-лист " + Modal.Id();
        Dictionary<string, object> task = null;
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("anna", "member-pass-2026"))
            {
                task = await Modal.NewTask(planner, title, 3);
                var card = await Card(planner, task);
                var list = await Modal.Open(() => Modal.Click(card, "Чек-лист"));
                var input = Ui.All(list).OfType<TextBox>().Single();
                var items = Ui.All(list).OfType<CheckedListBox>().Single();
                // Three steps are added, the third is removed, the second is renamed and the first
                // is ticked. That leaves two steps, one of them done.
                foreach (var step in new[] { "Собрать", "Проверить", "Лишнее" }) { input.Text = step; Modal.Click(list, "Добавить"); }
                items.SelectedIndex = 2; Modal.Click(list, "Удалить");
                items.SelectedIndex = 1; input.Text = "Сверить"; Modal.Click(list, "Переименовать");
                items.SetItemChecked(0, true);
                // One of two steps is done.
                Assert.Contains("1 из 2 выполнено", Ui.Texts(list));
                Modal.Click(list, "Сохранить чек-лист");
                await Ui.Until(() => !list.Visible);
                card.Close();
                var saved = await Session.Api(planner, "tasks/" + task["id"] + "/checklist");
                // The saved steps keep their order, titles and done flags.
                Assert.Equal(new object[] { "Собрать", true, "Сверить", false }, ((System.Collections.ArrayList)saved["steps"]).Cast<Dictionary<string, object>>().SelectMany(step => new[] { step["title"], step["done"] }));
            }
            // The admin account may only read this checklist: the status is plain text and the
            // save buttons are missing.
            using (var planner = await Session.SignIn("vera", "admin-pass-2026"))
            {
                var card = await Card(planner, task);
                Assert.Contains("Статус · К выполнению", Ui.Texts(card));
                Assert.DoesNotContain("Сохранить статус", Ui.Texts(card));
                var list = await Modal.Open(() => Modal.Click(card, "Чек-лист"));
                var items = Ui.All(list).OfType<CheckedListBox>().Single();
                items.SetItemChecked(1, true);
                // Ticking a step in the read-only list is undone at once.
                Assert.False(items.GetItemChecked(1));
                Assert.DoesNotContain("Сохранить чек-лист", Ui.Texts(list));
                list.Close();
                card.Close();
            }
        }, 90);
    }

    [Fact]
    public void CardActionsForARepeatingTask()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                // The day is computed at UTC plus five hours. The next repetition asserted below
                // uses the same offset plus one day.
                string title = "Серия " + Modal.Id(), today = DateTime.UtcNow.AddHours(5).ToString("yyyy-MM-dd");
                var task = Modal.Part(await Session.Api(planner, "tasks", Modal.D("title", title, "description", "", "priority", "high", "due", today, "people", new[] { 3 }, "repeat", "daily")));
                // The edit adds person 2, so the history shows a change of assignees.
                await Session.Api(planner, "tasks/" + task["id"] + "/edit", Modal.D("title", title, "due", today, "people", new[] { 2, 3 }, "repeat", "daily", "version", task["version"]));
                task = Modal.Part(await Session.Api(planner, "tasks/" + task["id"]));
                var card = await Card(planner, task);
                Assert.Contains("Повтор · Каждый день · Следующий " + DateTime.UtcNow.AddHours(5).AddDays(1).ToString("dd.MM.yyyy"), Ui.Texts(card));
                var history = await Modal.Open(() => Modal.Click(card, "История изменений"));
                Assert.Contains("Исполнители · Анна Смирнова → Игорь Петров, Анна Смирнова", Ui.Texts(history).Select(text => text.Replace(Environment.NewLine, "\r\n")));
                history.Close();
                Assert.StartsWith("Шаблон сохранён.", await Modal.Message(() => Modal.Click(card, "Сохранить как шаблон")));
                // The confirmation is answered Yes, which stops the series and closes the card.
                Assert.Equal("Остановить будущие повторы этой серии?", await Modal.Message(() => Modal.Click(card, "Остановить повторы"), DialogResult.Yes));
                await Ui.Until(() => !card.Visible);
                await Ui.Until(() => !(bool)Ui.Get(planner, "openingTask"));
                // The card is reopened only after the previous opening has finished.
                card = await Card(planner, task);
                Assert.Contains("Повтор · Каждый день · Остановлен", Ui.Texts(card));
                Assert.Contains("Чат задачи", Ui.Texts(card));
                Assert.Equal("Удалить задачу «" + title + "»?", await Modal.Message(() => Modal.Click(card, "Удалить задачу"), DialogResult.Yes));
                await Ui.Until(() => !card.Visible);
                // The deleted task appears in the trash.
                Assert.Contains(title, Ui.Texts(await Modal.Open(() => Modal.Click(planner, "Корзина"))));
            }
        }, 90);
    }

    [Fact]
    public void AttachmentLimitsPartsAndStaleVersions()
    {
        string empty = NewFile(0), file = NewFile(524288 + 7), existing = NewFile(3);
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("anna", "member-pass-2026"))
            {
                // A size of 0 and one byte over 52428800 are both refused. The reflected call
                // wraps the exception, so its message is read from InnerException.
                foreach (long size in new long[] { 0, 52428801 })
                    Assert.Equal("Выберите непустой файл размером до 50 МБ.", Assert.Throws<System.Reflection.TargetInvocationException>(() => Ui.Call(typeof(Planner), "FileAttachmentSize", size)).InnerException.Message);
                // Exactly 52428800 bytes is accepted and returned unchanged.
                Assert.Equal(52428800, Ui.Call(typeof(Planner), "FileAttachmentSize", 52428800L));
                var task = await Modal.NewTask(planner, "Файл " + Modal.Id(), 3);
                string path = "tasks/" + task["id"];
                var card = await Card(planner, task);
                // The test expects selector index 3 to be a status that takes an attachment.
                Ui.All(card).OfType<FilterSelector>().Single().SelectedIndex = 3;
                await PickFile(() => Modal.Click(card, "Прикрепить файл до 50 МБ"), empty);
                // The empty file is refused with the size message before any upload.
                Assert.Equal("Выберите непустой файл размером до 50 МБ.", await Modal.Message(delegate { }));
                await Session.Api(planner, path + "/status", Modal.D("status", "doing", "version", task["version"]));
                // The status was changed outside the card, so the card's version is stale and
                // saving is refused.
                Assert.Equal("Задачу уже изменили. Обновите карточку и повторите.", await Modal.Message(() => Modal.Click(card, "Сохранить статус")));
                card.Close();
                var progress = new List<string>();
                // A fresh version is read because the status change above advanced it.
                var version = Modal.Part(await Session.Api(planner, path))["version"];
                var ticket = await (Task<string>)Ui.Call(planner, "UploadAttachment", path, file, version, (Action<int, int>)((sent, total) => progress.Add(sent + "/" + total)));
                // For a file 7 bytes over 524288, progress is reported before the first part and
                // after each of two parts.
                Assert.Equal(new[] { "0/2", "1/2", "2/2" }, progress);
                await Session.Api(planner, path + "/status", Modal.D("status", "done", "version", version, "attachmentUpload", ticket));
                var info = await Session.Api(planner, path + "/attachment");
                // The expected size is raised by one, so the downloaded length cannot match.
                info["size"] = Convert.ToInt64(info["size"]) + 1;
                // The mismatch fails with an IOException.
                await Assert.ThrowsAsync<IOException>(() => (Task)Ui.Call(planner, "DownloadAttachment", path, info, existing));
                // The existing target file keeps its 3 bytes, so a failed download leaves it as it
                // was.
                Assert.Equal(3, new FileInfo(existing).Length);
            }
        }, 90);
    }
}
