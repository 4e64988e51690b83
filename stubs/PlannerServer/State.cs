// Stand-in for the planner's server ("Планер команды"), written from the client's calls
// (shared/PROTOCOL.md and the client code). Not the real server. This file: the in-memory state
// and the seed data made at start; every answer is computed from this state.
using System.Text.Json;

class Fail(int code, string message) : Exception(message) { public int Code = code; }

class User { public int Id; public string Name, Login, Role, Password; public bool MustChange, Disabled, Shared; }
class Session { public string Token; public User Account; public int Uid; public DateTime Expires; }
class Comment { public int Id, Author; public DateTimeOffset Created; public string Body; }
class Hist { public string Actor; public long Created; public string Changes; public List<int> Ids = new(); }
class Inbox { public int Seq, User, TaskId; public string Event, Key; public bool Read; }
class Template { public int Id; public string Title, Description, Priority; }
class Msg { public int Id, Sender; public string Chat, Text, Key; public DateTimeOffset At; }
class Upload { public int TaskId, User; public string Name; public long Size; public int Next; public MemoryStream Data = new(); }
class Tk
{
    public int Id, Version = 1, CreatedBy, ChecklistRevision = 1;
    public string Title, Description = "", Status = "todo", Priority = "normal", Due = "", Repeat = "", CreatorRole, CreatorName;
    public bool RepeatActive, Trashed;
    public int? RepeatOwner;
    public List<int> People = new();
    public string FileName; public byte[] File;
    public List<(string Title, bool Done)> Steps = new();
    public List<Comment> Comments = new();
    public List<Hist> History = new();
}

static partial class S
{
    public static readonly object Gate = new();
    public static List<User> Users = new();
    public static Dictionary<string, Session> Sessions = new();
    public static List<Tk> Tasks = new();
    public static List<Inbox> InboxItems = new();
    public static List<Template> Templates = new();
    public static List<Msg> Messages = new();
    public static Dictionary<int, DateTime> LastSeen = new();
    public static Dictionary<string, Upload> Uploads = new();
    public static Dictionary<string, (int TaskId, byte[] Bytes)> Downloads = new();
    public static string Invite;
    public static int NextId = 100, NextMember = 4;

    public static DateTime Today => DateTime.UtcNow.AddHours(5).Date;
    public static string Day(DateTime d) => d.ToString("yyyy-MM-dd");
    public static User U(int id) => Users.FirstOrDefault(u => u.Id == id && !u.Shared);
    public static string Name(int id) => U(id)?.Name ?? "Удалённый аккаунт";
    public static bool Active(User u) => u != null && !u.Disabled && !u.Shared;
    public static Tk T(int id) => Tasks.FirstOrDefault(t => t.Id == id);

    public static void AddHistory(Tk t, string actor, DateTimeOffset at, Dictionary<string, object> changes, IEnumerable<int> ids)
    {
        if (!changes.ContainsKey("deleted")) changes["deleted"] = null;
        var h = new Hist { Actor = actor, Created = at.ToUnixTimeSeconds(), Changes = JsonSerializer.Serialize(changes, Json.Options) };
        h.Ids.AddRange(ids);
        t.History.Add(h);
    }

    public static void Notify(int user, int task, string ev, string key = null, bool read = false)
    {
        int seq = ++NextId;
        InboxItems.Add(new Inbox { Seq = seq, User = user, TaskId = task, Event = ev, Key = key ?? "e" + seq, Read = read });
    }

    static Tk NewTask(int id, string title, string desc, string status, string priority, string due, int creator, params int[] people)
    {
        var c = U(creator);
        var t = new Tk { Id = id, Title = title, Description = desc, Status = status, Priority = priority, Due = due, CreatedBy = creator, CreatorRole = c.Role, CreatorName = c.Name };
        t.People.AddRange(people);
        Tasks.Add(t);
        return t;
    }

