/*
 * Holds a server, a 64-character lowercase hex token and an expiry for the planner_session cookie.
 * The private constructor means instances come only from Capture and Decode, and both validate the
 * server and the token. Apply writes the session back into a CookieContainer, and Encode and
 * Decode give the three-line text that SessionStore encrypts.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

internal sealed class RememberedSession {
    public const string CookieName = "planner_session";
    private const int SessionDays = 7;
    private static readonly Regex TokenPattern = new Regex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant);

    public Uri Server { get; private set; }
    public string Token { get; private set; }
    public DateTime ExpiresUtc { get; private set; }

    private RememberedSession(Uri server, string token, DateTime expiresUtc) {
        Server = server;
        Token = token;
        ExpiresUtc = expiresUtc;
    }

    /// <summary>
    /// Accepts only absolute https addresses at the root path, with no query, fragment or user
    /// info.
    /// </summary>
    public static bool TryServer(string value, out Uri uri) {
        return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme == Uri.UriSchemeHttps && uri.AbsolutePath == "/" &&
            uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
            uri.UserInfo.Length == 0 && uri.Host.Length > 0;
    }

    public static RememberedSession Capture(Uri server, CookieContainer cookies, DateTime nowUtc) {
        Cookie cookie = cookies.GetCookies(server)[CookieName];
        if (cookie == null || !cookie.Secure || !TokenPattern.IsMatch(cookie.Value)) return null;
        // The expiry is the earlier of seven days from now and the cookie's own expiry. A cookie
        // due in 2 days keeps its 2 days, one due in 30 is capped at 7, and MinValue, meaning no
        // expiry, leaves the cap.
        DateTime expires = nowUtc.AddDays(SessionDays);
        if (cookie.Expires != DateTime.MinValue && cookie.Expires.ToUniversalTime() < expires) {
            expires = cookie.Expires.ToUniversalTime();
        }
        return expires > nowUtc ? new RememberedSession(server, cookie.Value, expires) : null;
    }

    public void Apply(CookieContainer cookies) {
        cookies.Add(Server, new Cookie(CookieName, Token, "/") {
            Secure = true,
            HttpOnly = true,
            Expires = ExpiresUtc
        });
    }

    public bool Matches(RememberedSession other) {
        return other != null && Server.Equals(other.Server) &&
            string.Equals(Token, other.Token, StringComparison.Ordinal);
    }

    /// <summary>
    /// Newlines are safe separators because the token pattern allows none; "O" format round-trips
    /// the exact instant.
    /// </summary>
    public string Encode() {
        return Server.AbsoluteUri + "\n" + Token + "\n" +
            ExpiresUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static RememberedSession Decode(string payload) {
        // Anything other than exactly three valid lines yields null rather than an exception.
        string[] lines = payload.Split(new[] { '\n' });
        Uri server;
        DateTime expires;
        if (lines.Length != 3 || !TryServer(lines[0], out server) ||
            !TokenPattern.IsMatch(lines[1]) ||
            !DateTime.TryParseExact(lines[2], "O",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out expires)) return null;
        return new RememberedSession(server, lines[1], expires.ToUniversalTime());
    }
}
