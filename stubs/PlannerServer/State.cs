// Stand-in for the planner's server ("Планер команды"), written from the client's calls. Not the
// real server. This file: the in-memory state and the seed data made at start; every answer is
// computed from this state.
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

  static Tk NewTask(int id, string title, string desc, string status, string priority, string due, int creator, int[] people, string repeat = "", bool active = false)
  {
    var c = U(creator);
    var t = new Tk { Id = id, Title = title, Description = desc, Status = status, Priority = priority, Due = due, CreatedBy = creator, CreatorRole = c.Role, CreatorName = c.Name,
      Repeat = repeat, RepeatActive = active, RepeatOwner = repeat == "" ? null : creator };
    t.People.AddRange(people);
    Tasks.Add(t);
    return t;
  }

  public static void Seed()
  {
    foreach (var (id, name, login, role, password) in new[] { (1, "Вера Соколова", "vera", "admin", "admin-pass-2026"), (2, "Игорь Петров", "igor", "manager", "manager-pass-2026"),
      (3, "Анна Смирнова", "anna", "member", "member-pass-2026"), (4, "Олег Кузнецов", "oleg", "member", "temp-pass-2026"), (0, "Общий аккаунт", "team", "member", "shared-pass-2026") })
      Users.Add(new User { Id = id, Name = name, Login = login, Role = role, Password = password, MustChange = id == 4, Shared = id == 0 });

    var d = Today; var now = DateTimeOffset.UtcNow;
    var weekday = d; while (weekday.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) weekday = weekday.AddDays(1);
    var t1 = NewTask(1, "Подготовить отчёт за квартал", "Выручка и расходы по отделам.", "doing", "high", Day(d.AddDays(-2)), 2, [3]);
    var t2 = NewTask(2, "Обновить прайс-лист на сайте", "Цены в общей папке.", "todo", "normal", Day(d), 2, [3, 4]);
    var t3 = NewTask(3, "Согласовать договор с поставщиком", "Сроки поставки и штрафы.", "review", "urgent", Day(d.AddDays(3)), 2, [3]);
    var t4 = NewTask(4, "Провести планёрку", "Итоги месяца.", "done", "normal", Day(d.AddDays(-1)), 2, [2, 3]);
    NewTask(5, "Проверить общую почту", "", "todo", "normal", Day(d), 2, [4], "daily", true);
    NewTask(6, "Сверка остатков на складе", "", "todo", "high", Day(weekday), 1, [3], "weekdays", true);
    NewTask(7, "Еженедельный обзор задач", "", "doing", "normal", Day(d.AddDays(2)), 2, [2], "weekly", false);
    NewTask(8, "Оплатить аренду офиса", "", "todo", "urgent", Day(d.AddDays(10)), 1, [1], "monthly", true);
    NewTask(9, "Идея: отчёт на одной странице", "", "todo", "normal", "", 3, [2]);
    var t10 = NewTask(10, "Заказать визитки", "", "todo", "normal", "", 2, [3]);
    NewTask(11, "Разобрать архив документов", "", "doing", "normal", "", 1, [4]);
    (t10.Trashed, t10.Version) = (true, 2);
    AddHistory(t10, "Игорь Петров", now.AddHours(-5), new() { ["deleted"] = "trashed" }, [2]);
    (t3.FileName, t3.File) = ("dogovor.txt", System.Text.Encoding.UTF8.GetBytes("Черновик договора поставки.\n"));
    t1.Steps.AddRange([("Выгрузить данные", true), ("Свести таблицу", false), ("Написать выводы", false)]);
    t1.ChecklistRevision = 3;
    t1.Comments.Add(new Comment { Id = 1, Author = 2, Created = now.AddHours(-26), Body = "@anna посмотри цифры за март." });
    t1.Comments.Add(new Comment { Id = 2, Author = 3, Created = now.AddHours(-25), Body = "Хорошо, сделаю до вечера." });
    t3.Comments.Add(new Comment { Id = 3, Author = 3, Created = now.AddHours(-3), Body = "@igor договор готов, проверь." });
    AddHistory(t1, "Игорь Петров", now.AddDays(-3), new() { ["due"] = new[] { Day(d.AddDays(-4)), Day(d.AddDays(-2)) } }, [2]);
    AddHistory(t1, "Анна Смирнова", now.AddDays(-2), new() { ["status"] = new[] { "todo", "doing" } }, [3]);
    AddHistory(t2, "Игорь Петров", now.AddDays(-1), new() { ["people"] = new[] { new[] { 3 }, new[] { 3, 4 } } }, [2, 3, 4]);
    AddHistory(t3, "Анна Смирнова", now.AddHours(-3), new() { ["status"] = new[] { "doing", "review" } }, [3]);
    AddHistory(t4, "Игорь Петров", now.AddHours(-20), new() { ["status"] = new[] { "review", "done" } }, [2]);
    (t1.Version, t2.Version, t3.Version, t4.Version) = (3, 2, 4, 5);
    foreach (var user in new[] { 3, 2 })
    {
      Notify(user, 2, "assigned", null, true); Notify(user, 1, "due"); Notify(user, 3, "review");
      Notify(user, user == 3 ? 1 : 3, "mention", user == 3 ? "1" : "3"); Notify(user, 7, "returned"); Notify(user, 4, "accepted");
    }
    Templates.Add(new Template { Id = 1, Title = "Еженедельный отчёт", Description = "Сделано, мешает, планы.", Priority = "normal" });

    string[] lines = { "Как продвигается отчёт?", "Почти готово.", "Жду к вечеру.", "Договор посмотрю сегодня.", "Спасибо!" };
    for (int i = 0; i < 50; i++) Say("person:2:3", i % 2 == 0 ? 2 : 3, (i + 1) + ". " + lines[i % 5], now.AddMinutes(-90 * (50 - i)));
    Say("task:4", 2, "Планёрка в 10:00.", now.AddDays(-2)); Say("task:4", 3, "Буду.", now.AddDays(-2)); Say("task:4", 2, "Итоги записал, закрываю.", now.AddDays(-1));
    Say("task:1", 3, "Выгрузку сделала.", now.AddHours(-4)); Say("task:1", 2, "Не забудь про филиалы.", now.AddHours(-3));
  }
  static void Say(string chat, int sender, string text, DateTimeOffset at) => Messages.Add(new Msg { Id = ++NextId, Chat = chat, Sender = sender, Text = text, Key = "", At = at });
}
