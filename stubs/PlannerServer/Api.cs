// Stand-in for the planner's server ("Планер команды"), written from the client's calls. Not the
// real server. This file: the requests under https://host/api/{path}, answered from the in-memory
// state in State.cs.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using D = System.Collections.Generic.Dictionary<string, object>;

static partial class S
{
  public const string Expired = "Сеанс завершился. Войдите снова.";
  const int PartSize = 524288;
  const string Choose = "Сначала выберите, кто вы, в общем аккаунте.", TeamOnly = "Командой управляют администратор и руководитель.";
  static readonly string[] Statuses = { "todo", "doing", "review", "done" }, Priorities = { "normal", "high", "urgent" }, Repeats = { "daily", "weekdays", "weekly", "monthly" };

  public static JsonElement? Get(JsonElement b, string k) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
  public static string Str(JsonElement b, string k) => Get(b, k) is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;
  public static long Num(JsonElement b, string k) => long.TryParse(Str(b, k), out var n) ? n : throw new Fail(400, "Нет числа в поле " + k + ".");
  static void Check(bool ok, string message, int code = 403) { if (!ok) throw new Fail(code, message); }
  static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

  public static Session Find(HttpContext ctx)
  {
    var token = ctx.Request.Cookies["planner_session"];
    if (token == null || !Sessions.TryGetValue(token, out var s)) return null;
    if (s.Expires <= DateTime.UtcNow) { Sessions.Remove(token); return null; }
    if (s.Uid != 0) LastSeen[s.Uid] = DateTime.UtcNow;
    return s;
  }

  public static object Login(HttpContext ctx, JsonElement b)
  {
    var login = (Str(b, "login") ?? "").Trim().ToLowerInvariant();
    var u = Users.FirstOrDefault(x => x.Login == login);
    Check(u != null && u.Password == Str(b, "password"), "Неверный логин или пароль.", 401);
    Check(!u.Disabled, "Администратор удалил доступ этого аккаунта.");
    var s = new Session { Token = RandomNumberGenerator.GetHexString(64, true), Account = u, Uid = u.Shared ? 0 : u.Id, Expires = DateTime.UtcNow.AddDays(7) };
    Sessions[s.Token] = s;
    if (s.Uid != 0) LastSeen[s.Uid] = DateTime.UtcNow;
    ctx.Response.Cookies.Append("planner_session", s.Token, new CookieOptions
    { Secure = true, HttpOnly = true, Path = "/", Expires = s.Expires, MaxAge = TimeSpan.FromDays(7), SameSite = SameSiteMode.Unspecified });
    return new D();
  }

