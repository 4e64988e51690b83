// Stand-in for the planner's server ("Планер команды"), written from the client's calls. It is
// not the real server: state lives in memory and is seeded at start (State.cs); the requests under
// /api/ are answered in Api.cs; chats and update files are here.
//
// Accounts (login / password):
//   vera / admin-pass-2026    id 1 Вера Соколова, admin
//   igor / manager-pass-2026  id 2 Игорь Петров, manager
//   anna / member-pass-2026   id 3 Анна Смирнова, member
//   oleg / temp-pass-2026     id 4 Олег Кузнецов, member, temporary password (must change it)
//   team / shared-pass-2026   shared account: profile id 0 until it chooses its person
//
// HTTPS on 127.0.0.1:$PLANNER_PORT (default 443) with a self-signed certificate made at start and
// written to $PLANNER_CERT_DIR/planner.crt (default ./.cert) for `cert-sync --user`.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using D = System.Collections.Generic.Dictionary<string, object>;

var port = int.TryParse(Environment.GetEnvironmentVariable("PLANNER_PORT"), out var p) ? p : 443;
var certDir = Environment.GetEnvironmentVariable("PLANNER_CERT_DIR") ?? Path.Combine(Directory.GetCurrentDirectory(), ".cert");
var cert = MakeCertificate(certDir);
S.Seed();

// The update payload and a manifest signed with a key made here, not with the release key, so the
// client's signature check refuses it, as it should.
var payload = Encoding.ASCII.GetBytes("Planner stand-in update payload. This is not a program.\n").Concat(RandomNumberGenerator.GetBytes(256 * 1024)).ToArray();
var sha = Convert.ToHexStringLower(SHA256.HashData(payload));
using var signer = RSA.Create(3072);
var manifest = new D
{
  ["version"] = "9.9.9", ["length"] = payload.Length, ["sha256"] = sha,
  ["signature"] = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes("9.9.9\n" + payload.Length + "\n" + sha), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
};

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();

app.Map("/api/{**path}", ctx => Answer(ctx, body =>
{
  var path = (string)ctx.Request.RouteValues["path"] ?? "";
  var method = ctx.Request.Method;
  if (method != "GET" && method != "POST") throw new Fail(405, "Метод не поддерживается.");
  if (method == "POST" && ctx.Request.Headers["X-Planner-Request"] != "1") throw new Fail(403, "Запрос отклонён: нет заголовка X-Planner-Request.");
  if (path == "login") return method == "POST" ? S.Login(ctx, body) : throw new Fail(405, "Вход — только POST.");
  var s = S.Find(ctx) ?? throw new Fail(401, S.Expired);
  return S.Api(ctx, s, method, path, body);
}));

