// Stand-in for the planner's server ("Планер команды"), written from the client's calls
// (shared/PROTOCOL.md and the client code). Not the real server. This file: dialect A,
// https://host/api/{path}, answered from the in-memory state in State.cs.
using System.Text.Json;
using System.Text.RegularExpressions;
using D = System.Collections.Generic.Dictionary<string, object>;

static partial class S
{
    public const string Expired = "Сеанс завершился. Войдите снова.";
    const string Stale = "Задачу уже изменили. Обновите карточку и повторите.";
    public const int PartSize = 524288;
    const long MaxFile = 52428800;
    static readonly string[] Statuses = { "todo", "doing", "review", "done" }, Priorities = { "normal", "high", "urgent" }, Repeats = { "daily", "weekdays", "weekly", "monthly" };

    // ---- body helpers ----
    static JsonElement? Get(JsonElement b, string k) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
    static string Str(JsonElement b, string k) => Get(b, k) is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;
    static long Num(JsonElement b, string k)
    {
        var v = Get(b, k) ?? throw new Fail(400, "Неверный запрос: нет поля " + k + ".");
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out n)) return n;
        throw new Fail(400, "Неверный запрос: поле " + k + " должно быть числом.");
    }
    static bool Flag(JsonElement b, string k) => Get(b, k) is { } v && v.ValueKind == JsonValueKind.True;

    // ---- records ----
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
        d = t.Repeat switch { "daily" => d.AddDays(1), "weekly" => d.AddDays(7), "monthly" => d.AddMonths(1), _ => d.AddDays(1) };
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
    static List<D> Team() => Users.Where(u => !u.Shared).Select(Member).ToList();
    static List<D> Assignable() => Users.Where(Active).Select(Member).ToList();
    static List<D> BoardTasks() => Tasks.Where(t => !t.Trashed).Select(TaskJson).ToList();
    static List<D> Colleagues(Session s) => Users.Where(u => Active(u) && u.Id != s.Uid && LastSeen.TryGetValue(u.Id, out var at) && (DateTime.UtcNow - at).TotalSeconds <= 90)
        .Select(u => Person(u.Id)).ToList();
    static IEnumerable<Inbox> InboxOf(int uid) => InboxItems.Where(i => i.User == uid && uid != 0 && T(i.TaskId) is { Trashed: false });

    static D TaskCard(Tk t)
    {
        var r = new D
        {
            ["task"] = TaskJson(t), ["people"] = t.People.ToList(),
            ["comments"] = t.Comments.Select(c => new D { ["id"] = c.Id, ["name"] = Name(c.Author), ["created"] = c.Created.ToOffset(TimeSpan.FromHours(5)).ToString("o"), ["body"] = c.Body }).ToList(),
        };
        if (t.File != null) r["attachment"] = new D { ["name"] = t.FileName };
        return r;
    }

    // ---- rules ----
    static bool Manager(Session s) => s.Uid != 0 && U(s.Uid)?.Role == "manager";
    static bool Admin(Session s) => s.Uid != 0 && U(s.Uid)?.Role == "admin";
    static void Check(bool ok, string message, int code = 403) { if (!ok) throw new Fail(code, message); }
    static void Version(Tk t, JsonElement b) { if (Num(b, "version") != t.Version) throw new Fail(409, Stale); }
    static void Change(Tk t) => t.Version++;
    static void Person0(Session s) => Check(s.Uid != 0, "Сначала выберите, кто вы, в общем аккаунте.");

    static void SetStatus(Session s, Tk t, string status)
    {
        if (t.Status == status) return;
        var me = U(s.Uid);
        AddHistory(t, me.Name, DateTimeOffset.UtcNow, new() { ["status"] = new[] { t.Status, status } }, new[] { me.Id });
        t.Status = status;
        if (status == "review") foreach (var m in Users.Where(u => Active(u) && u.Role == "manager" && u.Id != s.Uid)) Notify(m.Id, t.Id, "review");
        if (status == "done" && t.RepeatActive && NextDue(t) != "")
        {
            // A done repeating task hands its series on to the next occurrence.
            var next = new Tk { Id = ++NextId, Title = t.Title, Description = t.Description, Priority = t.Priority, Due = NextDue(t), CreatedBy = t.CreatedBy,
                CreatorRole = t.CreatorRole, CreatorName = t.CreatorName, Repeat = t.Repeat, RepeatActive = true, RepeatOwner = t.RepeatOwner };
            next.People.AddRange(t.People);
            t.RepeatActive = false;
            Tasks.Add(next);
            foreach (var p in next.People.Where(p => p != s.Uid)) Notify(p, next.Id, "assigned");
        }
    }

    static List<int> ReadPeople(JsonElement b)
    {
        var v = Get(b, "people");
        var ids = v is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray().Select(e => e.TryGetInt32(out var i) ? i : -1).Distinct().ToList() : new List<int>();
        Check(ids.Count > 0, "Выберите хотя бы одного исполнителя.", 400);
        Check(ids.All(i => Active(U(i))), "Этого сотрудника нельзя назначить исполнителем.", 400);
        return ids;
    }

    static void ApplyTask(Session s, Tk t, JsonElement b, bool isNew)
    {
        var title = (Str(b, "title") ?? "").Trim();
        Check(title.Length > 0, "Введите название задачи.", 400);
        Check(title.Length <= 200, "Название задачи длиннее 200 символов.", 400);
        var description = Str(b, "description") ?? "";
        Check(description.Length <= 5000, "Описание длиннее 5000 символов.", 400);
        var priority = Str(b, "priority") ?? "normal";
        Check(Priorities.Contains(priority), "Неизвестная важность задачи.", 400);
        var due = Str(b, "due") ?? "";
        Check(due == "" || DateTime.TryParseExact(due, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _), "Срок указан неверно.", 400);
        var people = ReadPeople(b);
        var repeat = Str(b, "repeat") ?? "";
        if (repeat != "")
        {
            Check(Repeats.Contains(repeat), "Неизвестное правило повтора.", 400);
            Check(due != "" && DateTime.Parse(due) >= Today, "Для повтора выберите сегодняшний или будущий срок.", 400);
            Check(repeat != "weekdays" || DateTime.Parse(due).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday), "Для повтора по будням выберите срок с понедельника по пятницу.", 400);
        }
        var me = U(s.Uid);
        var changes = new Dictionary<string, object>();
        if (!isNew && t.Due != due) changes["due"] = new[] { t.Due, due };
        if (!isNew && !t.People.OrderBy(i => i).SequenceEqual(people.OrderBy(i => i))) changes["people"] = new[] { t.People.ToArray(), people.ToArray() };
        if (changes.Count > 0) AddHistory(t, me.Name, DateTimeOffset.UtcNow, changes, t.People.Concat(people).Append(me.Id).Distinct());
        foreach (var p in people.Where(p => p != s.Uid && !t.People.Contains(p))) Notify(p, t.Id, "assigned");
        if (!isNew && t.Due != due) foreach (var p in people.Where(p => p != s.Uid && t.People.Contains(p))) Notify(p, t.Id, "due");
        t.Title = title; t.Description = description; t.Priority = priority; t.Due = due; t.People = people;
        if (repeat == "") { t.Repeat = ""; t.RepeatActive = false; t.RepeatOwner = null; }
        else if (repeat != t.Repeat || !t.RepeatActive) { t.Repeat = repeat; t.RepeatActive = true; t.RepeatOwner = isNew ? s.Uid : t.RepeatOwner ?? s.Uid; }
    }

    static void EndSessions(int uid)
    {
        foreach (var k in Sessions.Where(p => p.Value.Uid == uid || p.Value.Account.Id == uid && !p.Value.Account.Shared).Select(p => p.Key).ToList()) Sessions.Remove(k);
        LastSeen.Remove(uid);
    }
    static User Target(Session s, JsonElement b, bool adminOnly)
    {
        Check(adminOnly ? Admin(s) : Admin(s) || Manager(s), adminOnly ? "Это может сделать только администратор." : "Управлять командой может только администратор или руководитель.");
        var u = U((int)Num(b, "member_id"));
        Check(u != null, "Сотрудник не найден.", 404);
        return u;
    }

    // ---- sessions ----
    public static Session Find(HttpContext ctx)
    {
        var token = ctx.Request.Cookies["planner_session"];
        if (token == null || !Sessions.TryGetValue(token, out var s)) return null;
        if (s.Expires > DateTime.UtcNow) { if (s.Uid != 0) LastSeen[s.Uid] = DateTime.UtcNow; return s; }
        Sessions.Remove(token);
        return null;
    }
    public static object Login(HttpContext ctx, JsonElement b)
    {
        string login = (Str(b, "login") ?? "").Trim().ToLowerInvariant(), password = Str(b, "password") ?? "";
        var u = Users.FirstOrDefault(x => x.Login == login);
        Check(u != null && u.Password == password, "Неверный логин или пароль.", 401);
        Check(!u.Disabled, "Администратор удалил доступ этого аккаунта.");
        var s = new Session { Token = System.Security.Cryptography.RandomNumberGenerator.GetHexString(64, true), Account = u, Uid = u.Shared ? 0 : u.Id, Expires = DateTime.UtcNow.AddDays(7) };
        Sessions[s.Token] = s;
        if (s.Uid != 0) LastSeen[s.Uid] = DateTime.UtcNow;
        ctx.Response.Cookies.Append("planner_session", s.Token, new CookieOptions
        { Secure = true, HttpOnly = true, Path = "/", Expires = s.Expires, MaxAge = TimeSpan.FromDays(7), SameSite = SameSiteMode.Unspecified });
        return new D();
    }

    // ---- dispatcher ----
    public static object Api(HttpContext ctx, Session s, string method, string path, JsonElement b)
    {
        bool post = method == "POST";
        var me = s.Uid == 0 ? null : U(s.Uid);
        if (s.Account.MustChange && path is not ("session" or "password" or "logout")) throw new Fail(403, "Сначала смените временный пароль.");
        switch (post, path)
        {
            case (false, "session"): return new D { ["user"] = Profile(s) };
            case (true, "logout"):
                Sessions.Remove(s.Token);
                if (!Sessions.Values.Any(x => x.Uid == s.Uid)) LastSeen.Remove(s.Uid);
                ctx.Response.Cookies.Delete("planner_session", new CookieOptions { Secure = true, HttpOnly = true, Path = "/" });
                return new D();
            case (true, "password"):
            {
                var password = Str(b, "password") ?? "";
                Check(Str(b, "current") == s.Account.Password, "Текущий пароль указан неверно.", 400);
                Check(password.Length >= 12, "Новый пароль должен быть не короче 12 символов.", 400);
                Check(password != s.Account.Password, "Новый пароль должен отличаться от текущего.", 400);
                s.Account.Password = password; s.Account.MustChange = false;
                return new D();
            }
            case (false, "profile"):
                return new D
                {
                    ["profile"] = Profile(s), ["tasks"] = BoardTasks(), ["team"] = Team(), ["colleagues"] = Colleagues(s), ["assignable"] = Assignable(),
                    ["unread_inbox_count"] = InboxOf(s.Uid).Count(i => !i.Read),
                    ["new_board_task_count"] = Tasks.Count(t => !t.Trashed && t.Status != "done" && t.People.Contains(s.Uid)), ["disconnected"] = false,
                };
            case (false, "board"): return new D { ["tasks"] = BoardTasks(), ["team"] = Team(), ["assignable"] = Assignable() };
            case (true, "presence"): return new D { ["colleagues"] = Colleagues(s) };
            case (true, "choose-person"):
            {
                Check(s.Account.Shared && s.Uid == 0, "Сотрудника выбирают только на общем аккаунте, один раз за сеанс.");
                var u = U((int)Num(b, "member_id"));
                Check(Active(u), "Выберите сотрудника из списка.", 400);
                s.Uid = u.Id; LastSeen[u.Id] = DateTime.UtcNow;
                return new D { ["profile"] = Profile(s) };
            }
            case (false, "inbox"):
            {
                var items = InboxOf(s.Uid).OrderByDescending(i => i.Seq).ToList();
                return new D
                {
                    ["unread"] = items.Count(i => !i.Read),
                    ["messages"] = items.Select(i => new D { ["task_id"] = i.TaskId, ["title"] = T(i.TaskId).Title, ["event"] = i.Event, ["is_read"] = i.Read, ["event_key"] = i.Key }).ToList(),
                };
            }
            case (true, "inbox"):
            {
                int task = (int)Num(b, "task_id"); string ev = Str(b, "event"), key = Str(b, "event_key");
                foreach (var i in InboxItems.Where(i => i.User == s.Uid && i.TaskId == task && i.Event == ev && i.Key == key)) i.Read = true;
                return new D();
            }
            case (false, "templates"):
                return new D { ["templates"] = Templates.Select(t => new D { ["id"] = t.Id, ["title"] = t.Title, ["description"] = t.Description, ["priority"] = t.Priority }).ToList() };
            case (true, "templates"):
            {
                if (Flag(b, "remove"))
                {
                    Check(Templates.RemoveAll(t => t.Id == Num(b, "id")) > 0, "Шаблон уже удалён.", 404);
                    return new D();
                }
                var task = T((int)Num(b, "task_id"));
                Check(task != null && !task.Trashed, "Задача недоступна.", 404);
                var title = (Str(b, "title") ?? "").Trim();
                Check(title.Length > 0, "Введите название шаблона.", 400);
                var tpl = new Template { Id = ++NextId, Title = title, Description = Str(b, "description") ?? "", Priority = task.Priority };
                Templates.Add(tpl);
                return new D { ["template"] = new D { ["id"] = tpl.Id, ["title"] = tpl.Title, ["description"] = tpl.Description, ["priority"] = tpl.Priority } };
            }
            case (false, "trash"):
                return new D { ["tasks"] = Tasks.Where(t => t.Trashed && (Admin(s) || t.CreatedBy == s.Uid)).Select(t => new D { ["id"] = t.Id, ["title"] = t.Title, ["version"] = t.Version }).ToList() };
            case (false, "chat"):
                return new D
                {
                    ["people"] = Users.Where(u => Active(u) && u.Id != s.Uid).Select(u => Person(u.Id)).ToList(),
                    ["groups"] = Tasks.Where(t => !t.Trashed && (Manager(s) || t.People.Contains(s.Uid) || t.CreatedBy == s.Uid) && s.Uid != 0)
                        .Select(t => new D { ["id"] = t.Id, ["name"] = t.Title, ["archived"] = t.Status == "done" }).ToList(),
                };
            case (true, "tasks"):
            {
                Person0(s);
                var t = new Tk { Id = ++NextId, CreatedBy = me.Id, CreatorRole = me.Role, CreatorName = me.Name };
                ApplyTask(s, t, b, true);
                Tasks.Add(t);
                return new D { ["task"] = TaskJson(t) };
            }
            case (true, "team/create-member"):
            {
                Check(Admin(s) || Manager(s), "Управлять командой может только администратор или руководитель.");
                string name = (Str(b, "name") ?? "").Trim(), login = (Str(b, "login") ?? "").Trim(), password = Str(b, "password") ?? "";
                Check(name.Length > 0 && name.Length <= 80, "Укажите имя сотрудника (до 80 символов).", 400);
                Check(Regex.IsMatch(login, "^[a-z][a-z0-9._-]{1,39}$"), "Логин — латинские строчные буквы, цифры, точка, дефис или подчёркивание, от 2 символов.", 400);
                Check(!Users.Any(u => u.Login == login), "Этот логин уже занят.", 409);
                Check(password.Length >= 12, "Временный пароль должен быть не короче 12 символов.", 400);
                var u = new User { Id = ++NextMember, Name = name, Login = login, Role = "member", Password = password, MustChange = true };
                Users.Add(u);
                return new D { ["member"] = Member(u) };
            }
            case (true, "team/reset-member-password"):
            {
                var u = Target(s, b, false);
                Check(u.Id != s.Uid, "Свой пароль меняйте через вход с текущим паролем.", 400);
                Check(!u.Disabled, "Доступ этого аккаунта удалён.", 400);
                Check(u.Role != "admin" || Admin(s), "Пароль администратора может сбросить только администратор.");
                var password = Str(b, "new_password") ?? "";
                Check(password.Length >= 12, "Временный пароль должен быть не короче 12 символов.", 400);
                u.Password = password; u.MustChange = true;
                EndSessions(u.Id);
                return new D();
            }
            case (true, "team/remove-member-access"):
            case (true, "team/erase-member"):
            {
                var u = Target(s, b, true);
                Check(u.Id != 1, "Аккаунт основного администратора удалить нельзя.", 400);
                Check(u.Id != s.Uid, "Нельзя удалить свой собственный аккаунт.", 400);
                EndSessions(u.Id);
                if (path == "team/remove-member-access") { u.Disabled = true; return new D(); }
                Users.Remove(u);
                InboxItems.RemoveAll(i => i.User == u.Id);
                foreach (var t in Tasks.Where(t => t.People.Remove(u.Id)))
                {
                    if (t.People.Count == 0 && Active(U(t.CreatedBy))) t.People.Add(t.CreatedBy);
                    Change(t);
                }
                return new D();
            }
            case (true, "team/reset-manager-invite"):
                Check(Admin(s), "Приглашение руководителя создаёт только администратор.");
                Invite = null;
                return new D();
            case (true, "team/create-manager-invite"):
                Check(Admin(s), "Приглашение руководителя создаёт только администратор.");
                Check(!Users.Any(u => !u.Shared && u.Role == "manager"), "В команде уже есть руководитель.", 409);
                Invite = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                return new D { ["url"] = "https://team-planner.example/invite/" + Invite };
        }
        var seg = path.Split('/');
        if (seg.Length >= 2 && seg.Length <= 3 && seg[0] == "tasks" && int.TryParse(seg[1], out var id))
            return TaskApi(ctx, s, me, post, seg.Length == 3 ? seg[2] : "", T(id), b);
        throw new Fail(404, "Сервер не знает такого запроса.");
    }

    static object TaskApi(HttpContext ctx, Session s, User me, bool post, string action, Tk t, JsonElement b)
    {
        Check(t != null && (!t.Trashed || action == "restore"), "Задача недоступна.", 404);
        bool assignee = t.People.Contains(s.Uid), manager = Manager(s), admin = Admin(s);
        if (post) Person0(s);
        switch (post, action)
        {
            case (false, ""): return TaskCard(t);
            case (true, "status"):
            {
                Version(t, b);
                var status = Str(b, "status");
                Check(Statuses.Contains(status), "Неизвестный статус задачи.", 400);
                Check(assignee || manager || admin, "Статус меняют исполнители задачи или руководитель.");
                Check(t.Status != "review" || manager || admin, "Задача на проверке: её статус меняет руководитель.");
                var ticket = Str(b, "attachmentUpload");
                if (ticket != null)
                {
                    var up = Uploads.GetValueOrDefault(ticket);
                    Check(up != null && up.TaskId == t.Id && up.Data.Length == up.Size, "Файл загружен не полностью. Прикрепите его снова.", 400);
                    t.FileName = up.Name; t.File = up.Data.ToArray();
                    Uploads.Remove(ticket);
                }
                SetStatus(s, t, status);
                Change(t);
                return new D { ["task"] = TaskJson(t) };
            }
            case (true, "review"):
            {
                Version(t, b);
                Check(manager, "Принимает задачи руководитель.");
                Check(t.Status == "review", "Задача уже не на проверке.", 409);
                var decision = Str(b, "decision");
                Check(decision is "accept" or "return", "Неизвестное решение.", 400);
                var note = (Str(b, "note") ?? "").Trim();
                if (note != "") t.Comments.Add(new Comment { Id = ++NextId, Author = me.Id, Created = DateTimeOffset.UtcNow, Body = note });
                SetStatus(s, t, decision == "accept" ? "done" : "doing");
                foreach (var p in t.People.Where(p => p != s.Uid)) Notify(p, t.Id, decision == "accept" ? "accepted" : "returned");
                Change(t);
                return new D { ["task"] = TaskJson(t) };
            }
            case (true, "edit"):
                Version(t, b);
                Check(manager || t.CreatedBy == s.Uid, "Редактирует задачу руководитель или её автор.");
                ApplyTask(s, t, b, false);
                Change(t);
                return new D { ["task"] = TaskJson(t) };
            case (true, "delete"):
            case (true, "restore"):
            {
                Version(t, b);
                bool restore = action == "restore";
                Check(admin || t.CreatedBy == s.Uid, "Удалять и восстанавливать задачу может её автор или администратор.");
                Check(t.Trashed == restore, restore ? "Задача уже восстановлена." : "Задача уже в корзине.", 409);
                AddHistory(t, me.Name, DateTimeOffset.UtcNow, new() { ["deleted"] = restore ? "restored" : "trashed" }, new[] { me.Id });
                t.Trashed = !restore;
                Change(t);
                return new D();
            }
            case (true, "stop-repeat"):
                Check(manager || t.RepeatOwner == s.Uid, "Остановить повторы может руководитель или тот, кто их включил.");
                Check(t.RepeatActive, "Повторы уже остановлены.", 409);
                t.RepeatActive = false;
                Change(t);
                return new D { ["task"] = TaskJson(t) };
            case (true, "comments"):
            {
                var body = (Str(b, "body") ?? "").Trim();
                Check(body.Length > 0, "Напишите комментарий.", 400);
                Check(body.Length <= 3000, "Комментарий длиннее 3000 символов.", 400);
                var c = new Comment { Id = ++NextId, Author = me.Id, Created = DateTimeOffset.UtcNow, Body = body };
                t.Comments.Add(c);
                foreach (var login in Regex.Matches(body, @"@([a-z0-9._-]+)").Select(m => m.Groups[1].Value.TrimEnd('.')).Distinct())
                    if (Users.FirstOrDefault(u => u.Login == login && Active(u)) is { } u && u.Id != me.Id) Notify(u.Id, t.Id, "mention", c.Id.ToString());
                return TaskCard(t);
            }
            case (false, "checklist"): return Checklist(t);
            case (true, "checklist"):
            {
                Check(assignee || manager, "Чек-лист сохраняют исполнители задачи или руководитель.");
                Check(Num(b, "revision") == t.ChecklistRevision, "Чек-лист уже изменили. Откройте его снова.", 409);
                var steps = new List<(string, bool)>();
                if (Get(b, "steps") is { ValueKind: JsonValueKind.Array } arr)
                    foreach (var e in arr.EnumerateArray())
                    {
                        var title = (Str(e, "title") ?? "").Trim();
                        Check(title.Length > 0 && title.Length <= 200, "У каждого пункта должно быть название до 200 символов.", 400);
                        steps.Add((title, Flag(e, "done")));
                    }
                Check(steps.Count <= 100, "В чек-листе не больше 100 пунктов.", 400);
                t.Steps = steps; t.ChecklistRevision++;
                return Checklist(t);
            }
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
            {
                Check(t.File != null, "У задачи нет вложения.", 404);
                var ticket = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                Downloads[ticket] = (t.Id, t.File);
                return new D { ["name"] = t.FileName, ["size"] = t.File.LongLength, ["ticket"] = ticket };
            }
            case (false, "file-part"):
            {
                string ticket = ctx.Request.Query["ticket"];
                var dl = Downloads.GetValueOrDefault(ticket ?? "");
                Check(dl.Bytes != null && dl.TaskId == t.Id, "Ссылка на файл устарела. Скачайте вложение снова.", 400);
                Check(int.TryParse(ctx.Request.Query["part"], out var part) && part >= 0 && (long)part * PartSize < dl.Bytes.LongLength, "Нет такой части файла.", 400);
                var length = (int)Math.Min(PartSize, dl.Bytes.LongLength - (long)part * PartSize);
                return new D { ["content"] = Convert.ToBase64String(dl.Bytes, part * PartSize, length) };
            }
            case (true, "file-start"):
            {
                Version(t, b);
                Check(assignee || manager || admin, "Файл прикрепляют исполнители задачи или руководитель.");
                var name = Path.GetFileName((Str(b, "name") ?? "").Replace('\\', '/'));
                Check(name.Length > 0 && name.Length <= 255, "Укажите имя файла.", 400);
                var size = Num(b, "size");
                Check(size >= 1 && size <= MaxFile, "Файл должен быть от 1 байта до 50 МБ.", 400);
                var ticket = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                Uploads[ticket] = new Upload { TaskId = t.Id, User = s.Uid, Name = name, Size = size };
                return new D { ["ticket"] = ticket };
            }
            case (true, "file-part"):
            {
                var ticket = Str(b, "ticket") ?? "";
                var up = Uploads.GetValueOrDefault(ticket);
                Check(up != null && up.TaskId == t.Id && up.User == s.Uid, "Загрузка не найдена. Прикрепите файл снова.", 400);
                Version(t, b);
                Check(Num(b, "part") == up.Next && up.Data.Length < up.Size, "Части файла пришли не по порядку.", 400);
                byte[] bytes;
                try { bytes = Convert.FromBase64String(Str(b, "content") ?? ""); } catch (FormatException) { throw new Fail(400, "Часть файла повреждена."); }
                Check(bytes.Length == Math.Min(PartSize, up.Size - up.Data.Length), "Часть файла повреждена.", 400);
                up.Data.Write(bytes); up.Next++;
                return new D();
            }
        }
        throw new Fail(404, "Сервер не знает такого запроса.");
    }

    static D Checklist(Tk t) => new() { ["revision"] = t.ChecklistRevision, ["steps"] = t.Steps.Select(x => new D { ["title"] = x.Title, ["done"] = x.Done }).ToList() };
}
