/*
 * Sends the planner's HTTP requests and turns their JSON replies into dictionaries, with helpers
 * that read, compare and normalise those dictionaries. ApiImmediate builds each request on the
 * caller's thread and runs the blocking HttpWebRequest call on the thread pool. It maps a 401 to
 * SessionExpiredException and an "error" key to InvalidOperationException, and AccessErrorsAsync
 * hands an expired session to ReportActionError. The file also draws one chat bubble, holds a chat
 * page's shared state, and has the update helpers: ReadReleaseFile downloads with a size cap,
 * ValidRelease checks a signature, and InstallRelease swaps the running file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    private sealed partial class ChatPage
    {
        /// <summary>
        /// The fields below are the shared state of one chat page: its controls, flags, cursors and
        /// the delegates its handlers call, all reached through one instance.
        /// </summary>
        public Planner planner;
        public Control page;
        public CookieContainer session;
        public bool loading;
        public bool sending;
        public bool filling;
        public bool archived;
        public bool more;
        public int pollCount;
        public int section;
        public long oldest;
        public long latest;
        public string path;
        public string lastPath;
        public string lastBody;
        public string nonce;
        public ListBox channels;
        public Label status;
        public Label title;
        public TextBox input;
        public FlowLayoutPanel history;
        public PlannerButton[] tabButtons;
        public System.Windows.Forms.Timer poller;
        public Dictionary<string, object> directory;
        public Dictionary<string, object>[] shown;
        public Dictionary<string, string> drafts;
        public Action setState;
        public Action resizeBubbles;
        public Action<Action> onPage;
        public Func<bool, Task> load;
        public Func<Task> select;
        public Func<Task> submit;
        public Func<int, Task> fill;

        internal sealed partial class MessageRequest
        {
            public ChatPage chat;
            public bool earlier;
            public string requested;
            public long cursor;

            public void ShowLoadError()
            {
                chat.status.Text = "Не удалось загрузить сообщения";
            }
        }
    }

    /// <summary>
    /// Requests a path from the site root; a null cookie container means the current session's.
    /// </summary>
    Task<object> ApiImmediate(string method, string url, CookieContainer cookies = null)
    {
        // Passes a null body, so no payload, content type or X-Planner-Request header is sent.
        return ApiImmediate(method, url, null, cookies);
    }

    async Task<object> ApiImmediate(string method, string url, Dictionary<string, object> body, CookieContainer cookies = null)
    {
        // The address, session and serialized body are fixed here, on the calling thread, before
        // the work moves to the thread pool.
        Uri address = new Uri(server, url);
        // The cookies field is read at call time, so assigning a new container later does not
        // affect this request.
        CookieContainer session = cookies ?? this.cookies;
        string payload = body == null ? null : json.Serialize(body);
        return await Task.Run(delegate
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = method;
            request.CookieContainer = session;
            // Redirects are not followed, so a redirect reply is read as it is.
            request.AllowAutoRedirect = false;
            request.Accept = "application/json";
            // Both timeouts are 12000 ms.
            request.Timeout = request.ReadWriteTimeout = 12000;
            if (payload != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(payload);
                request.ContentType = "application/json";
                request.Headers["X-Planner-Request"] = "1";
                // A failure while sending the body becomes the same user-facing message as getting
                // no reply at all.
                try { using (Stream output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length); }
                catch (WebException) { throw new InvalidOperationException("Не удалось связаться с сервером. Проверьте адрес и интернет."); }
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException failed) { response = failed.Response as HttpWebResponse; if (response == null) throw new InvalidOperationException("Не удалось связаться с сервером. Проверьте адрес и интернет."); }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // 401 is checked before parsing, so an expired session is reported even when its
                // body is not JSON.
                if (response.StatusCode == HttpStatusCode.Unauthorized) throw new SessionExpiredException();
                object answer = json.DeserializeObject(reader.ReadToEnd());
                Dictionary<string, object> map = answer as Dictionary<string, object>;
                // A JSON object with an "error" key becomes an exception carrying that text; lists
                // and other values are returned as they are.
                if (map != null && map.ContainsKey("error")) throw new InvalidOperationException(TextOf(map, "error"));
                return answer;
            }
        });
    }

    /// <summary>
    /// Always uses the current session's cookies.
    /// </summary>
    Task<object> Api(string method, string url, Dictionary<string, object> body = null)
    {
        return ApiImmediate(method, url, body);
    }

    /// <summary>
    /// A reply that is not an object means the named step failed.
    /// </summary>
    static object Response(string label, object reply)
    {
        if (!(reply is Dictionary<string, object>)) throw new InvalidOperationException(label + ": сервер вернул неожиданный ответ.");
        return reply;
    }

    static Dictionary<string, object> Map(object value)
    {
        // A value that is not a Dictionary<string, object> throws InvalidCastException; null comes
        // back as null.
        return (Dictionary<string, object>)value;
    }

    /// <summary>
    /// Resolves the server's name first, so a lost network fails fast with its own message.
    /// </summary>
    Task Warm()
    {
        // The returned task faults when the host name cannot be resolved.
        return Dns.GetHostAddressesAsync(server.DnsSafeHost);
    }

    static bool Yes(Dictionary<string, object> data, string key)
    {
        object value;
        // A missing key or a null value gives false; 1 or "true" give true, 0 gives false, and
        // text such as "yes" throws FormatException.
        return data.TryGetValue(key, out value) && value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    }

    static long ToLong(object value, long fallback = 0)
    {
        // Null gives the fallback; "42" gives 42 and 3.6 rounds to 4.
        return value == null ? fallback : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With a code, the key holds a list and only its entries with that "code" are compared.
    /// </summary>
    bool Same(Dictionary<string, object> before, Dictionary<string, object> after, string key, string code = null)
    {
        // Without a code the raw value is compared, so a key missing on both sides compares equal,
        // because both sides are null.
        Func<Dictionary<string, object>, object> value = delegate(Dictionary<string, object> side)
        {
            object found;
            if (!side.TryGetValue(key, out found) || found == null || code == null) return found;
            // Keeps, in order, only the list entries whose "code" text equals code; with code "a"
            // on [{code: a}, {code: b}] only the first entry is compared.
            return ((IEnumerable)found).OfType<Dictionary<string, object>>().Where(item => OptionalText(item, "code") == code).ToArray();
        };
        // Both sides go through NormalJson, so key order inside objects does not matter, but list
        // order does.
        return NormalJson(value(before)) == NormalJson(value(after));
    }

    static string DateLabel(long start, long end)
    {
        // Unix seconds are shifted by five hours and printed as day.month.year with the Russian
        // culture.
        Func<long, string> day = seconds => new DateTime(1970, 1, 1).AddSeconds(seconds).AddHours(5).ToString("dd.MM.yyyy", Russian);
        if (start == 0 && end == 0) return "без срока";
        // Both zero gives the no-deadline text; a zero end, or equal ends, gives one day;
        // otherwise both days are joined by a dash.
        return start == end || end == 0 ? day(start) : day(start) + " — " + day(end);
    }

    /// <summary>
    /// Objects are written with their keys in ordinal order, so equal content gives equal text.
    /// </summary>
    string NormalJson(object value)
    {
        return json.Serialize(Sorted(value));
    }

    static object Sorted(object value)
    {
        Dictionary<string, object> map = value as Dictionary<string, object>;
        // Dictionaries are rebuilt recursively in ordinal key order; {"b":1,"a":{"d":2,"c":3}}
        // becomes {"a":{"c":3,"d":2},"b":1}.
        if (map != null) return new SortedDictionary<string, object>(map.ToDictionary(pair => pair.Key, pair => Sorted(pair.Value)), StringComparer.Ordinal);
        // Other enumerables, strings excepted, become arrays with each item sorted; their order is
        // kept.
        if (value is IEnumerable && !(value is string)) return ((IEnumerable)value).Cast<object>().Select(Sorted).ToArray();
        return value;
    }

    /// <summary>
    /// The chip colour of a chat section, as a hex string.
    /// </summary>
    static string ChipColor(string section)
    {
        // Any section other than the two named ones gets the accent colour.
        return System.Drawing.ColorTranslator.ToHtml(section == "Архив" ? Palette.Faint : section == "Задачи" ? Palette.StatusTone(1) : Palette.Accent);
    }

    static Dictionary<string, object> ValueOfMap(Dictionary<string, object> data, string key)
    {
        // Throws KeyNotFoundException when the key is missing and InvalidCastException when its
        // value is not an object.
        return (Dictionary<string, object>)data[key];
    }

    /// <summary>
    /// One message, under its day's heading when it opens a new day.
    /// </summary>
    Control Bubble(Dictionary<string, object> row, bool newDay)
    {
        // Own messages get the wash background, a left margin of 40 that sets them further right,
        // and a fixed label in place of the author's name.
        bool mine = Yes(row, "mine");
        var item = Stack(0);
        if (newDay) item.Controls.Add(StyledLabel(TextOf(row, "date"), Palette.SmallStrong, Palette.Muted, new Padding(0, 4, 0, 6)));
        var bubble = new Surface(mine ? Palette.AccentWash : Palette.White, Palette.Border, 11)
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 8, 10, 8), Margin = new Padding(mine ? 40 : 0, 0, 0, 0)
        };
        var lines = Stack(0);
        lines.Controls.Add(StyledLabel((mine ? "Вы" : TextOf(row, "author")) + " · " + TextOf(row, "time"), Palette.SmallStrong, Palette.Accent, new Padding(0)));
        var text = StyledLabel(TextOf(row, "text"), Palette.Small, Palette.Ink, new Padding(0, 3, 0, 0));
        // The width is capped at 480 with no height cap, so long text wraps and the bubble grows
        // downward.
        text.MaximumSize = new System.Drawing.Size(480, 0);
        lines.Controls.Add(text);
        // Stacks only grow by default; these fit their text.
        item.AutoSizeMode = lines.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        bubble.Controls.Add(lines);
        item.Controls.Add(bubble);
        return item;
    }

    /// <summary>
    /// An expired session goes to the login screen; other errors reach the caller.
    /// </summary>
    async Task AccessErrorsAsync(Func<Task> action)
    {
        // Any other exception propagates through the returned task.
        try { await action(); }
        catch (SessionExpiredException expired) { ReportActionError(expired, this); }
    }

    /// <summary>
    /// True while the history is shorter than the view, so an earlier page would still fit.
    /// </summary>
    static bool HistoryShorterThanView(FlowLayoutPanel scroller)
    {
        // Reads the vertical scrollbar's visibility: no scrollbar means the history does not fill
        // the view.
        return !scroller.VerticalScroll.Visible;
    }

    static byte[] ReadReleaseFile(string name, int limit)
    {
        // The name is resolved against UpdateOrigin; both timeouts are 30000 ms.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(UpdateOrigin), name));
        request.Timeout = request.ReadWriteTimeout = 30000;
        using (WebResponse response = request.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (MemoryStream output = new MemoryStream())
        {
            // With a limit of 100000, the first 81920-byte chunk is kept, and a second full chunk
            // (163840 in total) throws before it is written.
            byte[] buffer = new byte[81920];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Reading is refused once the next chunk would pass the limit, so a larger file
                // is not downloaded whole.
                if (output.Length + read > limit) throw new InvalidDataException("Файл обновления больше допустимого размера.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// The signature is RSA PKCS#1 v1.5 with SHA-256 over "version\nlength\nsha256", checked
    /// against ReleasePublicKey.
    /// </summary>
    static bool ValidRelease(string version, int length, string sha, string signature)
    {
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // A key or signature that is not valid Base64 throws FormatException and a bad key
                // blob throws CryptographicException; both return false below, as a mismatch does.
                rsa.ImportCspBlob(Convert.FromBase64String(ReleasePublicKey));
                // The length is written with the invariant culture so the signed text does not
                // depend on the machine's number format.
                byte[] signed = Encoding.UTF8.GetBytes(version + "\n" + length.ToString(CultureInfo.InvariantCulture) + "\n" + sha);
                return rsa.VerifyData(signed, "SHA256", Convert.FromBase64String(signature));
            }
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// The running file is moved aside, the new one takes its name, and the new program starts.
    /// </summary>
    static void InstallRelease(byte[] bytes)
    {
        // Works on the file of the running assembly.
        string current = typeof(Planner).Assembly.Location;
        string staged = current + ".new", previous = current + ".old";
        File.WriteAllBytes(staged, bytes);
        // The old copy goes first because File.Move throws when its target exists; File.Delete
        // does nothing when the file is missing.
        File.Delete(previous);
        File.Move(current, previous);
        File.Move(staged, current);
        // Starts the replaced file; nothing here ends the running process.
        Process.Start(current);
    }
}
