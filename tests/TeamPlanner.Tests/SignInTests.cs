using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SignInTests
{
    [Fact]
    public void SignInDrawsTheBoardAndSavesTheAddress()
    {
        string folder = Session.NewFolder();
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("anna", "member-pass-2026", folder))
            {
                Assert.Equal("Анна Смирнова", Session.Profile(planner)["name"]);
                Assert.Contains("Мои задачи", Ui.Texts(planner));
                Assert.Equal(new Uri(Session.Server).GetLeftPart(UriPartial.Authority), File.ReadAllText(Path.Combine(folder, "server.txt")));
            }
        });
    }

    [Fact]
    public void ErrorBoxTest()
    {
        Ui.Run(async () =>
        {
            using (var planner = Session.NewPlanner())
            {
                string shown = null;
                Ui.OnDialog(form => { shown = string.Join("|", Ui.Texts(form)); form.Close(); return true; });
                Ui.Find<Button>(planner, "Войти").PerformClick();
                await Ui.Until(() => shown != null);
                Assert.Contains("Введите логин планера.", shown);
            }
        });
    }
}
