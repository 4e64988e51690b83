/*
 * Drives the task editor through the real planner window. Modal posts the click or call that opens
 * a modal dialog to the UI thread's synchronization context, and Ui.OnDialog catches the new form
 * while the dialog's modal loop keeps running the test's awaits. The first test builds a template
 * over the API, fills a new task from it and saves, then edits the task, deletes the template from
 * the picker and saves again. The second checks that save-time validation messages leave the
 * editor open. Both tests read planner fields, such as its task array, by reflection through Ui.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>Opens modal dialogs from a posted action, so the test goes on while they are shown.</summary>
internal static class Modal
{
    /// <summary>
    /// The handler is registered before the action is posted, so a form shown as soon as the action
    /// runs is not missed; it returns true on the first new visible form and stops watching.
    /// Because the action is posted instead of called, open() returns at once, and its ShowDialog
    /// loop then pumps this method's continuations. This relies on SynchronizationContext.Current
    /// being the UI thread's context, which holds inside Ui.Run.
    /// </summary>
    public static async Task<Form> Open(Action open)
    {
        Form shown = null;
        Ui.OnDialog(form => { shown = form; return true; });
        SynchronizationContext.Current.Post(delegate { open(); }, null);
        await Ui.Until(() => shown != null);
        return shown;
    }

    /// <summary>The text of the message box the action shows; the box is answered with the given button.</summary>
    public static async Task<string> Message(Action open, DialogResult answer = DialogResult.OK)
    {
        var box = await Open(open);
        string text = Ui.Texts(box)[0];
        // The button is matched by its text, with leading and trailing ampersands trimmed, against
        // the DialogResult name; for example, Yes matches "&Yes". A plain "OK" button is also
        // accepted for the OK answer, and First throws if no button matches.
        Ui.All(box).OfType<Button>().First(button => button.Text.Trim('&') == answer.ToString() || button.Text == "OK" && answer == DialogResult.OK).PerformClick();
        // The code that showed the box goes on only after this test yields.
        await Ui.Until(() => !box.Visible);
        await Task.Delay(100);
        return text;
    }

    public static void Click(Control form, string text) { Ui.Find<Button>(form, text).PerformClick(); }

    /// <summary>
    /// A short random suffix keeps names made by different tests and runs apart.
    /// </summary>
    public static string Id() { return Guid.NewGuid().ToString("N").Substring(0, 6); }

    /// <summary>
    /// Builds a dictionary from alternating keys and values; for example, D("a", 1, "b", 2) gives
    /// a→1, b→2. A repeated key keeps its last value, a non-string key fails the cast, and an odd
    /// argument count throws on the last key.
    /// </summary>
    public static Dictionary<string, object> D(params object[] pairs)
    {
        var result = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]] = pairs[i + 1];
        return result;
    }

    /// <summary>The "task" part of a reply.</summary>
    public static Dictionary<string, object> Part(Dictionary<string, object> reply, string key = "task") { return (Dictionary<string, object>)reply[key]; }

    /// <summary>
    /// Returns null while no tile shows that title, which lets callers poll for it.
    /// </summary>
    public static TaskTile Tile(Planner planner, string title) { return Ui.All(planner).OfType<TaskTile>().FirstOrDefault(tile => tile.Text == title); }


    /// <summary>
    /// Reads the planner's own tasks field, so the result reflects the board as last loaded.
    /// </summary>
    public static Dictionary<string, object>[] Tasks(Planner planner) { return (Dictionary<string, object>[])Ui.Get(planner, "tasks"); }

    public static async Task<Dictionary<string, object>> NewTask(Planner planner, string title, int person, string status = "todo")
    {
        var reply = await Session.Api(planner, "tasks", Modal.D("title", title, "description", "", "priority", "normal", "due", "", "people", new[] { person }));
        var task = (Dictionary<string, object>)reply["task"];
        if (status != "todo") task = Modal.Part(await Session.Api(planner, "tasks/" + task["id"] + "/status", Modal.D("status", status, "version", task["version"])));
        return task;
    }
}

public class TaskEditorTests
{
    [Fact]
    public void NewTaskFromTemplateThenEditedShowsOnTheBoard()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                string name = "Шаблон " + Modal.Id();
                // Copies the first task on the board into a template, so the board must already
                // hold at least one task.
                await Session.Api(planner, "templates", Modal.D("task_id", Modal.Tasks(planner)[0]["id"], "title", name, "description", "Описание из шаблона"));
                var editor = await Modal.Open(() => Modal.Click(planner, "+ Новая задача"));
                var picker = await Modal.Open(() => Modal.Click(editor, "Из шаблона"));
                var list = Ui.All(picker).OfType<ListBox>().Single();
                // IndexOf gives -1 if the template is not listed, which leaves nothing selected.
                list.SelectedIndex = list.Items.IndexOf(name);
                Modal.Click(picker, "Использовать");
                var fields = Ui.All(editor).OfType<TextBox>().ToArray();
                // The editor's fields may change only after the picker's handler runs, so the test
                // waits for the title before comparing.
                await Ui.Until(() => fields[0].Text == name);
                Assert.Equal(new[] { name, "Описание из шаблона" }, new[] { fields[0].Text, fields[1].Text });
                Modal.Click(editor, "Завтра");
                // Ticks the third assignee; save refuses a task with no one ticked, as the second
                // test shows.
                Ui.All(editor).OfType<CheckedListBox>().Single().SetItemChecked(2, true);
                Modal.Click(editor, "Сохранить задачу");
                await Ui.Until(() => Modal.Tile(planner, name) != null);
                var created = Modal.Tasks(planner).First(task => (string)task["title"] == name);
                // Today is taken as UTC plus five hours, then one day is added. For example, at
                // 20:00 UTC on day D the shifted time is 01:00 on D+1, so the expected due date is
                // D+2.
                Assert.Equal(DateTime.UtcNow.AddHours(5).Date.AddDays(1).ToString("yyyy-MM-dd"), created["due"]);

                // Calls EditTask directly with the created task and a one-element array of
                // assignee ids.
                editor = await Modal.Open(() => Ui.Call(planner, "EditTask", created, new[] { 3 }));
                Ui.All(editor).OfType<TextBox>().First().Text = name + " (изм.)";
                picker = await Modal.Open(() => Modal.Click(editor, "Из шаблона"));
                list = Ui.All(picker).OfType<ListBox>().Single();
                list.SelectedIndex = list.Items.IndexOf(name);
                // Deleting asks for confirmation; the message names the template, and answering
                // Yes removes it from the list.
                Assert.Contains(name, await Modal.Message(() => Modal.Click(picker, "Удалить шаблон"), DialogResult.Yes));
                await Ui.Until(() => !list.Items.Contains(name));
                // Closing the picker without choosing must leave the edited title in the editor.
                picker.Close();
                Modal.Click(editor, "Сохранить задачу");
                await Ui.Until(() => editor.IsDisposed);
                var saved = Modal.Part(await Session.Api(planner, "tasks/" + created["id"]));
                Assert.Equal(name + " (изм.)", saved["title"]);
                // A single save of an edit raises the version by exactly one.
                Assert.Equal(Convert.ToInt32(created["version"]) + 1, Convert.ToInt32(saved["version"]));
            }
        }, 90);
    }

    [Fact]
    public void SaveChecksKeepTheEditorOpen()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                var editor = await Modal.Open(() => Modal.Click(planner, "+ Новая задача"));
                Ui.All(editor).OfType<TextBox>().First().Text = "Проверки " + Guid.NewGuid();
                // Each failed save shows a message box; Modal.Message returns its text and answers
                // OK, which keeps the editor open for the next check.
                Func<Task<string>> save = () => Modal.Message(() => Modal.Click(editor, "Сохранить задачу"));
                Assert.Equal("Выберите хотя бы одного исполнителя.", await save());
                Ui.All(editor).OfType<CheckedListBox>().Single().SetItemChecked(2, true);
                var repeat = Ui.All(editor).OfType<FilterSelector>().Last();
                // Sets a repeat while no due date is ticked, which save refuses.
                repeat.SelectedIndex = 1;
                Assert.Equal("Для повтора выберите сегодняшний или будущий срок.", await save());
                var due = Ui.All(editor).OfType<DateTimePicker>().Single();
                // Yesterday, by the same UTC-plus-five reckoning; a checked past date is refused
                // the same way as no date.
                due.Value = DateTime.UtcNow.AddHours(5).Date.AddDays(-1);
                due.Checked = true;
                Assert.Equal("Для повтора выберите сегодняшний или будущий срок.", await save());
                repeat.SelectedIndex = 2;
                var saturday = DateTime.UtcNow.AddHours(5).Date.AddDays(1);
                while (saturday.DayOfWeek != DayOfWeek.Saturday) saturday = saturday.AddDays(1);
                due.Value = saturday;
                Assert.Equal("Для повтора по будням выберите срок с понедельника по пятницу.", await save());
                Assert.True(editor.Visible);
                editor.Close();
            }
        });
    }
}