  public static D Profile(Session s)
  {
    var u = s.Uid == 0 ? s.Account : U(s.Uid);
    return new D { ["id"] = s.Uid, ["name"] = u.Name, ["login"] = u.Login, ["role"] = u.Role, ["must_change"] = s.Account.MustChange };
  }
  static D Member(User u) => new() { ["id"] = u.Id, ["name"] = u.Name, ["login"] = u.Login, ["role"] = u.Role, ["disabled"] = u.Disabled };
  static D Person(int id) => new() { ["id"] = id, ["name"] = Name(id) };
  static string NextDue(Tk t)
  {
    if (!t.RepeatActive || t.Repeat == "" || !DateTime.TryParse(t.Due, out var d)) return "";
    d = t.Repeat switch { "weekly" => d.AddDays(7), "monthly" => d.AddMonths(1), _ => d.AddDays(1) };
    while (t.Repeat == "weekdays" && d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) d = d.AddDays(1);
    return Day(d);
  }
  static D TaskJson(Tk t) => new()
  {
    ["id"] = t.Id, ["title"] = t.Title, ["description"] = t.Description, ["status"] = t.Status, ["priority"] = t.Priority, ["due"] = t.Due,
    ["people"] = t.People.Select(Person).ToList(), ["version"] = t.Version,
    ["creator"] = t.CreatorName == null ? null : new D { ["role"] = t.CreatorRole, ["name"] = t.CreatorName }, ["created_by"] = t.CreatedBy,
    ["repeat_rule"] = t.Repeat, ["repeat_active"] = t.RepeatActive, ["repeat_next_due"] = NextDue(t), ["repeat_owner"] = t.RepeatOwner,
  };
  static D TaskReply(Tk t) => new() { ["task"] = TaskJson(t) };
  static D TaskCard(Tk t)
  {
    var r = TaskReply(t);
    r["people"] = t.People.ToList();
    r["comments"] = t.Comments.Select(c => new D { ["id"] = c.Id, ["name"] = Name(c.Author), ["created"] = c.Created.ToOffset(TimeSpan.FromHours(5)).ToString("o"), ["body"] = c.Body }).ToList();
    if (t.File != null) r["attachment"] = new D { ["name"] = t.FileName };
    return r;
  }
  static D Checklist(Tk t) => new() { ["revision"] = t.ChecklistRevision, ["steps"] = t.Steps.Select(x => new D { ["title"] = x.Title, ["done"] = x.Done }).ToList() };
  static D Board(Session s) => new()
  {
    ["tasks"] = Tasks.Where(t => !t.Trashed).Select(TaskJson).ToList(),
    ["team"] = Users.Where(u => !u.Shared).Select(Member).ToList(), ["assignable"] = Users.Where(Active).Select(Member).ToList(),
  };
  static List<D> Colleagues(Session s) =>
    Users.Where(u => Active(u) && u.Id != s.Uid && LastSeen.TryGetValue(u.Id, out var at) && (DateTime.UtcNow - at).TotalSeconds <= 90).Select(u => Person(u.Id)).ToList();
  static IEnumerable<Inbox> InboxOf(int uid) => InboxItems.Where(i => i.User == uid && uid != 0 && T(i.TaskId) is { Trashed: false });

  static bool Manager(Session s) => U(s.Uid)?.Role == "manager";
  static bool Admin(Session s) => U(s.Uid)?.Role == "admin";
  static void Version(Tk t, JsonElement b) => Check(Num(b, "version") == t.Version, "Задачу уже изменили. Обновите карточку и повторите.", 409);

  static void SetStatus(User me, Tk t, string status)
  {
    if (t.Status == status) return;
    AddHistory(t, me.Name, DateTimeOffset.UtcNow, new() { ["status"] = new[] { t.Status, status } }, new[] { me.Id });
    t.Status = status;
    if (status == "review") foreach (var m in Users.Where(u => Active(u) && u.Role == "manager" && u != me)) Notify(m.Id, t.Id, "review");
  }

