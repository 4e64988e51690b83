using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class InboxPresenceTests
{
    static async Task<Dictionary<string, object>> TaskFor(Planner creator, string title, int person)
    {
        var reply = await Account.Api(creator, "tasks", new Dictionary<string, object> { { "title", title }, { "description", "" }, { "priority", "normal" }, { "due", "" }, { "people", new[] { person } } });
        return (Dictionary<string, object>)reply["task"];
    }

    [Fact]
    public void OpeningAMentionMarksItReadAndOpensItsTaskAtTheComment()
    {
        string title = "Упоминание " + Guid.NewGuid().ToString("N").Substring(0, 6);
        Ui.Run(async () =>
        {
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            {
                await TaskFor(igor, title, 3);
                using (var anna = await Session.SignIn("anna", "member-pass-2026"))
                {
                    int unread = Convert.ToInt32((await Account.Api(anna, "inbox"))["unread"]);
                    var inbox = (Button)Ui.Get(anna, "inboxButton");
                    Assert.Equal("Уведомления · " + unread, inbox.Text);
                    Assert.EndsWith("(" + unread + ")", anna.Text);
                    // A task that reaches anna after her board was loaded: the click loads the board to find it.
                    var task = await TaskFor(igor, title, 3);
                    await Account.Api(igor, "tasks/" + task["id"] + "/comments", new Dictionary<string, object> { { "body", "@anna глянь сюда" } });
                    unread += 2;
                    string selected = null;
                    Ui.OnDialog(form =>
                    {
                        if (form.Text == "Уведомления")
                        {
                            var entry = Ui.Find<Button>(form, "● Вас упомянули · " + title);
                            form.BeginInvoke((Action)entry.PerformClick);
                            return false;
                        }
                        selected = Ui.All(form).OfType<TextBox>().Single(box => box.Text.Contains("глянь")).SelectedText;
                        form.Close();
                        return true;
                    });
                    inbox.PerformClick();
                    await Ui.Until(() => selected != null && !(bool)Ui.Get(anna, "openingTask"));
                    Assert.EndsWith("@anna глянь сюда", selected);
                    Assert.Equal(unread - 1, Convert.ToInt32((await Account.Api(anna, "inbox"))["unread"]));
                    await Ui.Until(() => ((Button)Ui.Get(anna, "inboxButton")).Text == "Уведомления · " + (unread - 1));
                }
            }
        });
    }

    [Fact]
    public void TheInboxCaptionsEachEventKeepsTheCountByPollingAndReportsAGoneTask()
    {
        var captions = new Dictionary<string, string> { { "assigned", "Вам назначена задача" }, { "due", "Срок задачи" }, { "review", "Отправлено на проверку" }, { "mention", "Вас упомянули" }, { "returned", "Возвращено на доработку" }, { "accepted", "Задача принята" } };
        string title = "Исчезнет " + Guid.NewGuid().ToString("N").Substring(0, 6);
        Ui.Run(async () =>
        {
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            using (var anna = await Session.SignIn("anna", "member-pass-2026"))
            {
                // A task assigned after sign-in reaches the inbox button through the presence timer's poll.
                int before = Convert.ToInt32((await Account.Api(anna, "inbox"))["unread"]);
                var task = await TaskFor(igor, title, 3);
                ((Timer)Ui.Get(anna, "presenceTimer")).Interval = 200;
                await Ui.Until(() => ((Button)Ui.Get(anna, "inboxButton")).Text == "Уведомления · " + (before + 1));
                ((Timer)Ui.Get(anna, "presenceTimer")).Interval = 30000;
                var messages = ((System.Collections.ArrayList)(await Account.Api(anna, "inbox"))["messages"]).Cast<Dictionary<string, object>>();
                var expected = messages.Select(m => ((bool)m["is_read"] ? "" : "● ") + captions[(string)m["event"]] + " · " + m["title"]).ToArray();
                string[] shown = null;
                string error = null;
                Ui.OnDialog(form =>
                {
                    if (form.Text == "Уведомления" && shown == null)
                    {
                        shown = Ui.All(form).OfType<Button>().Select(button => button.Text).ToArray();
                        // The task goes to the trash while the inbox is open.
                        form.BeginInvoke((Action)(async () =>
                        {
                            await Account.Api(igor, "tasks/" + task["id"] + "/delete", new Dictionary<string, object> { { "version", task["version"] } });
                            Ui.Find<Button>(form, "● Вам назначена задача · " + title).PerformClick();
                        }));
                        return false;
                    }
                    error = Ui.Texts(form)[0];
                    form.Close();
                    return true;
                });
                ((Button)Ui.Get(anna, "inboxButton")).PerformClick();
                await Ui.Until(() => error != null);
                Assert.Equal(expected, shown);
                Assert.Equal("Задача недоступна.", error);
                // The inbox stays open after the error; close it.
                Application.OpenForms.Cast<Form>().First(form => form.Text == "Уведомления").Close();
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
                await Ui.Until(() => Ui.Texts((Control)Ui.Get(igor, "presenceList")).Contains("● Анна Смирнова"));
                ((Timer)Ui.Get(anna, "presenceTimer")).Interval = 200;
                await Ui.Until(() => Ui.Texts((Control)Ui.Get(anna, "presenceList")).Contains("● Игорь Петров"));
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
                var pending = (Task)Ui.Call(igor, "RefreshPresence");
                Ui.Set(igor, "cookies", new CookieContainer());
                Ui.Set(igor, "colleagues", new Dictionary<string, object>[0]);
                await pending;
                Assert.Empty((Dictionary<string, object>[])Ui.Get(igor, "colleagues"));
                // The new, empty session is refused by the server.
                await (Task)Ui.Call(igor, "RefreshPresence");
                Assert.Equal(new[] { "Присутствие недоступно" }, Ui.Texts((Control)Ui.Get(igor, "presenceList")));
            }
        });
    }
}
