using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class AccountTests
{
    [Fact]
    public void ARememberedSignInReachesTheBoardAtTheNextStart()
    {
        string folder = Session.NewFolder();
        Ui.Run(async () =>
        {
            using (var first = Session.NewPlanner(folder)) await Session.Authenticate(first, "anna", "member-pass-2026", true);
            using (var next = await Account.Start(folder))
            {
                await Ui.Until(() => Ui.Texts(next).Contains("Мои задачи"));
                Assert.Equal("Анна Смирнова", Session.Profile(next)["name"]);
            }
        });
    }

    [Fact]
    public void ASessionTheServerNoLongerHoldsReturnsToTheLoginScreenWithItsNotice()
    {
        const string notice = "Сеанс завершился. Войдите в планер снова.";
        string folder = Session.NewFolder(), file = Path.Combine(folder, "session.bin");
        Ui.Run(async () =>
        {
            // Refused at the next start: the server has ended the remembered session.
            using (var first = Session.NewPlanner(folder))
            {
                await Session.Authenticate(first, "anna", "member-pass-2026", true);
                await Account.Api(first, "logout", new Dictionary<string, object>());
            }
            using (var next = await Account.Start(folder))
            {
                Assert.Contains(notice, Ui.Texts(next));
                Assert.False(File.Exists(file));
            }
            // Expired while the program waited: the stored copy is forgotten too.
            using (var first = Session.NewPlanner(folder)) await Session.Authenticate(first, "anna", "member-pass-2026", true);
            var store = new SessionStore(file);
            var saved = store.Read(DateTime.UtcNow);
            using (var next = new Planner(folder))
            {
                next.Show();
                Ui.Set(next, "rememberedSession", RememberedSession.Decode(saved.Server.AbsoluteUri + "\n" + saved.Token + "\n" + DateTime.UtcNow.AddMinutes(-1).ToString("O")));
                await (Task)Ui.Call(next, "Begin");
                Assert.Contains(notice, Ui.Texts(next));
                Assert.False(File.Exists(file));
            }
            // Ended while the board is open: the next request (here the inbox) leads back to the login screen.
            using (var planner = await Session.SignIn("anna", "member-pass-2026"))
            {
                await Account.Api(planner, "logout", new Dictionary<string, object>());
                ((Button)Ui.Get(planner, "inboxButton")).PerformClick();
                await Ui.Until(() => Ui.Texts(planner).Contains(notice));
                Assert.Null(Session.Profile(planner));
            }
        });
    }

    [Fact]
    public void WithTheServerUnreachableTheConnectionPanelRetriesOrOffersAnotherAccount()
    {
        string folder = Session.NewFolder();
        int port = Account.FreePort();
        string address = "https://" + new Uri(Session.Server).Host + ":" + port + "/";
        Ui.Run(async () =>
        {
            using (new Relay(port))
            using (var first = Session.NewPlanner(folder)) await Session.Authenticate(first, "anna", "member-pass-2026", true, address);
            using (var planner = await Account.Start(folder))
            {
                Assert.Contains("Не удалось связаться с сервером. Проверьте адрес и интернет.", Ui.Texts(planner));
                using (new Relay(port))
                {
                    Ui.Find<Button>(planner, "Повторить подключение").PerformClick();
                    await Ui.Until(() => Ui.Texts(planner).Contains("Мои задачи"));
                }
            }
            using (var planner = await Account.Start(folder))
            {
                Ui.Find<Button>(planner, "Войти под другим аккаунтом").PerformClick();
                await Ui.Until(() => Ui.Texts(planner).Contains("Вход в планер"));
                Assert.False(File.Exists(Path.Combine(folder, "session.bin")));
            }
        });
    }

    [Fact]
    public void ATemporaryPasswordIsChangedBeforeTheBoard()
    {
        string folder = Session.NewFolder();
        Ui.Run(async () =>
        {
            try
            {
                using (var planner = Session.NewPlanner(folder))
                {
                    await Session.Authenticate(planner, "oleg", "temp-pass-2026", true);
                    Assert.Contains("Смена временного пароля", Ui.Texts(planner));
                    // The session is remembered only once the password has been changed.
                    Assert.False(File.Exists(Path.Combine(folder, "session.bin")));
                    Account.Fill(planner, "temp-pass-2026", "oleg-own-pass-2026");
                    Ui.Find<Button>(planner, "Сохранить пароль").PerformClick();
                    await Ui.Until(() => Ui.Texts(planner).Contains("Мои задачи"));
                    Assert.True(File.Exists(Path.Combine(folder, "session.bin")));
                }
            }
            finally { await Account.ResetOleg(); }
        });
    }

    [Fact]
    public void TheTemporaryPasswordScreenShowsTheServersRefusalsAndCanSignOut()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("oleg", "temp-pass-2026"))
            {
                var save = Ui.Find<Button>(planner, "Сохранить пароль");
                Account.Fill(planner, "temp-pass-2026", "short");
                Assert.Equal("Новый пароль должен быть не короче 12 символов.", await Account.Message(save));
                await Ui.Until(() => save.Enabled);
                Account.Fill(planner, "not-the-temp-pass", "oleg-own-pass-2026");
                Assert.Equal("Текущий пароль указан неверно.", await Account.Message(save));
                Ui.Find<Button>(planner, "Выйти").PerformClick();
                await Ui.Until(() => Ui.Texts(planner).Contains("Вход в планер"));
            }
        });
    }

    [Fact]
    public void SigningOutShowsTheLoginScreenAndForgetsTheRememberedSignIn()
    {
        string folder = Session.NewFolder();
        Ui.Run(async () =>
        {
            using (var planner = Session.NewPlanner(folder))
            {
                await Session.Authenticate(planner, "anna", "member-pass-2026", true);
                Assert.True(File.Exists(Path.Combine(folder, "session.bin")));
                Ui.Find<Button>(planner, "Выйти").PerformClick();
                await Ui.Until(() => Ui.Texts(planner).Contains("Вход в планер"));
                Assert.Null(Session.Profile(planner));
                Assert.False(File.Exists(Path.Combine(folder, "session.bin")));
            }
        });
    }

    [Fact]
    public void TheSharedAccountChoosesItsPersonBeforePresenceStarts()
    {
        Ui.Run(async () =>
        {
            using (var planner = Session.NewPlanner())
            {
                var timer = (Timer)Ui.Get(planner, "presenceTimer");
                string refused = null;
                bool presenceBefore = true;
                ListBox list = null;
                Ui.OnDialog(form =>
                {
                    if (list == null)
                    {
                        // The chooser: "Выбрать" with nobody selected first.
                        presenceBefore = timer.Enabled;
                        list = Ui.All(form).OfType<ListBox>().First();
                        form.BeginInvoke((Action)(() => Ui.Find<Button>(form, "Выбрать").PerformClick()));
                        return false;
                    }
                    refused = Ui.Texts(form)[0];
                    form.Close();
                    list.SelectedIndex = list.Items.IndexOf("Анна Смирнова");
                    var choose = Ui.Find<Button>(list.FindForm(), "Выбрать");
                    list.BeginInvoke((Action)(async () => { await Ui.Until(() => choose.Enabled); choose.PerformClick(); }));
                    return true;
                });
                await Session.Authenticate(planner, "team", "shared-pass-2026");
                Assert.False(presenceBefore);
                Assert.Equal("Выберите себя в списке команды.", refused);
                Assert.Equal(3, Convert.ToInt32(Session.Profile(planner)["id"]));
                Assert.Contains("Анна Смирнова · Сотрудник", Ui.Texts(planner));
                Assert.True(timer.Enabled);
            }
        });
    }
}

