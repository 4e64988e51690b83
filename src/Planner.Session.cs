/*
 * Runs the planner's session lifecycle: on startup it restores a remembered session or shows the
 * login screen, signs in, sends JSON requests to the server, reloads the board and signs out.
 * Authenticate and RestoreSession set the shared server and cookies fields before any Api call,
 * and Api reads both when it is called. RefreshBoard uses the identity of the cookie container to
 * skip overlapping reloads of the same session. Session-expiry errors are raised as
 * SessionExpiredException and handled apart from other failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    async Task Begin()
    {
        ConnectionPanel(null);
        await RestoreSession();
    }

    async Task RestoreSession()
    {
        if (rememberedSession == null) { Login(null); return; }
        try
        {
            // An expired session is rejected before any request, so it reaches the
            // SessionExpiredException handler below.
            if (rememberedSession.ExpiresUtc <= DateTime.UtcNow) throw new SessionExpiredException();
            server = rememberedSession.Server;
            cookies = new CookieContainer();
            rememberedSession.Apply(cookies);
            profile = (Dictionary<string, object>)(await Api("session", null))["user"];
            // The form may have been closed while the request was awaited.
            if (IsDisposed) return;
            if (profile == null) throw new SessionExpiredException();
            rememberRequested = true;
            if (Convert.ToBoolean(profile["must_change"])) ChangeInitialPassword();
            else await RefreshBoard();
        }
        catch (SessionExpiredException expired) { ReportActionError(expired, this); }
        catch (Exception ex) { if (!IsDisposed) ConnectionPanel(ex.Message); }
    }

    EventHandler Action(Button button, Func<Task> action)
    {
        // The button stays disabled until the action finishes, so repeated clicks cannot start
        // overlapping runs.
        return async delegate (object sender, EventArgs args)
        {
            if (!button.Enabled) return;
            button.Enabled = false;
            try { await action(); }
            catch (Exception ex) { ReportActionError(ex, button.FindForm() ?? this); }
            finally { if (!button.IsDisposed) button.Enabled = true; }
        };
    }

    async Task Authenticate(TextBox address, TextBox login, TextBox password, CheckBox remember)
    {
        Uri newServer = null;
        if (!RememberedSession.TryServer(address.Text.Trim(), out newServer)) throw new InvalidOperationException("Введите адрес сервера вида https://planner.example.ru");
        server = newServer;
        // A fresh container drops cookies left over from an earlier server or session.
        cookies = new CookieContainer();
        string user = login.Text.Trim();
        if (user.Length == 0) throw new InvalidOperationException("Введите логин планера.");
        if (user.Contains("@")) throw new InvalidOperationException("Введите логин, который задали при создании аккаунта в планере.");
        rememberRequested = remember.Checked;
        await Api("login", new Dictionary<string, object> { { "login", user }, { "password", password.Text } });
        profile = (Dictionary<string, object>)(await Api("session", null))["user"];
        if (profile == null) throw new InvalidOperationException("Не удалось открыть сеанс. Проверьте настройки сервера.");
        try { Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)); File.WriteAllText(settingsPath, server.GetLeftPart(UriPartial.Authority)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // The session is saved here only when no password change is required. Otherwise
        // SubmitInitialPassword saves it after the change.
        if (Convert.ToBoolean(profile["must_change"])) ChangeInitialPassword();
        else { SaveRememberedSession(); await RefreshBoard(); }
    }

    async Task<Dictionary<string, object>> Api(string path, Dictionary<string, object> data = null)
    {
        Uri address = new Uri(server, "api/" + path);
        // The container is captured before the background task starts, so replacing the cookies
        // field later does not affect this request.
        CookieContainer currentCookies = cookies;
        return await Task.Run(delegate
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.CookieContainer = currentCookies;
            request.AllowAutoRedirect = false;
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.Accept = "application/json";
            // Null data sends a GET. An empty dictionary, as used by logout, still sends a POST.
            if (data != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(json.Serialize(data));
                request.Method = "POST";
                request.Headers["X-Planner-Request"] = "1";
                request.ContentType = "application/json";
                request.ContentLength = body.Length;
                try { using (Stream output = request.GetRequestStream()) { output.Write(body, 0, body.Length); } }
                catch (WebException) { throw new InvalidOperationException("Не удалось связаться с сервером. Проверьте адрес и интернет."); }
            }
            HttpWebResponse response;
            // Error statuses such as 401 still carry a response, which is read so the server's
            // JSON error text can be shown.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException failed) { response = failed.Response as HttpWebResponse; if (response == null) throw new InvalidOperationException("Не удалось связаться с сервером. Проверьте адрес и интернет."); }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                if (!response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("По этому адресу сервер планера не отвечает.");
                Dictionary<string, object> answer = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                // A 401 from login means wrong credentials, not an expired session, so it falls
                // through to the error check.
                if (response.StatusCode == HttpStatusCode.Unauthorized && path != "login") throw new SessionExpiredException();
                if (answer.ContainsKey("error")) throw new InvalidOperationException(TextOf(answer, "error"));
                return answer;
            }
        });
    }

    async Task RefreshBoard()
    {
        CookieContainer active = cookies;
        // A second refresh for the same session returns at once. A new sign-in creates a new
        // container, so its refresh can still run.
        if (object.ReferenceEquals(refreshing, active)) return;
        refreshing = active;
        // The board is drawn only if the session did not change during loading.
        try { await LoadBoard(); if (!IsDisposed && object.ReferenceEquals(cookies, active) && profile != null) DrawBoard(); }
        finally { if (object.ReferenceEquals(refreshing, active)) refreshing = null; }
    }

    async Task SubmitInitialPassword(TextBox current, TextBox password)
    {
        await Api("password", new Dictionary<string, object> { { "current", current.Text }, { "password", password.Text } });
        SaveRememberedSession();
        await RefreshBoard();
    }

    async Task SignOutFromBoard()
    {
        await SignOut();
    }

    async Task SignOut()
    {
        bool forgotten = ForgetRememberedSession();
        // The logout request captures the current server and cookies before Login is shown.
        // Forgetting the remembered session first means it is cleared even when the request fails.
        Task<Dictionary<string, object>> logout = Api("logout", new Dictionary<string, object>());
        Login(null);
        try { await logout; }
        catch (SessionExpiredException) { }
        catch (InvalidOperationException) { if (!forgotten) throw new InvalidOperationException("Не удалось удалить сохранённый вход. Проверьте подключение к серверу."); }
    }
}