    public static void Seed()
    {
        Users.Add(new User { Id = 1, Name = "Вера Соколова", Login = "vera", Role = "admin", Password = "admin-pass-2026" });
        Users.Add(new User { Id = 2, Name = "Игорь Петров", Login = "igor", Role = "manager", Password = "manager-pass-2026" });
        Users.Add(new User { Id = 3, Name = "Анна Смирнова", Login = "anna", Role = "member", Password = "member-pass-2026" });
        Users.Add(new User { Id = 4, Name = "Олег Кузнецов", Login = "oleg", Role = "member", Password = "temp-pass-2026", MustChange = true });
        Users.Add(new User { Id = 0, Name = "Общий аккаунт", Login = "team", Role = "member", Password = "shared-pass-2026", Shared = true });

        var d = Today; var now = DateTimeOffset.UtcNow;
        var weekday = d; while (weekday.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) weekday = weekday.AddDays(1);
        var t1 = NewTask(1, "Подготовить отчёт за квартал", "Собрать выручку и расходы по отделам, сравнить с прошлым кварталом.", "doing", "high", Day(d.AddDays(-2)), 2, 3);
        var t2 = NewTask(2, "Обновить прайс-лист на сайте", "Новые цены от поставщика в общей папке.", "todo", "normal", Day(d), 2, 3, 4);
        var t3 = NewTask(3, "Согласовать договор с поставщиком", "Проверить сроки поставки и штрафы.", "review", "urgent", Day(d.AddDays(3)), 2, 3);
        var t4 = NewTask(4, "Провести планёрку с отделом продаж", "Итоги месяца и планы.", "done", "normal", Day(d.AddDays(-1)), 2, 2, 3);
        var t5 = NewTask(5, "Проверить общую почту", "Ответить на письма клиентов.", "todo", "normal", Day(d), 2, 4);
        t5.Repeat = "daily"; t5.RepeatActive = true; t5.RepeatOwner = 2;
        var t6 = NewTask(6, "Сверка остатков на складе", "Сверить остатки с учётной системой.", "todo", "high", Day(weekday), 1, 3);
        t6.Repeat = "weekdays"; t6.RepeatActive = true; t6.RepeatOwner = 1;
        var t7 = NewTask(7, "Еженедельный обзор задач", "Пройтись по доске с командой.", "doing", "normal", Day(d.AddDays(2)), 2, 2);
        t7.Repeat = "weekly"; t7.RepeatActive = false; t7.RepeatOwner = 2;
        var t8 = NewTask(8, "Оплатить аренду офиса", "Счёт приходит на почту бухгалтерии.", "todo", "urgent", Day(d.AddDays(10)), 1, 1);
        t8.Repeat = "monthly"; t8.RepeatActive = true; t8.RepeatOwner = 1;
        NewTask(9, "Идея: новый формат недельного отчёта", "Предлагаю сократить отчёт до одной страницы.", "todo", "normal", "", 3, 2);
        var t10 = NewTask(10, "Заказать визитки", "Старый макет.", "todo", "normal", "", 2, 3);
        t10.Trashed = true; t10.Version = 2;
        AddHistory(t10, "Игорь Петров", now.AddHours(-5), new() { ["deleted"] = "trashed" }, new[] { 2 });
        NewTask(11, "Разобрать архив документов", "Без срока, по возможности.", "doing", "normal", "", 1, 4);

        t3.FileName = "dogovor-postavki.txt";
        t3.File = System.Text.Encoding.UTF8.GetBytes("Договор поставки (черновик стенда).\nСрок поставки: 10 рабочих дней.\n");
        t1.Steps.AddRange(new[] { ("Выгрузить данные из учёта", true), ("Свести таблицу по отделам", false), ("Написать выводы", false) });
        t1.ChecklistRevision = 3;
        t1.Comments.Add(new Comment { Id = 1, Author = 2, Created = now.AddHours(-26), Body = "@anna посмотри, пожалуйста, цифры за март." });
        t1.Comments.Add(new Comment { Id = 2, Author = 3, Created = now.AddHours(-25), Body = "Хорошо, сделаю до вечера." });
        t3.Comments.Add(new Comment { Id = 3, Author = 3, Created = now.AddHours(-3), Body = "@igor договор готов, проверь, пожалуйста." });
        AddHistory(t1, "Игорь Петров", now.AddDays(-3), new() { ["due"] = new[] { Day(d.AddDays(-4)), Day(d.AddDays(-2)) } }, new[] { 2 });
        AddHistory(t1, "Анна Смирнова", now.AddDays(-2), new() { ["status"] = new[] { "todo", "doing" } }, new[] { 3 });
        AddHistory(t2, "Игорь Петров", now.AddDays(-1), new() { ["people"] = new[] { new[] { 3 }, new[] { 3, 4 } } }, new[] { 2, 3, 4 });
        AddHistory(t3, "Анна Смирнова", now.AddHours(-3), new() { ["status"] = new[] { "doing", "review" } }, new[] { 3 });
        AddHistory(t4, "Игорь Петров", now.AddHours(-20), new() { ["status"] = new[] { "review", "done" } }, new[] { 2 });
        t1.Version = 3; t2.Version = 2; t3.Version = 4; t4.Version = 5;

        foreach (var (user, mention) in new[] { (3, 1), (2, 3) })
        {
            Notify(user, 2, "assigned", null, true); Notify(user, 1, "due"); Notify(user, 3, "review");
            Notify(user, user == 3 ? 1 : 3, "mention", mention.ToString()); Notify(user, 7, "returned"); Notify(user, 4, "accepted");
        }
        Templates.Add(new Template { Id = 1, Title = "Еженедельный отчёт", Description = "1. Что сделано\n2. Что мешает\n3. Планы на неделю", Priority = "normal" });

        string[] lines = { "Привет! Как продвигается отчёт?", "Почти готово, осталось свести таблицу.", "Отлично, жду к вечеру.", "Договор тоже посмотрю сегодня.", "Спасибо!" };
        var person = "person:2:3";
        for (int i = 0; i < 50; i++)
            Messages.Add(new Msg { Id = ++NextId, Chat = person, Sender = i % 2 == 0 ? 2 : 3, Text = (i + 1) + ". " + lines[i % lines.Length], Key = "", At = now.AddMinutes(-90 * (50 - i)) });
        Messages.Add(new Msg { Id = ++NextId, Chat = "task:4", Sender = 2, Text = "Планёрка в 10:00 в переговорной.", Key = "", At = now.AddDays(-2) });
        Messages.Add(new Msg { Id = ++NextId, Chat = "task:4", Sender = 3, Text = "Буду, подготовлю цифры.", Key = "", At = now.AddDays(-2).AddMinutes(5) });
        Messages.Add(new Msg { Id = ++NextId, Chat = "task:4", Sender = 2, Text = "Итоги записал, задачу закрываю.", Key = "", At = now.AddDays(-1) });
        Messages.Add(new Msg { Id = ++NextId, Chat = "task:1", Sender = 3, Text = "Выгрузку сделала, сверяю по отделам.", Key = "", At = now.AddHours(-4) });
        Messages.Add(new Msg { Id = ++NextId, Chat = "task:1", Sender = 2, Text = "Хорошо, не забудь про филиалы.", Key = "", At = now.AddHours(-3) });
    }
}
