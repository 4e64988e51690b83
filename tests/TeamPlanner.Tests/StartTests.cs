using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void ANewPlannerShownWithoutARememberedSessionShowsTheLoginPanel()
    {
        string folder = Path.Combine(Path.GetTempPath(), "planner-start-" + System.Guid.NewGuid().ToString("N"));
        Ui.Run(async () =>
        {
            using (var planner = new Planner(folder))
            {
                // The Shown handler is the public constructor's; the internal one leaves it to the caller.
                Ui.Call(planner, "Login", new object[] { null });
                planner.Show();
                await Ui.Until(() => planner.Controls.Count > 0);
                var labels = planner.Controls[0].Controls.Cast<Control>().SelectMany(Descendants).OfType<Label>().Select(label => label.Text);
                Assert.Contains("Вход в планер", labels);
            }
        });
    }

    static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
    {
        yield return control;
        foreach (Control child in control.Controls)
            foreach (Control item in Descendants(child)) yield return item;
    }
}
