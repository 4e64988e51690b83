/*
 * Drives the WinForms Planner against the test server through the account paths: a remembered
 * sign-in carried to the next start, a session that has ended either at start or while the board
 * is open, an unreachable server, a forced change of a temporary password, signing out, and the
 * shared account picking its person. session.bin in the test folder carries the sign-in from one
 * Planner to the next, so several tests check whether it exists. Account reads and fills screens
 * and catches dialog text. Relay stands between client and server on a port the test can open and
 * close, so the server can be made unreachable and then reachable again.
 */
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
    /// <summary>
    /// The notice expected on the login screen whenever a session has ended, whether at start or
    /// while the board is open.
    /// </summary>
    const string Ended = "Сеанс завершился. Войдите в планер снова.";

    [Fact]
    public void ARememberedSignInReachesTheBoardAtTheNextStart()
    {
        // The first Planner signs in with the last argument true and is disposed; the second is a
        // new Planner over the same folder, so reaching Анна's board can come only from what the
        // first left in that folder.
        string folder = Session.NewFolder();
        Ui.Run(async () =>
        {
            using (var first = Session.NewPlanner(folder)) await Session.Authenticate(first, "anna", "member-pass-2026", true);
            using (var next = await Account.Start(folder))
                await Ui.Until(() => Account.Shows(next, "Анна Смирнова · Сотрудник"));
        });
    }

    [Fact]
    public void ASessionTheServerNoLongerHoldsReturnsToTheLoginScreenWithItsNotice()
    {
        string folder = Session.NewFolder(), file = Path.Combine(folder, "session.bin");
        Ui.Run(async () =>
        {
            // Refused at the next start, and expired while the program waited: both forget the file.
            for (int expired = 0; expired < 2; expired++)
            {
                using (var first = Session.NewPlanner(folder))
                {
                    await Session.Authenticate(first, "anna", "member-pass-2026", true);
                    if (expired == 0) await Session.Api(first, "logout", new Dictionary<string, object>());
                }
                var saved = new SessionStore(file).Read(DateTime.UtcNow);
                using (var next = new Planner(folder))
                {
                    next.Show();
                    Ui.Set(next, "rememberedSession", expired == 0 ? saved : RememberedSession.Decode(saved.Server + "\n" + saved.Token + "\n" + DateTime.UtcNow.AddMinutes(-1).ToString("O")));
                    await (Task)Ui.Call(next, "Begin");
                    Assert.True(Account.Shows(next, Ended) && !File.Exists(file));
                }
            }
            // Ended while the board is open: the next request (the inbox) leads to the login screen.
            using (var planner = await Session.SignIn("anna", "member-pass-2026"))
            {
                await Session.Api(planner, "logout", new Dictionary<string, object>());
                ((Button)Ui.Get(planner, "inboxButton")).PerformClick();
                await Ui.Until(() => Account.Shows(planner, Ended));
            }
        });
    }

    [Fact]
    public void WithTheServerUnreachableTheConnectionPanelRetriesOrOffersAnotherAccount()
    {
        string folder = Session.NewFolder();
        // Binding port 0 lets the OS pick a free port; the listener is stopped at once so Relay
        // can bind that port later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Ui.Run(async () =>
        {
            // The sign-in is saved with the relay's port, so it reaches the server only while a
            // Relay is listening there; once this one is disposed, the next start cannot connect.
            using (new Relay(port))
            using (var first = Session.NewPlanner(folder))
                await Session.Authenticate(first, "anna", "member-pass-2026", true, "https://team-planner.example:" + port + "/");
            using (var planner = await Account.Start(folder))
            {
                Assert.True(Account.Shows(planner, "Не удалось связаться с сервером. Проверьте адрес и интернет."));
                // A new Relay on the same port makes the server reachable again before the retry
                // is pressed.
                using (new Relay(port))
                {
                    Ui.Find<Button>(planner, "Повторить подключение").PerformClick();
                    await Ui.Until(() => Account.Shows(planner, "Мои задачи"));
                }
            }
            // No relay is open this time, so the start fails again, and choosing another account
            // must also delete session.bin.
            using (var planner = await Account.Start(folder))
            {
                Ui.Find<Button>(planner, "Войти под другим аккаунтом").PerformClick();
                await Ui.Until(() => Account.Shows(planner, "Вход в планер"));
                Assert.False(File.Exists(Path.Combine(folder, "session.bin")));
            }
        });
    }

    [Fact]
    public void ATemporaryPasswordIsChangedBeforeTheBoardAndTheServerRefusesABadOne()
    {
        string folder = Session.NewFolder(), file = Path.Combine(folder, "session.bin");
        Ui.Run(async () =>
        {
            // finally has an admin put Олег's password back to temp-pass-2026 (member_id 4 is Олег
            // in the seed), so later runs can sign in with the temporary password whether or not
            // this test passed.
            try
            {
                using (var planner = Session.NewPlanner(folder))
                {
                    await Session.Authenticate(planner, "oleg", "temp-pass-2026", true);
                    var save = Ui.Find<Button>(planner, "Сохранить пароль");
                    // Fill sets the text boxes in screen order, here the current password and then
                    // the new one; "short" is 5 characters, under the 12 the message asks for.
                    Account.Fill(planner, "temp-pass-2026", "short");
                    Assert.Equal("Новый пароль должен быть не короче 12 символов.", await Account.Message(save));
                    // PerformClick does nothing on a disabled button, so the test waits until Save
                    // can be clicked again before the second attempt.
                    await Ui.Until(() => save.Enabled);
                    Account.Fill(planner, "not-the-temp-pass", "oleg-own-pass-2026");
                    Assert.Equal("Текущий пароль указан неверно.", await Account.Message(save));
                    Ui.Find<Button>(planner, "Выйти").PerformClick();
                    await Ui.Until(() => Account.Shows(planner, "Вход в планер"));
                    // Signing in again with the temporary password shows that neither refused
                    // attempt changed it.
                    await Session.Authenticate(planner, "oleg", "temp-pass-2026", true);
                    // The session is remembered only once the password has been changed.
                    Assert.False(File.Exists(file));
                    Account.Fill(planner, "temp-pass-2026", "oleg-own-pass-2026");
                    Ui.Find<Button>(planner, "Сохранить пароль").PerformClick();
                    await Ui.Until(() => Account.Shows(planner, "Мои задачи") && File.Exists(file));
                }
            }
            finally
            {
                using (var vera = await Session.SignIn("vera", "admin-pass-2026"))
                    await Session.Api(vera, "team/reset-member-password", new Dictionary<string, object> { { "member_id", 4 }, { "new_password", "temp-pass-2026" } });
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
                Ui.Find<Button>(planner, "Выйти").PerformClick();
                await Ui.Until(() => Account.Shows(planner, "Вход в планер"));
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
                Form chooser = null;
                // Called for each dialog. The first is the chooser: it records whether presence
                // was already running and presses Выбрать with no one selected. The second is the
                // refusal: it keeps the refusal text, closes it, selects Анна and presses Выбрать
                // again. It returns false for the first and true for the second.
                Ui.OnDialog(form =>
                {
                    if (chooser == null) presenceBefore = timer.Enabled;
                    else
                    {
                        refused = Ui.Texts(form)[0];
                        form.Close();
                        var list = Ui.All(chooser).OfType<ListBox>().First();
                        list.SelectedIndex = list.Items.IndexOf("Анна Смирнова");
                    }
                    // "Выбрать" first with nobody selected, then with Анна.
                    var choose = Ui.Find<Button>(chooser = chooser ?? form, "Выбрать");
                    // BeginInvoke queues the click on the UI thread to run after this handler
                    // returns, and the click waits until Выбрать is enabled.
                    chooser.BeginInvoke((Action)(async () => { await Ui.Until(() => choose.Enabled); choose.PerformClick(); }));
                    return refused != null;
                });
                await Session.Authenticate(planner, "team", "shared-pass-2026");
                Assert.False(presenceBefore);
                Assert.Equal("Выберите себя в списке команды.", refused);
                Assert.True(Account.Shows(planner, "Анна Смирнова · Сотрудник") && timer.Enabled);
            }
        });
    }
}