  static void ApplyTask(User me, Tk t, JsonElement b, bool isNew)
  {
    var title = (Str(b, "title") ?? "").Trim();
    Check(title.Length > 0, "Введите название задачи.", 400);
    var priority = Str(b, "priority") ?? "normal";
    Check(Priorities.Contains(priority), "Неизвестная важность задачи.", 400);
    var due = Str(b, "due") ?? "";
    Check(due == "" || DateTime.TryParseExact(due, "yyyy-MM-dd", null, 0, out _), "Срок указан неверно.", 400);
    var people = Get(b, "people") is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray().Select(e => e.TryGetInt32(out var i) ? i : -1).Distinct().ToList() : new();
    Check(people.Count > 0, "Выберите хотя бы одного исполнителя.", 400);
    Check(people.All(i => Active(U(i))), "Этого сотрудника нельзя назначить.", 400);
    var repeat = Str(b, "repeat") ?? "";
    if (repeat != "")
    {
      Check(Repeats.Contains(repeat), "Неизвестное правило повтора.", 400);
      Check(due != "" && DateTime.Parse(due) >= Today, "Для повтора выберите сегодняшний или будущий срок.", 400);
      Check(repeat != "weekdays" || DateTime.Parse(due).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday), "Для повтора по будням выберите срок с понедельника по пятницу.", 400);
    }
    var changes = new D();
    if (!isNew && t.Due != due) changes["due"] = new[] { t.Due, due };
    if (!isNew && !t.People.Order().SequenceEqual(people.Order())) changes["people"] = new[] { t.People.ToArray(), people.ToArray() };
    if (changes.Count > 0) AddHistory(t, me.Name, DateTimeOffset.UtcNow, changes, t.People.Concat(people).Append(me.Id).Distinct());
    foreach (var p in people.Where(p => p != me.Id && !t.People.Contains(p))) Notify(p, t.Id, "assigned");
    (t.Title, t.Description, t.Priority, t.Due, t.People) = (title, Str(b, "description") ?? "", priority, due, people);
    // An edit sends no repeat rule (the editor offers it only for a new task): the series stays.
    if (repeat == "" && !isNew) return;
    if (repeat == "") (t.Repeat, t.RepeatActive, t.RepeatOwner) = ("", false, null);
    else if (repeat != t.Repeat || !t.RepeatActive) (t.Repeat, t.RepeatActive, t.RepeatOwner) = (repeat, true, t.RepeatOwner ?? me.Id);
  }

  static void EndSessions(int uid)
  {
    foreach (var k in Sessions.Where(p => p.Value.Uid == uid || p.Value.Account.Id == uid && !p.Value.Account.Shared).Select(p => p.Key).ToList()) Sessions.Remove(k);
    LastSeen.Remove(uid);
  }
  static User Target(Session s, JsonElement b, bool adminOnly)
  {
    Check(Admin(s) || !adminOnly && Manager(s), adminOnly ? "Это может сделать только администратор." : TeamOnly);
    var u = U((int)Num(b, "member_id"));
    Check(u != null, "Сотрудник не найден.", 404);
    return u;
  }

  public static object Api(HttpContext ctx, Session s, string method, string path, JsonElement b)
  {
    bool post = method == "POST";
    var me = U(s.Uid);
    Check(!s.Account.MustChange || path is "session" or "password" or "logout", "Сначала смените временный пароль.");
    switch (post, path)
    {
      case (false, "session"): return new D { ["user"] = Profile(s) };
      case (true, "logout"):
        Sessions.Remove(s.Token);
        if (!Sessions.Values.Any(x => x.Uid == s.Uid)) LastSeen.Remove(s.Uid);
        ctx.Response.Cookies.Delete("planner_session", new CookieOptions { Secure = true, HttpOnly = true, Path = "/" });
        return new D();
      case (true, "password"):
        var password = Str(b, "password") ?? "";
        Check(Str(b, "current") == s.Account.Password, "Текущий пароль указан неверно.", 400);
        Check(password.Length >= 12, "Новый пароль должен быть не короче 12 символов.", 400);
        Check(password != s.Account.Password, "Новый пароль должен отличаться от текущего.", 400);
        (s.Account.Password, s.Account.MustChange) = (password, false);
        return new D();
      case (false, "profile"):
        var board = Board(s);
        board["profile"] = Profile(s);
        board["colleagues"] = Colleagues(s);
        board["unread_inbox_count"] = InboxOf(s.Uid).Count(i => !i.Read);
        board["new_board_task_count"] = Tasks.Count(t => !t.Trashed && t.Status != "done" && t.People.Contains(s.Uid));
        board["disconnected"] = false;
        return board;
      case (false, "board"): return Board(s);
      case (true, "presence"): return new D { ["colleagues"] = Colleagues(s) };
      case (true, "choose-person"):
        Check(s.Account.Shared && s.Uid == 0, "Выбор сотрудника — только на общем аккаунте.");
        var chosen = U((int)Num(b, "member_id"));
        Check(Active(chosen), "Выберите сотрудника из списка.", 400);
        s.Uid = chosen.Id; LastSeen[s.Uid] = DateTime.UtcNow;
        return new D { ["profile"] = Profile(s) };
      case (false, "inbox"):
        var items = InboxOf(s.Uid).OrderByDescending(i => i.Seq).ToList();
        return new D
        {
          ["unread"] = items.Count(i => !i.Read),
          ["messages"] = items.Select(i => new D { ["task_id"] = i.TaskId, ["title"] = T(i.TaskId).Title, ["event"] = i.Event, ["is_read"] = i.Read, ["event_key"] = i.Key }).ToList(),
        };
      case (true, "inbox"):
        foreach (var i in InboxItems.Where(i => i.User == s.Uid && i.TaskId == Num(b, "task_id") && i.Event == Str(b, "event") && i.Key == Str(b, "event_key"))) i.Read = true;
        return new D();
      case (false, "templates"):
        return new D { ["templates"] = Templates.Select(t => new D { ["id"] = t.Id, ["title"] = t.Title, ["description"] = t.Description, ["priority"] = t.Priority }).ToList() };
      case (true, "templates"):
        if (Get(b, "remove")?.ValueKind == JsonValueKind.True) { Templates.RemoveAll(t => t.Id == Num(b, "id")); return new D(); }
        var source = T((int)Num(b, "task_id"));
        Check(source is { Trashed: false }, "Задача недоступна.", 404);
        var tpl = new Template { Id = ++NextId, Title = (Str(b, "title") ?? "").Trim(), Description = Str(b, "description") ?? "", Priority = source.Priority };
        Check(tpl.Title != "", "Введите название шаблона.", 400);
        Templates.Add(tpl);
        return new D { ["template"] = new D { ["id"] = tpl.Id, ["title"] = tpl.Title, ["description"] = tpl.Description, ["priority"] = tpl.Priority } };
      case (false, "trash"):
        return new D { ["tasks"] = Tasks.Where(t => t.Trashed && (Admin(s) || t.CreatedBy == s.Uid)).Select(t => new D { ["id"] = t.Id, ["title"] = t.Title, ["version"] = t.Version }).ToList() };
      case (false, "chat"):
        return new D
        {
          ["people"] = Users.Where(u => Active(u) && u.Id != s.Uid).Select(u => Person(u.Id)).ToList(),
          ["groups"] = Tasks.Where(t => s.Uid != 0 && !t.Trashed && (Manager(s) || t.People.Contains(s.Uid) || t.CreatedBy == s.Uid))
            .Select(t => new D { ["id"] = t.Id, ["name"] = t.Title, ["archived"] = t.Status == "done" }).ToList(),
        };
      case (true, "tasks"):
        Check(me != null, Choose);
        var created = new Tk { Id = ++NextId, CreatedBy = me.Id, CreatorRole = me.Role, CreatorName = me.Name };
        ApplyTask(me, created, b, true);
        Tasks.Add(created);
        return TaskReply(created);
      case (true, "team/create-member"):
        Check(Admin(s) || Manager(s), TeamOnly);
        string name = (Str(b, "name") ?? "").Trim(), login = (Str(b, "login") ?? "").Trim(), temporary = Str(b, "password") ?? "";
        Check(name.Length > 0, "Укажите имя сотрудника.", 400);
        Check(Regex.IsMatch(login, "^[a-z][a-z0-9._-]{1,39}$"), "Логин — латиницей, от 2 символов.", 400);
        Check(!Users.Any(u => u.Login == login), "Этот логин уже занят.", 409);
        Check(temporary.Length >= 12, "Временный пароль должен быть не короче 12 символов.", 400);
        var added = new User { Id = ++NextMember, Name = name, Login = login, Role = "member", Password = temporary, MustChange = true };
        Users.Add(added);
        return new D { ["member"] = Member(added) };
      case (true, "team/reset-member-password"):
        var target = Target(s, b, false);
        Check(target.Id != s.Uid, "Свой пароль так не сбросить.", 400);
        var reset = Str(b, "new_password") ?? "";
        Check(reset.Length >= 12, "Временный пароль должен быть не короче 12 символов.", 400);
        (target.Password, target.MustChange) = (reset, true);
        EndSessions(target.Id);
        return new D();
      case (true, "team/remove-member-access"):
      case (true, "team/erase-member"):
        var member = Target(s, b, true);
        Check(member.Id != 1, "Аккаунт основного администратора удалить нельзя.", 400);
        Check(member.Id != s.Uid, "Нельзя удалить свой собственный аккаунт.", 400);
        EndSessions(member.Id);
        if (path == "team/remove-member-access") member.Disabled = true;
        else
        {
          Users.Remove(member);
          InboxItems.RemoveAll(i => i.User == member.Id);
          foreach (var t in Tasks.Where(t => t.People.Remove(member.Id))) t.Version++;
        }
        return new D();
      case (true, "team/reset-manager-invite"):
      case (true, "team/create-manager-invite"):
        Check(Admin(s), "Приглашение руководителя создаёт только администратор.");
        if (path == "team/reset-manager-invite") { Invite = null; return new D(); }
        Check(!Users.Any(u => !u.Shared && u.Role == "manager"), "В команде уже есть руководитель.", 409);
        Invite = Hex(16);
        return new D { ["url"] = "https://team-planner.example/invite/" + Invite };
    }
    var seg = path.Split('/');
    if (seg.Length is 2 or 3 && seg[0] == "tasks" && int.TryParse(seg[1], out var id))
      return TaskApi(ctx, s, me, post, seg.Length == 3 ? seg[2] : "", T(id), b);
    throw new Fail(404, "Сервер не знает такого запроса.");
  }

  static object TaskApi(HttpContext ctx, Session s, User me, bool post, string action, Tk t, JsonElement b)
  {
    Check(t != null && (!t.Trashed || action == "restore"), "Задача недоступна.", 404);
    Check(!post || me != null, Choose);
    bool assignee = t.People.Contains(s.Uid), manager = Manager(s), admin = Admin(s);
    switch (post, action)
    {
      case (false, ""): return TaskCard(t);
      case (true, "status"):
        Version(t, b);
        var status = Str(b, "status");
        Check(Statuses.Contains(status), "Неизвестный статус задачи.", 400);
        Check(assignee || manager || admin, "Статус меняют исполнители или руководитель.");
        Check(t.Status != "review" || manager || admin, "Задача на проверке: её статус меняет руководитель.");
        if (Str(b, "attachmentUpload") is { } ticket)
        {
          var up = Uploads.GetValueOrDefault(ticket);
          Check(up != null && up.TaskId == t.Id && up.Data.Length == up.Size, "Файл загружен не полностью. Прикрепите его снова.", 400);
          (t.FileName, t.File) = (up.Name, up.Data.ToArray());
          Uploads.Remove(ticket);
        }
        SetStatus(me, t, status);
        t.Version++;
        return TaskReply(t);
      case (true, "review"):
        Version(t, b);
        Check(manager, "Принимает задачи руководитель.");
        Check(t.Status == "review", "Задача уже не на проверке.", 409);
        var accept = Str(b, "decision") == "accept";
        Check(accept || Str(b, "decision") == "return", "Неизвестное решение.", 400);
        if ((Str(b, "note") ?? "").Trim() is { Length: > 0 } note) t.Comments.Add(new Comment { Id = ++NextId, Author = me.Id, Created = DateTimeOffset.UtcNow, Body = note });
        SetStatus(me, t, accept ? "done" : "doing");
        foreach (var p in t.People.Where(p => p != me.Id)) Notify(p, t.Id, accept ? "accepted" : "returned");
        t.Version++;
        return TaskReply(t);
      case (true, "edit"):
        Version(t, b);
        Check(manager || t.CreatedBy == s.Uid, "Редактирует задачу руководитель или её автор.");
        ApplyTask(me, t, b, false);
        t.Version++;
        return TaskReply(t);
      case (true, "delete"):
      case (true, "restore"):
        Version(t, b);
        bool restore = action == "restore";
        Check(admin || t.CreatedBy == s.Uid, "Это может только автор задачи или администратор.");
        Check(t.Trashed == restore, restore ? "Задача уже восстановлена." : "Задача уже в корзине.", 409);
        AddHistory(t, me.Name, DateTimeOffset.UtcNow, new() { ["deleted"] = restore ? "restored" : "trashed" }, new[] { me.Id });
        t.Trashed = !restore;
        t.Version++;
        return new D();
      case (true, "stop-repeat"):
        Check(manager || t.RepeatOwner == s.Uid, "Повторы останавливает руководитель или их автор.");
        t.RepeatActive = false;
        t.Version++;
        return TaskReply(t);
      case (true, "comments"):
        var body = (Str(b, "body") ?? "").Trim();
        Check(body.Length > 0, "Напишите комментарий.", 400);
        var c = new Comment { Id = ++NextId, Author = me.Id, Created = DateTimeOffset.UtcNow, Body = body };
        t.Comments.Add(c);
        foreach (var u in Users.Where(u => Active(u) && u != me && Regex.IsMatch(body, "@" + Regex.Escape(u.Login) + @"(?![a-z0-9_-])"))) Notify(u.Id, t.Id, "mention", c.Id.ToString());
        return TaskCard(t);
      case (false, "checklist"): return Checklist(t);
      case (true, "checklist"):
        Check(assignee || manager, "Чек-лист меняют исполнители или руководитель.");
        Check(Num(b, "revision") == t.ChecklistRevision, "Чек-лист уже изменили. Откройте его снова.", 409);
        var steps = (Get(b, "steps") is { ValueKind: JsonValueKind.Array } arr ? arr.EnumerateArray().ToList() : new List<JsonElement>())
          .Select(e => ((Str(e, "title") ?? "").Trim(), Get(e, "done")?.ValueKind == JsonValueKind.True)).ToList();
        Check(steps.All(x => x.Item1 != ""), "У каждого пункта должно быть название.", 400);
        (t.Steps, t.ChecklistRevision) = (steps, t.ChecklistRevision + 1);
        return Checklist(t);
      case (false, "history"):
        return new D
        {
          ["changes"] = Enumerable.Reverse(t.History).Select(h => new D { ["actor"] = h.Actor, ["created"] = h.Created, ["changes"] = h.Changes }).ToList(),
          ["participants"] = t.History.SelectMany(h => h.Ids).Distinct().Select(Person).ToList(),
        };
      case (false, "mentionables"):
        return new D
        {
          ["people"] = t.People.Append(t.CreatedBy).Concat(Users.Where(u => u.Role == "manager").Select(u => u.Id)).Distinct()
            .Select(U).Where(u => Active(u) && u.Id != s.Uid).Select(u => new D { ["name"] = u.Name, ["login"] = u.Login }).ToList(),
        };
      case (false, "attachment"):
        Check(t.File != null, "У задачи нет вложения.", 404);
        var download = Hex(16);
        Downloads[download] = (t.Id, t.File);
        return new D { ["name"] = t.FileName, ["size"] = t.File.LongLength, ["ticket"] = download };
      case (false, "file-part"):
        var dl = Downloads.GetValueOrDefault(ctx.Request.Query["ticket"].ToString());
        Check(dl.Bytes != null && dl.TaskId == t.Id, "Ссылка на файл устарела. Скачайте вложение снова.", 400);
        Check(int.TryParse(ctx.Request.Query["part"], out var part) && part >= 0 && (long)part * PartSize < dl.Bytes.LongLength, "Нет такой части файла.", 400);
        return new D { ["content"] = Convert.ToBase64String(dl.Bytes, part * PartSize, (int)Math.Min(PartSize, dl.Bytes.LongLength - (long)part * PartSize)) };
      case (true, "file-start"):
        Version(t, b);
        Check(assignee || manager || admin, "Файл прикрепляют исполнители или руководитель.");
        var upload = new Upload { TaskId = t.Id, User = s.Uid, Name = Path.GetFileName((Str(b, "name") ?? "").Replace('\\', '/')), Size = Num(b, "size") };
        Check(upload.Name != "", "Укажите имя файла.", 400);
        Check(upload.Size is >= 1 and <= 52428800, "Файл должен быть от 1 байта до 50 МБ.", 400);
        var started = Hex(16);
        Uploads[started] = upload;
        return new D { ["ticket"] = started };
      case (true, "file-part"):
        var u2 = Uploads.GetValueOrDefault(Str(b, "ticket") ?? "");
        Check(u2 != null && u2.TaskId == t.Id && u2.User == s.Uid, "Загрузка не найдена. Прикрепите файл снова.", 400);
        Version(t, b);
        Check(Num(b, "part") == u2.Next && u2.Data.Length < u2.Size, "Части файла пришли не по порядку.", 400);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(Str(b, "content") ?? ""); } catch (FormatException) { bytes = null; }
        Check(bytes?.Length == Math.Min(PartSize, u2.Size - u2.Data.Length), "Часть файла повреждена.", 400);
        u2.Data.Write(bytes); u2.Next++;
        return new D();
    }
    throw new Fail(404, "Сервер не знает такого запроса.");
  }
}
