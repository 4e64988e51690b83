using System;
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheProgramsPlannerShownWithoutARememberedSessionShowsTheLoginPanel()
    {
        // The program's own constructor keeps its preferences in the user's data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Session.NewFolder());
        Ui.Run(async () =>
        {
            using (var planner = new Planner())
            {
                planner.Show();
                await Ui.Until(() => Array.IndexOf(Ui.Texts(planner), "Вход в планер") >= 0);
                Assert.Contains("Войти", Ui.Texts(planner));
            }
        });
    }
}