app.MapPost("/messages/messages-paginated/load-paginated-messages", ctx => Answer(ctx, b =>
{
  var s = S.Find(ctx) ?? throw new Fail(401, S.Expired);
  var chat = Chat(s, S.Str(b, "path")) ?? throw new Fail(403, "Этот чат недоступен.");
  long cursor = S.Num(b, "prevCursor");
  var search = S.Str(b, "searchWord") ?? "";
  var older = S.Messages.Where(m => m.Chat == chat.Key && (cursor <= 0 || m.Id < cursor) && m.Text.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
  var page = older.TakeLast((int)Math.Clamp(S.Num(b, "size"), 1, 200)).ToList();
  return new D
  {
    ["messages"] = page.Select(m =>
    {
      var at = m.At.ToOffset(TimeSpan.FromHours(5));
      return new D { ["id"] = m.Id, ["text"] = m.Text, ["date"] = at.ToString("dd.MM.yyyy"), ["time"] = at.ToString("HH:mm"), ["author"] = S.Name(m.Sender), ["mine"] = m.Sender == s.Uid, ["key"] = m.Key };
    }).ToList(),
    ["morePagesAvailable"] = older.Count > page.Count,
    ["nextCursor"] = page.Count > 0 ? page[0].Id : null,
  };
}));

app.MapPost("/messages/create-message", ctx => Answer(ctx, b =>
{
  var s = S.Find(ctx) ?? throw new Fail(401, S.Expired);
  if (Chat(s, S.Str(b, "path")) is not { Writable: true } chat) return new D { ["id"] = -1 };
  var text = S.Str(b, "text") ?? "";
  if (text.Trim().Length == 0 || text.Length > 2000) throw new Fail(400, "Сообщение должно быть от 1 до 2000 символов.");
  var m = new Msg { Id = ++S.NextId, Chat = chat.Key, Sender = s.Uid, Text = text, Key = S.Str(b, "key") ?? "", At = DateTimeOffset.UtcNow };
  S.Messages.Add(m);
  return new D { ["id"] = m.Id };
}));

app.MapGet("/latest.json", () => Results.Text(JsonSerializer.Serialize(manifest, Json.Options), "application/json"));
app.MapGet("/PlanerCommand.exe", () => Results.Bytes(payload, "application/octet-stream"));
app.MapFallback(ctx => Answer(ctx, _ => throw new Fail(404, "Сервер не знает такого запроса.")));

Console.WriteLine($"Planner stand-in server on https://127.0.0.1:{port}/ (certificate: {Path.Combine(certDir, "planner.crt")})");
Console.WriteLine("Accounts: vera/admin-pass-2026 (admin), igor/manager-pass-2026 (manager), anna/member-pass-2026 (member), oleg/temp-pass-2026 (member, temporary password), team/shared-pass-2026 (shared account)");
app.Run();

// Reads a JSON body (POST), runs the handler under the state lock and writes a JSON object.
static async Task Answer(HttpContext ctx, Func<JsonElement, object> handler)
{
  int code = 200; object result;
  try
  {
    JsonElement body = default;
    if (ctx.Request.Method == "POST")
    {
      using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
      body = doc.RootElement.Clone();
    }
    lock (S.Gate) result = handler(body);
  }
  catch (Fail f) { code = f.Code; result = new D { ["error"] = f.Message }; }
  catch (JsonException) { code = 400; result = new D { ["error"] = "Запрос не в формате JSON." }; }
  ctx.Response.StatusCode = code;
  ctx.Response.ContentType = "application/json; charset=utf-8";
  await ctx.Response.WriteAsync(JsonSerializer.Serialize(result, Json.Options));
}

// A chat path names a person chat or a task chat; null when the caller is not part of it.
static (string Key, bool Writable)? Chat(Session s, string path)
{
  var m = Regex.Match(path ?? "", @"^/planner/finalFrom/(person|task|task-archive)/finalTo/\1/(\d+)$");
  if (!m.Success || s.Uid == 0 || !int.TryParse(m.Groups[2].Value, out var id)) return null;
  if (m.Groups[1].Value == "person")
  {
    var other = S.U(id);
    if (other == null || id == s.Uid) return null;
    return ($"person:{Math.Min(id, s.Uid)}:{Math.Max(id, s.Uid)}", S.Active(other));
  }
  var t = S.T(id);
  if (t == null || t.Trashed || !(S.U(s.Uid)?.Role == "manager" || t.People.Contains(s.Uid) || t.CreatedBy == s.Uid)) return null;
  return ("task:" + id, m.Groups[1].Value == "task" && t.Status != "done");
}

static X509Certificate2 MakeCertificate(string dir)
{
  using var key = RSA.Create(2048);
  // The subject differs per start: cert-sync files certificates by subject hash and would drop a
  // new certificate that has the same subject as the one it replaces.
  var request = new CertificateRequest($"CN=team-planner.example, O=Planner stand-in, OU=started {DateTime.UtcNow:yyyyMMddHHmmss}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
  var san = new SubjectAlternativeNameBuilder();
  foreach (var name in new[] { "localhost", "team-planner.example", "team-planner-updates.example" }) san.AddDnsName(name);
  san.AddIpAddress(IPAddress.Loopback);
  request.CertificateExtensions.Add(san.Build());
  request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
  request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
  request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
  request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
  var now = DateTimeOffset.UtcNow;
  using var made = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
  Directory.CreateDirectory(dir);
  File.WriteAllText(Path.Combine(dir, "planner.crt"), made.ExportCertificatePem() + "\n");
  return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}

static class Json
{
  public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
