/*
 * Runs the chat page for two or three signed-in planners at once: person chats, task chats and the
 * archive section, composer checks and per-chat drafts, polling for new messages, and paging back
 * through older history. Controls are found by accessible name or caption. Open selects a chat
 * only once the list is enabled, then waits for the send button and the chat's name, so each step
 * starts after a load has finished. Box registers a dialog handler before acting and returns the
 * dialog's first text, turning message boxes into plain strings. GUID suffixes keep one run's
 * messages apart from another's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

public class ChatTests
{
    /// <summary>
    /// Takes the first control of type T with that accessible name; First throws if there is none.
    /// </summary>
    static T Named<T>(Planner planner, string name) where T : Control { return Ui.All(planner).OfType<T>().First(control => control.AccessibleName == name); }


    /// <summary>
    /// XSetInputFocus from Xlib sets which window receives X keyboard focus.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libX11")]
    static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

    /// <summary>Xvfb has no window manager to make a window active; the X focus stands in.</summary>
    static void Activate(Form form)
    {
        // A revertTo of 1 is Xlib's RevertToPointerRoot, and a zero time is CurrentTime. The
        // display is taken from the WinForms assembly's XplatUIX11 type, so this works only on the
        // X11 backend.
        XSetInputFocus((IntPtr)Ui.Get(typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11"), "DisplayHandle"), form.Handle, 1, IntPtr.Zero);
    }

    static ListBox Channels(Planner planner) { return Named<ListBox>(planner, "Список чатов"); }
    static TextBox Input(Planner planner) { return Named<TextBox>(planner, "Сообщение"); }
    static Button Send(Planner planner) { return Ui.Find<Button>(planner, "Отправить"); }
    static FlowLayoutPanel History(Planner planner) { return Named<FlowLayoutPanel>(planner, "История сообщений"); }
    static bool Shows(Planner planner, string text) { return Ui.Texts(History(planner)).Contains(text); }

    /// <summary>
    /// The list holds either dictionaries carrying a "name" or plain strings such as the empty-list
    /// placeholder. Both are flattened to display text.
    /// </summary>
    static string[] Listed(Planner planner) { return Channels(planner).Items.Cast<object>().Select(item => item is D entry ? (string)entry["name"] : (string)item).ToArray(); }

    /// <summary>
    /// Opens the chat page (once) and picks a chat by name, as a click on the list does once the
    /// list is enabled, that is, no load is running.
    /// </summary>
    static async Task Open(Planner planner, string name, int taskId = 0)
    {
        // A taskId of 0 enters the chat page without opening a task's chat.
        Ui.Call(planner, "EnterChats", taskId);
        await Ui.Until(() => Listed(planner).Contains(name) && Channels(planner).Enabled);
        var channels = Channels(planner);
        // The index is set only when it differs, because assigning the index the list already has
        // would not reselect the chat.
        if (channels.SelectedIndex != Array.IndexOf(Listed(planner), name)) channels.SelectedIndex = Array.IndexOf(Listed(planner), name);
        // The chat counts as open once sending is enabled and a label shows the chat's name.
        await Ui.Until(() => Send(planner).Enabled && Ui.All(planner).OfType<Label>().Any(label => label.Text == name), 40);
    }

    static async Task<string> Box(Action action)
    {
        string shown = null;
        // The handler is registered before the action, so a dialog the action opens at once is
        // still caught. It records the first text and closes the dialog.
        Ui.OnDialog(form => { shown = Ui.Texts(form)[0]; form.Close(); return true; });
        action();
        await Ui.Until(() => shown != null);
        return shown;
    }

    [Fact]
    public void TwoAccountsTalkInAPersonChat()
    {
        Ui.Run(async () =>
        {
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            using (var anna = await Session.SignIn("anna", "member-pass-2026"))
            {
                await Open(igor, "Анна Смирнова");
                await Open(anna, "Игорь Петров");
                // The random suffix makes this text unique, so finding it proves this run's
                // message arrived.
                string hello = "Привет " + Guid.NewGuid().ToString("N");
                Input(anna).Text = hello;
                Send(anna).PerformClick();
                // Waiting for Send to re-enable ensures the send round trip is over before the
                // other window is checked.
                await Ui.Until(() => Shows(anna, hello) && Send(anna).Enabled);
                // igor's page sees it by polling while his window is the active one.
                Activate(igor);
                await Ui.Until(() => Shows(igor, hello), 25);
                // A quiet chat is not reloaded by the next poll.
                Control first = History(igor).Controls[0];
                await Task.Delay(7000);
                Assert.Same(History(igor), first.Parent);
                // Enter sends; Shift+Enter does not.
                var input = Input(igor);
                input.Text = "Ответ " + hello;
                // Shift+Enter must leave the text in the box unsent.
                Ui.Call(input, "OnKeyDown", new KeyEventArgs(Keys.Enter | Keys.Shift));
                Assert.Equal("Ответ " + hello, input.Text);
                Ui.Call(input, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                await Ui.Until(() => Shows(igor, "Ответ " + hello) && Send(igor).Enabled);
                // A plain Enter sends the text and clears the input.
                Assert.Equal("", input.Text);
            }
        }, 120);
    }

    [Fact]
    public void SectionsListTheirChatsAndTheComposerChecksItsInput()
    {
        Ui.Run(async () =>
        {
            using (var anna = await Session.SignIn("anna", "member-pass-2026"))
            {
                var directory = await Session.Api(anna, "chat");
                var groups = ((System.Collections.ArrayList)directory["groups"]).Cast<D>().ToArray();
                // The test uses the first group the server marks archived, a chat whose task is
                // done.
                var done = groups.First(group => (bool)group["archived"]);
                // A task card opens its own chat, in the archive when the task is done.
                await Open(anna, (string)done["name"], (int)done["id"]);
                // The archive section lists exactly the archived groups, in the server's order.
                Assert.Equal(groups.Where(group => (bool)group["archived"]).Select(group => (string)group["name"]), Listed(anna));
                Ui.Find<Button>(anna, "Задачи").PerformClick();
                // The Задачи section lists exactly the groups that are not archived.
                await Ui.Until(() => Listed(anna).SequenceEqual(groups.Where(group => !(bool)group["archived"]).Select(group => (string)group["name"])));
                Ui.Find<Button>(anna, "Личные").PerformClick();
                await Open(anna, "Вера Соколова");
                // The Личные section does not list the signed-in member's own name.
                Assert.DoesNotContain("Анна Смирнова", Listed(anna));
                // Sending with an empty input produces this message instead of a request.
                Assert.Equal("Введите текст сообщения.", await Box(() => Send(anna).PerformClick()));
                // Each chat keeps its draft; the counter turns red near the limit.
                Input(anna).Text = new string('ж', 1950);
                var counter = Ui.Find<Label>(anna, "1950/2000");
                Assert.Equal(Palette.Red, counter.ForeColor);
                await Open(anna, "Игорь Петров");
                // After the archived chat, another chat still loads its history.
                await Ui.Until(() => History(anna).Controls.Count > 0);
                // The other chat starts with an empty input, so the draft belongs only to the chat
                // it was typed in.
                Assert.Equal("", Input(anna).Text);
                await Open(anna, "Вера Соколова");
                // Returning to the first chat restores all 1950 characters of its draft.
                Assert.Equal(1950, Input(anna).TextLength);
            }
            // The shared account that has not chosen its person has no task chats, and the server
            // refuses its messages: the text stays.
            Ui.OnDialog(form => { if (form is Planner) return false; form.Close(); return true; });
            using (var shared = await Session.SignIn("team", "shared-pass-2026"))
            {
                await Open(shared, "Вера Соколова");
                Input(shared).Text = "Не дойдёт";
                Send(shared).PerformClick();
                await Ui.Until(() => Send(shared).Enabled);
                // After the refused send the text stays in the input rather than being cleared.
                Assert.Equal("Не дойдёт", Input(shared).Text);
                Ui.Find<Button>(shared, "Задачи").PerformClick();
                // With no task chats, the list holds only the placeholder line, and input and send
                // are disabled.
                await Ui.Until(() => Listed(shared).SequenceEqual(new[] { "—----- Нет диалогов -----—" }));
                Assert.False(Send(shared).Enabled || Input(shared).Enabled);
                // Send is forced on to reach the check for sending with no chat selected.
                Send(shared).Enabled = true;
                Assert.Equal("Сначала выберите чат.", await Box(() => Send(shared).PerformClick()));
            }
        }, 120);
    }

    [Fact]
    public void EarlierLoadsOlderPagesWhileThereAreMore()
    {
        Ui.Run(async () =>
        {
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            {
                string title = "Чат " + Guid.NewGuid().ToString("N");
                var task = (D)(await Session.Api(igor, "tasks", new D { { "title", title }, { "description", "" }, { "priority", "normal" }, { "due", "" }, { "people", new[] { 2 } } }))["task"];
                // The private ApiImmediate overload is found by its exact signature: two strings,
                // a dictionary and a CookieContainer.
                var post = typeof(Planner).GetMethod("ApiImmediate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string), typeof(D), typeof(System.Net.CookieContainer) }, null);
                for (int i = 1; i <= 45; i++)
                    await (Task<object>)post.Invoke(igor, new object[] { "POST", "/messages/create-message", new D { { "path", "/planner/finalFrom/task/finalTo/task/" + task["id"] }, { "text", "Сообщение " + i }, { "key", "" } }, null });
                await Open(igor, title, (int)task["id"]);
                // The first page holds the newest forty messages: 45 − 40 + 1 gives 6 through 45,
                // so message 5 is not shown yet.
                Assert.True(Shows(igor, "Сообщение 45") && Shows(igor, "Сообщение 6") && !Shows(igor, "Сообщение 5"));
                Assert.Contains("Есть более ранние сообщения.", Ui.Texts(igor));
                var older = Ui.Find<Button>(igor, "Ранее");
                older.PerformClick();
                await Ui.Until(() => Shows(igor, "Сообщение 1"));
                // After Ранее the history shows messages 1 through 5 and no longer 6, so the older
                // page replaces the view. The button is disabled because nothing earlier remains.
                Assert.True(Shows(igor, "Сообщение 5") && !Shows(igor, "Сообщение 6") && !older.Enabled);
            }
        });
    }
}
