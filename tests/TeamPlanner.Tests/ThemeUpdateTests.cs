/*
 * Checks that a theme picked in the planner is written to theme.txt in the planner's folder and
 * applied when the next Planner is built on that folder, and that an unreadable value keeps the
 * theme in force. It also checks the update path: the manual check reports a signature failure,
 * while ValidRelease and ReadReleaseFile, called by reflection, refuse a signature from another
 * key, a non-base64 signature and an oversize file. Palette.Theme is static, so the first test
 * restores it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class ThemeUpdateTests
{
    [Fact]
    public void AChosenThemeIsSavedAndReadAtTheNextStart()
    {
        string folder = Session.NewFolder();
        Ui.Run(async () =>
        {
            try
            {
                using (var planner = await Session.SignIn("anna", "member-pass-2026", folder))
                {
                    Ui.All(planner).OfType<FilterSelector>().First(item => item.AccessibleName == "Тема оформления").SelectedIndex = 2;
                    // Waits for the selector to show the new theme's name before disposing the
                    // planner.
                    await Ui.Until(() => Ui.All(planner).OfType<FilterSelector>().Any(item => item.Text == "Минимализм"));
                }
                Assert.Equal("Minimal", File.ReadAllText(Path.Combine(folder, "theme.txt")));
                // The theme is switched away first, so the next assertion can pass only if the
                // constructor read the file.
                Palette.Theme = PlannerTheme.Garden;
                new Planner(folder).Dispose();
                Assert.Equal(PlannerTheme.Minimal, Palette.Theme);
                // An unreadable file keeps the theme in force.
                File.WriteAllText(Path.Combine(folder, "theme.txt"), "7");
                new Planner(folder).Dispose();
                Assert.Equal(PlannerTheme.Minimal, Palette.Theme);
            }
            finally { Palette.Theme = PlannerTheme.Garden; }
        });
    }

    [Fact]
    public void TheManualUpdateCheckRefusesTheStandInsUnsignedManifest()
    {
        Ui.Run(async () =>
        {
            using (var planner = Session.NewPlanner())
            {
                string shown = null;
                // The handler keeps the first text of the first dialog that opens and closes it,
                // so the awaited check can finish.
                Ui.OnDialog(form => { shown = Ui.Texts(form)[0]; form.Close(); return true; });
                await (System.Threading.Tasks.Task)Ui.Call(planner, "CheckUpdates", true);
                Assert.Equal("Не удалось обновить планер. Подпись сведений об обновлении не прошла проверку.", shown);
            }
        });
    }

    [Fact]
    public void ASignatureFromAnotherKeyOrNotInBase64IsRefusedAndAnOversizeFileIsNotRead()
    {
        using (var other = new RSACryptoServiceProvider(2048))
        {
            // Signs the same fields that ValidRelease receives, joined by newlines, with a newly
            // generated key.
            string signature = Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes("2.0.0\n10\nab"), "SHA256"));
            Assert.False((bool)Ui.Call(typeof(Planner), "ValidRelease", "2.0.0", 10, "ab", signature));
        }
        Assert.False((bool)Ui.Call(typeof(Planner), "ValidRelease", "2.0.0", 10, "ab", "не подпись"));
        // Reflection wraps whatever ReadReleaseFile throws in TargetInvocationException, so the
        // test checks the inner exception.
        var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => Ui.Call(typeof(Planner), "ReadReleaseFile", "latest.json", 16));
        Assert.IsType<InvalidDataException>(error.InnerException);
    }
}