internal static class Account
{
    /// <summary>
    /// An exact match against every text on the screen; a partial string is not found.
    /// </summary>
    public static bool Shows(Control screen, string text) => Ui.Texts(screen).Contains(text);

    /// <summary>
    /// A bool sets the first CheckBox, but its position still uses up an index. For example,
    /// Fill(s, "a", true, "b") sets boxes[0] to "a", ticks the check box and sets boxes[2] to "b",
    /// leaving boxes[1] untouched.
    /// </summary>
    public static void Fill(Control screen, params object[] values)
    {
        var boxes = Ui.All(screen).OfType<TextBox>().ToArray();
        for (int i = 0; i < values.Length; i++)
            if (values[i] is bool) Ui.All(screen).OfType<CheckBox>().First().Checked = (bool)values[i];
            else boxes[i].Text = (string)values[i];
    }

    /// <summary>
    /// The handler is registered before the click so that a dialog shown during the click is
    /// caught; it keeps the dialog's first text, closes it and returns true.
    /// </summary>
    public static async Task<string> Message(Button button)
    {
        string shown = null;
        Ui.OnDialog(form => { shown = Ui.Texts(form)[0]; form.Close(); return true; });
        button.PerformClick();
        await Ui.Until(() => shown != null);
        return shown;
    }

