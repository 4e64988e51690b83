using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Signs in against the stand-in server (stubs/PlannerServer) the way the login screen does.
/// PLANNER_TEST_SERVER points the tests at another instance; by default they use the address
/// the login screen offers.
/// </summary>
internal static class Session
{
    public static readonly string Server = Environment.GetEnvironmentVariable("PLANNER_TEST_SERVER") ?? "https://team-planner.example/";

    public static string NewFolder()
    {
        return Path.Combine(Path.GetTempPath(), "planner-test-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>A planner on its login screen, shown, with its own preferences folder.</summary>
    public static Planner NewPlanner(string folder = null)
    {
        var planner = new Planner(folder ?? NewFolder());
        Ui.Call(planner, "Login", new object[] { null });
        planner.Show();
        return planner;
    }

    public static Task Authenticate(Planner planner, string login, string password, bool remember = false, string address = null)
    {
        return (Task)Ui.Call(planner, "Authenticate", new TextBox { Text = address ?? Server }, new TextBox { Text = login }, new TextBox { Text = password }, new CheckBox { Checked = remember });
    }

    /// <summary>A planner signed in as the given account, its board drawn.</summary>
    public static async Task<Planner> SignIn(string login, string password, string folder = null)
    {
        var planner = NewPlanner(folder);
        await Authenticate(planner, login, password);
        return planner;
    }

    public static Dictionary<string, object> Profile(Planner planner)
    {
        return (Dictionary<string, object>)Ui.Get(planner, "profile");
    }

    public static Task<Dictionary<string, object>> Api(Planner planner, string path, Dictionary<string, object> data = null)
    {
        var api = typeof(Planner).GetMethod("Api", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string), typeof(Dictionary<string, object>) }, null);
        return (Task<Dictionary<string, object>>)api.Invoke(planner, new object[] { path, data });
    }
}
