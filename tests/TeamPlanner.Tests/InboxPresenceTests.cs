/*
 * Checks the notifications inbox and the presence list across two signed-in accounts. TaskFor
 * creates a task for person id 3 through the API so the member receives an assignment, and Unread
 * reads the server's unread count, which is compared with the inbox button caption and the window
 * title. Dialog handlers registered before a click answer the inbox window and then the window it
 * opens. Timer intervals are shortened only around waits that need a poll, then restored. The
 * presence tests also cover a reply from an earlier session and a refused session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class InboxPresenceTests
{
    static async Task<Dictionary<string, object>> TaskFor(Planner creator, string title)
    {
        // The new task is assigned to person id 3, the member account, with no due date.
        var data = new Dictionary<string, object> { { "title", title }, { "description", "" }, { "priority", "normal" }, { "due", "" }, { "people", new[] { 3 } } };
        return (Dictionary<string, object>)(await Session.Api(creator, "tasks", data))["task"];
    }

    /// <summary>
    /// Convert.ToInt32 accepts the count whatever numeric type it was parsed as.
    /// </summary>
    static async Task<int> Unread(Planner planner) => Convert.ToInt32((await Session.Api(planner, "inbox"))["unread"]);

    static string InboxLabel(Planner planner) => ((Button)Ui.Get(planner, "inboxButton")).Text;

    [Fact]
    public void OpeningAMentionMarksItReadAndOpensItsTaskAtTheComment()
    {
        string title = "Упоминание " + Guid.NewGuid().ToString("N");
        Ui.Run(async () =>
        {
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            {
                await TaskFor(igor, title);
                using (var anna = await Session.SignIn("anna", "member-pass-2026"))
                {
                    int unread = await Unread(anna);
                    // The caption carries the unread count after "Уведомления · ", and the window
                    // title ends with the same count in parentheses.
                    Assert.Equal("Уведомления · " + unread, InboxLabel(anna));
                    Assert.EndsWith("(" + unread + ")", anna.Text);
                    // A task that reaches anna after her board was loaded: the click loads the board to find it.
                    var task = await TaskFor(igor, title);
                    // The @-mention in this comment adds a mention event to the member's inbox
                    // besides the assignment.
                    await Session.Api(igor, "tasks/" + task["id"] + "/comments", new Dictionary<string, object> { { "body", "@anna глянь сюда" } });
                    string selected = null;
                    Ui.OnDialog(form =>
                    {
                        // The first dialog is the inbox. BeginInvoke delays the click on the
                        // unread mention until the handler has returned, and returning false
                        // leaves the inbox open.
                        if (form.Text == "Уведомления")
                        {
                            form.BeginInvoke((Action)Ui.Find<Button>(form, "● Вас упомянули · " + title).PerformClick);
                            return false;
                        }
                        // The next dialog is the task card. The selected text of the comments box
                        // shows which comment the card opened at.
                        selected = Ui.All(form).OfType<TextBox>().Single(box => box.Text.Contains("глянь")).SelectedText;
                        form.Close();
                        return true;
                    });
                    ((Button)Ui.Get(anna, "inboxButton")).PerformClick();
                    // Waiting for openingTask to clear ensures the card's load is complete before
                    // counts are read.
                    await Ui.Until(() => selected != null && !(bool)Ui.Get(anna, "openingTask"));
                    Assert.EndsWith("@anna глянь сюда", selected);
                    // Unread was read after the first task. The second task adds its assignment
                    // (+1) and the mention (+1), and opening the mention reads it (−1), which
                    // leaves unread + 1.
                    Assert.Equal(unread + 1, await Unread(anna));
                    Assert.Equal("Уведомления · " + (unread + 1), InboxLabel(anna));
                }
            }
        });
    }

    [Fact]
    public void TheInboxCaptionsEachEventKeepsTheCountByPollingAndReportsAGoneTask()
    {
        // Caption per inbox event. An event outside this map throws KeyNotFoundException when the
        // expected list is built.
        var captions = new Dictionary<string, string> { { "assigned", "Вам назначена задача" }, { "due", "Срок задачи" }, { "review", "Отправлено на проверку" }, { "mention", "Вас упомянули" }, { "returned", "Возвращено на доработку" }, { "accepted", "Задача принята" } };
        string title = "Исчезнет " + Guid.NewGuid().ToString("N");
        Ui.Run(async () =>
        {
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            using (var anna = await Session.SignIn("anna", "member-pass-2026"))
            {
                // A task assigned after sign-in reaches the inbox button through the timer's poll.
                int before = await Unread(anna);
                var task = await TaskFor(igor, title);
                var timer = (Timer)Ui.Get(anna, "presenceTimer");
                // A 200 ms interval makes the poll reach the new assignment quickly. The interval
                // is set back to 30000 right after the wait.
                timer.Interval = 200;
                await Ui.Until(() => InboxLabel(anna) == "Уведомления · " + (before + 1));
                Assert.EndsWith("(" + (before + 1) + ")", anna.Text);
                timer.Interval = 30000;
                var messages = ((ArrayList)(await Session.Api(anna, "inbox"))["messages"]).Cast<Dictionary<string, object>>();
                // Unread entries get the "● " prefix, read ones none, in the server's order.
                var expected = messages.Select(m => ((bool)m["is_read"] ? "" : "● ") + captions[(string)m["event"]] + " · " + m["title"]).ToArray();
                string[] shown = null;
                string error = null;
                Form inbox = null;
                Ui.OnDialog(form =>
                {
                    // The inbox is already set when the second dialog arrives, so that dialog is
                    // the error message: its text is kept and it is closed.
                    if (inbox != null) { error = Ui.Texts(form)[0]; form.Close(); return true; }
                    inbox = form;
                    shown = Ui.All(form).OfType<Button>().Select(button => button.Text).ToArray();
                    // The task goes to the trash while the inbox is open.
                    form.BeginInvoke((Action)(async () =>
                    {
                        // Deleting requires the task's version, taken from the creation reply.
                        await Session.Api(igor, "tasks/" + task["id"] + "/delete", new Dictionary<string, object> { { "version", task["version"] } });
                        // The click targets the deleted task's entry after the deletion, so
                        // opening it must report the task as gone.
                        Ui.Find<Button>(form, "● Вам назначена задача · " + title).PerformClick();
                    }));
                    return false;
                });
                ((Button)Ui.Get(anna, "inboxButton")).PerformClick();
                await Ui.Until(() => error != null);
                // The handler returned false for the inbox, so it is still open and is closed
                // here.
                inbox.Close();
                Assert.Equal(expected, shown);
                Assert.Equal("Задача недоступна.", error);
            }
        });
    }

    [Fact]
    public void TwoSignedInColleaguesSeeEachOtherInThePresenceList()
    {
        Ui.Run(async () =>
        {
            using (var anna = await Session.SignIn("anna", "member-pass-2026"))
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            {
                // The manager signed in second, so his first presence load already sees the
                // member.
                await Ui.Until(() => Account.Shows((Control)Ui.Get(igor, "presenceList"), "● Анна Смирнова"));
                ((Timer)Ui.Get(anna, "presenceTimer")).Interval = 200;
                await Ui.Until(() => Account.Shows((Control)Ui.Get(anna, "presenceList"), "● Игорь Петров"));
            }
        });
    }

    [Fact]
    public void PresenceDropsAnEarlierSessionsReplyAndSaysWhenItIsUnavailable()
    {
        Ui.Run(async () =>
        {
            using (var anna = await Session.SignIn("anna", "member-pass-2026"))
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            {
                // No presence fetch may be running, so the next call starts a fresh request.
                await Ui.Until(() => !(bool)Ui.Get(igor, "presenceFetching"));
                var pending = (Task)Ui.Call(igor, "RefreshPresence");
                // Replacing the cookies and clearing colleagues while the request runs means its
                // reply belongs to the earlier session and must be dropped.
                Ui.Set(igor, "cookies", new CookieContainer());
                Ui.Set(igor, "colleagues", new Dictionary<string, object>[0]);
                await pending;
                // The earlier session's reply did not refill the list.
                Assert.Empty((Dictionary<string, object>[])Ui.Get(igor, "colleagues"));
                // The new, empty session is refused by the server.
                await (Task)Ui.Call(igor, "RefreshPresence");
                Assert.Equal(new[] { "Присутствие недоступно" }, Ui.Texts((Control)Ui.Get(igor, "presenceList")));
            }
        });
    }
}
