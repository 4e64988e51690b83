/*
 * Signs in through the login screen and checks what is saved and refused. A successful sign-in
 * must draw the board, store the server address and, with remembering off, keep no session file.
 * Each refused sign-in must return its message, leave the profile null and re-enable the Войти
 * button.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SignInTests
{
    [Fact]
    public void SignInThroughTheLoginScreenDrawsTheBoardAndSavesTheAddress()
    {
        string folder = Session.NewFolder();
        Ui.Run(async () =>
        {
            using (var planner = Session.NewPlanner(folder))
            {
                Account.Fill(planner, Session.Server, "anna", "member-pass-2026", false);
                Ui.Find<Button>(planner, "Войти").PerformClick();
                await Ui.Until(() => Ui.Texts(planner).Contains("Мои задачи"));
                Assert.Equal("Анна Смирнова", Session.Profile(planner)["name"]);
                // server.txt keeps only the scheme, host and port that
                // GetLeftPart(UriPartial.Authority) returns, without any path.
                Assert.Equal(new Uri(Session.Server).GetLeftPart(UriPartial.Authority), File.ReadAllText(Path.Combine(folder, "server.txt")));
                // "Запомнить вход" was unticked, so nothing is kept for the next start.
                Assert.False(File.Exists(Path.Combine(folder, "session.bin")));
            }
        });
    }

    [Fact]
    public void EachRefusedSignInShowsItsMessageAndStaysOnTheLoginScreen()
    {
        // Each row gives an address, login, password and expected message. The cases are a
        // plain-http address, a blank login, an email-style login and a wrong password.
        var cases = new[]
        {
            new[] { "http://team-planner.example/", "anna", "member-pass-2026", "Введите адрес сервера вида https://planner.example.ru" },
            new[] { Session.Server, "  ", "member-pass-2026", "Введите логин планера." },
            new[] { Session.Server, "anna@example.ru", "member-pass-2026", "Введите логин, который задали при создании аккаунта в планере." },
            new[] { Session.Server, "anna", "wrong-pass", "Неверный логин или пароль." },
        };
        Ui.Run(async () =>
        {
            using (var planner = Session.NewPlanner())
            {
                foreach (var item in cases)
                {
                    // Remembering is ticked here, yet no case may sign in.
                    Account.Fill(planner, item[0], item[1], item[2], true);
                    Assert.Equal(item[3], await Account.Message(Ui.Find<Button>(planner, "Войти")));
                    await Ui.Until(() => Ui.Find<Button>(planner, "Войти").Enabled);
                    // A refused attempt leaves the profile unset.
                    Assert.Null(Session.Profile(planner));
                }
            }
        });
    }
}