/// <summary>Helpers for the account, inbox and presence tests.</summary>
internal static class Account
{
    /// <summary>Types into the screen's text boxes in order and sets its check box.</summary>
    public static void Fill(Control screen, params object[] values)
    {
        var boxes = Ui.All(screen).OfType<TextBox>().ToArray();
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] is bool) Ui.All(screen).OfType<CheckBox>().First().Checked = (bool)values[i];
            else boxes[i].Text = (string)values[i];
        }
    }

    /// <summary>Clicks and returns the message box text that the click shows (closing it).</summary>
    public static async Task<string> Message(Button button)
    {
        string shown = null;
        Ui.OnDialog(form => { shown = Ui.Texts(form)[0]; form.Close(); return true; });
        button.PerformClick();
        await Ui.Until(() => shown != null);
        return shown;
    }

    /// <summary>A planner started as the program starts: the stored session, then Begin.</summary>
    public static async Task<Planner> Start(string folder)
    {
        var planner = new Planner(folder);
        planner.Show();
        Ui.Set(planner, "rememberedSession", new SessionStore(Path.Combine(folder, "session.bin")).Read(DateTime.UtcNow));
        await (Task)Ui.Call(planner, "Begin");
        return planner;
    }

    /// <summary>The planner's own Api(path, data) (Session.Api cannot tell it from the other Api).</summary>
    public static Task<Dictionary<string, object>> Api(Planner planner, string path, Dictionary<string, object> data = null)
    {
        var api = typeof(Planner).GetMethod("Api", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string), typeof(Dictionary<string, object>) }, null);
        return (Task<Dictionary<string, object>>)api.Invoke(planner, new object[] { path, data });
    }

    public static async Task ResetOleg()
    {
        using (var vera = await Session.SignIn("vera", "admin-pass-2026"))
            await Account.Api(vera, "team/reset-member-password", new Dictionary<string, object> { { "member_id", 4 }, { "new_password", "temp-pass-2026" } });
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>The test server reached through another port, for as long as the relay is open.</summary>
internal sealed class Relay : IDisposable
{
    readonly TcpListener listener;
    readonly List<TcpClient> open = new List<TcpClient>();

    public Relay(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                var server = new TcpClient();
                await server.ConnectAsync(IPAddress.Loopback, new Uri(Session.Server).Port);
                lock (open) { open.Add(client); open.Add(server); }
                Pipe(client, server);
                Pipe(server, client);
            }
        });
    }

    static async void Pipe(TcpClient from, TcpClient to)
    {
        try { await from.GetStream().CopyToAsync(to.GetStream()); }
        catch (Exception) { }
        to.Close();
    }

    public void Dispose()
    {
        listener.Stop();
        lock (open) foreach (var client in open) client.Close();
    }
}
