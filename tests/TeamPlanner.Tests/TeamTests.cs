/*
 * Exercises the team, manager-invite and workload dialogs, signed in as an admin or as a manager.
 * Dialogs remembers the forms open when it is made, and Next polls Application.OpenForms for the
 * first visible form other than the planner that it has not yet returned. Openings and clicks are
 * posted with BeginInvoke, so a dialog's modal loop can run the test's awaits. After an action
 * that changes the team, the updated list is read from the next new form Next finds. Data is also
 * set up and removed directly through Session.Api, and planner fields are read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

public class TeamTests
{
    /// <summary>Dialogs are opened and clicked by posting, so their modal loops run the test's awaits.</summary>
    sealed class Dialogs
    {
        /// <summary>
        /// Forms already open at construction are never returned, so a Dialogs must be created
        /// before the dialogs it should find.
        /// </summary>
        readonly HashSet<Form> seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());

        public async Task<Form> Next()
        {
            Form found = null;
            // The assignment inside the lambda keeps the match from the successful poll. Closed
            // forms stay in seen, so a reopened dialog is found only if it is a new form object.
            await Ui.Until(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && !seen.Contains(form) && !(form is Planner))) != null);
            seen.Add(found);
            return found;
        }

        public async Task<Form> Open(Planner planner, string method, params object[] arguments)
        {
            // BeginInvoke returns at once; a direct call would block here until the modal dialog
            // closed.
            planner.BeginInvoke((Action)(() => Ui.Call(planner, method, arguments)));
            return await Next();
        }

        /// <summary>The text of the message box a click opens; the box is closed.</summary>
        public async Task<string> Box(Form dialog, string button)
        {
            Click(dialog, button);
            Form box = await Next();
            box.Close();
            // The pause lets the code that showed the box finish before the caller goes on.
            await Task.Delay(300);
            return Ui.Texts(box)[0];
        }
    }

    /// <summary>
    /// The click is posted, so a click that opens a message box or reopens the dialog does not
    /// block the test.
    /// </summary>
    static void Click(Form dialog, string text) { dialog.BeginInvoke((Action)Ui.Find<Button>(dialog, text).PerformClick); }
    static string[] Members(Form dialog) { return Ui.All(dialog).OfType<ListBox>().First().Items.Cast<string>().ToArray(); }
    /// <summary>
    /// Selects the line ending in the separator and the login. FindIndex gives -1 when no line
    /// matches, which clears the selection.
    /// </summary>
    static void Pick(Form dialog, string login) { Ui.All(dialog).OfType<ListBox>().First().SelectedIndex = Array.FindIndex(Members(dialog), line => line.EndsWith("·  " + login)); }
    /// <summary>
    /// Text boxes are found by AccessibleName; First throws if no box carries that name.
    /// </summary>
    static void Type(Form dialog, string field, string text) { Ui.All(dialog).OfType<TextBox>().First(box => box.AccessibleName == field).Text = text; }
    /// <summary>
    /// The accessible name of the password field.
    /// </summary>
    const string Password = "Временный пароль (от 12 символов)";

    [Fact]
    public void AdminAddsResetsRemovesAndErasesAMember()
    {
        Ui.Run(async () =>
        {
            using (var vera = await Session.SignIn("vera", "admin-pass-2026"))
            {
                // A fresh random login keeps this member apart from those made by earlier runs.
                string login = "n" + Guid.NewGuid().ToString("N").Substring(0, 10);
                var dialogs = new Dialogs();
                Form team = await dialogs.Open(vera, "ShowTeam");
                Type(team, "Имя сотрудника", "Новичок Тестов");
                Type(team, "Логин латиницей", login);
                Type(team, Password, "short-pass");
                // The ten-character password fails the dialog's twelve-character rule, so the
                // dialog shows a message and adds no one.
                Assert.Equal("Временный пароль должен быть не короче 12 символов.", await dialogs.Box(team, "Добавить сотрудника"));
                Type(team, Password, "temporary-pass-1");
                Click(team, "Добавить сотрудника");
                // A successful add brings the refreshed team list back as the next new form.
                team = await dialogs.Next();
                Assert.Contains("Новичок Тестов  ·  Сотрудник  ·  " + login, Members(team));
                Pick(team, login);
                Type(team, Password, "temporary-pass-2");
                Click(team, "Сбросить пароль");
                // The reset ends in a message box that is answered with OK, after which the team
                // list appears again.
                Click(await dialogs.Next(), "OK");
                team = await dialogs.Next();
                Pick(team, login);
                Click(team, "Удалить доступ");
                team = await dialogs.Next();
                // After access is removed, the member stays listed, with the removed-access status
                // in the middle column.
                Assert.Contains("Новичок Тестов  ·  Доступ удалён  ·  " + login, Members(team));
                Pick(team, login);
                Click(team, "Стереть аккаунт и имя");
                // Erasing asks for confirmation before it goes ahead.
                Click(await dialogs.Next(), "OK");
                team = await dialogs.Next();
                Assert.DoesNotContain(Members(team), line => line.EndsWith(login));
                team.Close();
                await Ui.Until(() => !team.Visible);
            }
        }, 90);
    }

    [Fact]
    public void TeamDialogChecksBeforeAskingTheServer()
    {
        Ui.Run(async () =>
        {
            using (var vera = await Session.SignIn("vera", "admin-pass-2026"))
            {
                string login = "r" + Guid.NewGuid().ToString("N").Substring(0, 10);
                // Creates a member over the API and then removes its access. The board is reloaded
                // after each step, so the planner's team field holds the new member and its id.
                await Session.Api(vera, "team/create-member", new D { { "name", "Без доступа" }, { "login", login }, { "password", "temporary-pass-1" } });
                // LoadBoardQuietly is invoked by reflection, and the Task it returns is awaited.
                await (Task)Ui.Call(vera, "LoadBoardQuietly");
                var id = ((D[])Ui.Get(vera, "team")).First(person => (string)person["login"] == login)["id"];
                await Session.Api(vera, "team/remove-member-access", new D { { "member_id", id } });
                await (Task)Ui.Call(vera, "LoadBoardQuietly");
                var dialogs = new Dialogs();
                Form team = await dialogs.Open(vera, "ShowTeam");
                // A manager is in the team, so no invite is offered.
                Assert.DoesNotContain("Пригласить руководителя", Ui.Texts(team));
                // Nothing is typed or selected yet, so each of these three buttons fails its own
                // input check.
                Assert.Equal("Укажите имя сотрудника и его логин.", await dialogs.Box(team, "Добавить сотрудника"));
                Assert.Equal("Выберите сотрудника.", await dialogs.Box(team, "Сбросить пароль"));
                Assert.Equal("Выберите участника.", await dialogs.Box(team, "Удалить доступ"));
                Pick(team, login);
                // A password reset for a member whose access was removed is refused until that
                // access is restored.
                Assert.Equal("Сначала Вера должна восстановить доступ к прежней ссылке.", await dialogs.Box(team, "Сбросить пароль"));
                Pick(team, "vera");
                // The signed-in admin's own entry can be neither removed nor erased.
                Assert.Equal("Прежнюю ссылку Веры нельзя удалить.", await dialogs.Box(team, "Удалить доступ"));
                Assert.StartsWith("Вы уже вошли в этот аккаунт.", await dialogs.Box(team, "Стереть аккаунт и имя"));
                team.Close();
                // The invite dialog asks for a link; with a manager in the team the server refuses it.
                Form invite = await dialogs.Open(vera, "ShowManagerInvite", vera);
                Assert.Equal("В команде уже есть руководитель.", await dialogs.Box(invite, "Создать ссылку"));
                // A refused link leaves the copy button disabled.
                Assert.False(Ui.Find<Button>(invite, "Скопировать ссылку").Enabled);
                invite.Close();
                // Erases the member created above before the logout check.
                await Session.Api(vera, "team/erase-member", new D { { "member_id", id } });
                // A session that ends while the dialog is open leads to the login screen and closes the dialog.
                team = await dialogs.Open(vera, "ShowTeam");
                // Ends the session on the server, so the add below fails with an ended session.
                await Session.Api(vera, "logout", new D());
                Type(team, "Имя сотрудника", "Поздно");
                Type(team, "Логин латиницей", login);
                Click(team, "Добавить сотрудника");
                await Ui.Until(() => !team.Visible);
                Assert.Contains("Сеанс завершился. Войдите в планер снова.", Ui.Texts(vera));
            }
        });
    }

    [Fact]
    public void WorkloadCountsThisWeeksWorkPerMember()
    {
        Ui.Run(async () =>
        {
            using (var igor = await Session.SignIn("igor", "manager-pass-2026"))
            {
                var dialogs = new Dialogs();
                // Reloads the board, opens the workload grid and returns one member's counts after
                // the name column. It also checks that the grid lists exactly the names of the
                // team members who are not disabled, in team order.
                Func<Task<int[]>> annasRow = async () =>
                {
                    await (Task)Ui.Call(igor, "LoadBoardQuietly");
                    Form dialog = await dialogs.Open(igor, "ShowWorkload");
                    var rows = Ui.All(dialog).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>().Select(row => row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value).ToArray()).ToArray();
                    dialog.Close();
                    Assert.Equal(((D[])Ui.Get(igor, "team")).Where(person => !(bool)person["disabled"]).Select(person => person["name"]), rows.Select(row => row[0]));
                    // Skip(1) drops the name cell; Cast<int> requires every count cell to hold an
                    // int.
                    return rows.First(row => (string)row[0] == "Анна Смирнова").Skip(1).Cast<int>().ToArray();
                };
                int[] before = await annasRow();
                // Today is taken as UTC plus five hours, as in the editor tests.
                DateTime today = DateTime.UtcNow.AddHours(5).Date;
                var made = new List<D>();
                // Makes one task due today and one due eight days back, both for the same
                // assignee. Eight days back falls before the start of the current week on any
                // weekday, so that task adds only to the overdue count.
                foreach (var due in new[] { today, today.AddDays(-8) })
                    made.Add((D)(await Session.Api(igor, "tasks", new D { { "title", "Нагрузка" }, { "description", "" }, { "priority", "normal" }, { "due", due.ToString("yyyy-MM-dd") }, { "people", new[] { 3 } } }))["task"]);
                // Moves the task due today to doing, using the version from its create reply.
                await Session.Api(igor, "tasks/" + made[0]["id"] + "/status", new D { { "status", "doing" }, { "version", made[0]["version"] } });
                // In progress, overdue, due this week: one more of each.
                Assert.Equal(before.Select(count => count + 1), await annasRow());
                // Deletes the made tasks using the versions on the board that annasRow just
                // reloaded, so the version raised by the status change is the one sent.
                foreach (var task in ((D[])Ui.Get(igor, "tasks")).Where(task => made.Any(item => Equals(item["id"], task["id"]))))
                    await Session.Api(igor, "tasks/" + task["id"] + "/delete", new D { { "version", task["version"] } });
            }
        });
    }
}