    /// <summary>A planner started as Shown starts it: the stored session, then Begin.</summary>
    public static async Task<Planner> Start(string folder)
    {
        var planner = new Planner(folder);
        planner.Show();
        // The session file is read with the current time, the same way the client reads it at
        // start, so an expired or missing file reaches Begin unchanged.
        Ui.Set(planner, "rememberedSession", new SessionStore(Path.Combine(folder, "session.bin")).Read(DateTime.UtcNow));
        await (Task)Ui.Call(planner, "Begin");
        return planner;
    }
}

/// <summary>The test server through another port, while the relay is open.</summary>
internal sealed class Relay : IDisposable
{
    readonly TcpListener listener;
    /// <summary>
    /// Both ends of every relayed connection are kept here so Dispose can cut live connections, not
    /// only stop new ones.
    /// </summary>
    readonly List<TcpClient> open = new List<TcpClient>();

    public Relay(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        // ReuseAddress lets a new Relay bind the port right after an earlier one on that port was
        // disposed, as the unreachable-server test does.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        Task.Run(async () =>
        {
            // Runs until Dispose stops the listener; the pending accept then throws and the loop
            // ends.
            while (true)
            {
                // Each accepted client gets its own new connection to the test server's port, and
                // one Pipe copies each direction.
                TcpClient client = await listener.AcceptTcpClientAsync(), server = new TcpClient();
                await server.ConnectAsync(IPAddress.Loopback, new Uri(Session.Server).Port);
                lock (open) open.AddRange(new[] { client, server });
                Pipe(client, server);
                Pipe(server, client);
            }
        });
    }

    /// <summary>
    /// Copies until the source closes or fails, then closes the other side so the close reaches
    /// both ends. Errors are ignored, because Dispose closing sockets mid-copy makes them throw.
    /// </summary>
    static async void Pipe(TcpClient from, TcpClient to)
    {
        try { await from.GetStream().CopyToAsync(to.GetStream()); } catch (Exception) { }
        to.Close();
    }

    public void Dispose()
    {
        listener.Stop();
        lock (open) open.ForEach(client => client.Close());
    }
}
