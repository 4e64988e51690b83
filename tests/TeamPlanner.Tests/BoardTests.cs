/*
 * Drives the planner's task board through its lane, list, calendar and today views, its search and
 * filter buttons, and the static helpers behind due labels, overdue checks, status and priority
 * indexes and repeat detection. Most UI assertions compare the "N из M задач" counter label with a
 * count the test recomputes from the planner's own tasks array, so board and test judge the same
 * data. The helper-only tests pass a fixed day, so their labels do not depend on the clock. The
 * calendar test sets the calendar date directly, which fixes the month it pages through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class BoardTests
{
    /// <summary>
    /// Builds only the keys the static helpers read: status, due text, priority, repeat rule and
    /// whether the repeat is active. It has no title, description or people, so it suits only
    /// helpers that ignore those keys.
    /// </summary>
    static Dictionary<string, object> Task(string status, string due, string priority = "normal", string repeat = "", bool active = false)
    {
        return new Dictionary<string, object> { { "status", status }, { "due", due }, { "priority", priority }, { "repeat_rule", repeat }, { "repeat_active", active } };
    }

    /// <summary>
    /// The cast to T fails at run time if the named member returns another type. A boxed DateTime
    /// still unboxes to DateTime?, which is what the due-date lookup relies on.
    /// </summary>
    static T Static<T>(string name, params object[] arguments)
    {
        return (T)Ui.Call(typeof(Planner), name, arguments);
    }

    static string Count(Planner planner)
    {
        // The counter is the first label ending in " задач", for example "3 из 10 задач" for three
        // shown out of ten. If no label matches, First throws and the test fails.
        return Ui.All(planner).OfType<Label>().First(label => label.Text.EndsWith(" задач")).Text;
    }

    [Fact]
    public void TheManagerSeesLanesListCalendarAndTodayOfTheWholeTeam()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                var tasks = (Dictionary<string, object>[])Ui.Get(planner, "tasks");
                // The manager's board is expected to show four lane headings.
                Assert.Equal(4, Ui.All(planner).OfType<LaneHeading>().Count());
                // With no search or filter active, both sides of the counter equal the task count.
                Assert.Equal(tasks.Length + " из " + tasks.Length + " задач", Count(planner));
                Assert.Contains("Задачи команды", Ui.Texts(planner));
                Assert.Equal(tasks.Length, Ui.All(planner).OfType<TaskTile>().Count());
                Ui.Find<Button>(planner, "Список").PerformClick();
                var grid = Ui.All(planner).OfType<DataGridView>().Single();
                // The list view must hold one grid row per task, the same count as the lane tiles
                // above.
                Assert.Equal(tasks.Length, grid.Rows.Count);
                // Mono's DataGridView.Sort never raises SortCompare, so the rows are ordered here through
                // the grid's SortCompare handlers, as WinForms does when "Срок" is clicked.
                var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
                rows.Sort((left, right) =>
                {
                    // Column 3 is the Срок column. Each comparison passes the two cell values and
                    // row indexes to the grid's own SortCompare handling, so the order follows the
                    // planner's rules rather than the default value comparison.
                    var order = new DataGridViewSortCompareEventArgs(grid.Columns[3], left.Cells[3].Value, right.Cells[3].Value, left.Index, right.Index);
                    Ui.Call(grid, "OnSortCompare", order);
                    return order.SortResult;
                });
                // Tasks without a due date become DateTime.MaxValue. For dues [d1, none, d2], the
                // sorted rows must therefore end with the task that has no due date.
                var dues = rows.Select(row => Static<DateTime?>("DueDate", row.Tag) ?? DateTime.MaxValue).ToArray();
                // The rows are in ascending due order only if re-sorting their dues changes
                // nothing.
                Assert.Equal(dues.OrderBy(due => due), dues);
                Ui.Find<Button>(planner, "Календарь").PerformClick();
                Assert.Contains("Месяц", Ui.Texts(planner));
                Ui.Find<Button>(planner, "Сегодня").PerformClick();
                // The first label in the title or heading font is taken as the page heading. After
                // the Сегодня click it must read Сегодня.
                Assert.Equal("Сегодня", Ui.All(planner).OfType<Label>().First(label => label.Font == Palette.Title || label.Font == Palette.Heading).Text);
                Ui.Find<Button>(planner, "На проверке").PerformClick();
                // The expected value is the number of tasks whose status is exactly "review",
                // shown out of itself.
                int review = tasks.Count(task => (string)task["status"] == "review");
                // Besides the review-only count, the condition requires the tasks array to hold at
                // least one task.
                await Ui.Until(() => Count(planner) == review + " из " + review + " задач" && ((Dictionary<string, object>[])Ui.Get(planner, "tasks")).Length > 0);
            }
        });
    }

    [Fact]
    public void AMemberSeesOnlyHerTasksOnHerPageAndTheTeamsOnTheTeamPage()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("anna", "member-pass-2026"))
            {
                var tasks = (Dictionary<string, object>[])Ui.Get(planner, "tasks");
                // Tasks whose people include id 3 are counted as the member's own. Convert.ToInt32
                // accepts whatever numeric type the id was boxed as. Her own page must show that
                // count on both sides.
                int mine = tasks.Count(task => ((System.Collections.IEnumerable)task["people"]).Cast<Dictionary<string, object>>().Any(person => Convert.ToInt32(person["id"]) == 3));
                Assert.Equal(mine + " из " + mine + " задач", Count(planner));
                Ui.Find<Button>(planner, "Задачи команды").PerformClick();
                // The team page shows every task, so both sides of the counter return to the full
                // length.
                Assert.Equal(tasks.Length + " из " + tasks.Length + " задач", Count(planner));
            }
        });
    }

    [Fact]
    public void SearchAndFiltersNarrowTheCountAndResetRestoresIt()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                var tasks = (Dictionary<string, object>[])Ui.Get(planner, "tasks");
                var today = Palette.Today();
                var search = (TextBox)Ui.Get(planner, "taskSearch");
                string word = (string)tasks[0]["title"];
                // The search text is upper-cased, so the expected count only holds if the board's
                // search ignores case.
                search.Text = word.ToUpperInvariant();
                // A match in either the title or the description counts. Ordinal, case-insensitive
                // comparison mirrors the upper-cased query.
                int found = tasks.Count(task => ((string)task["title"]).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 || ((string)task["description"]).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
                // Filtering narrows only the left number; the right number stays at the full task
                // count.
                Assert.Equal(found + " из " + tasks.Length + " задач", Count(planner));
                // Each filter is checked from a reset board, so the counts never combine.
                Ui.Find<Button>(planner, "Сбросить").PerformClick();
                Ui.Find<Button>(planner, "Просрочено").PerformClick();
                // The test uses the same Palette.Today day as the board, so its Overdue verdict
                // agrees with the board's.
                int late = tasks.Count(task => Static<bool>("Overdue", task, today));
                Assert.Equal(late + " из " + tasks.Length + " задач", Count(planner));
                Ui.Find<Button>(planner, "Сбросить").PerformClick();
                var status = Ui.All(planner).OfType<FilterSelector>().First(item => item.AccessibleName == "Фильтр по статусу");
                // The test expects status selector index 4 to keep only tasks whose status is
                // "done".
                status.SelectedIndex = 4;
                Assert.Equal(tasks.Count(task => (string)task["status"] == "done") + " из " + tasks.Length + " задач", Count(planner));
                Ui.Find<Button>(planner, "Сбросить").PerformClick();
                Ui.Find<Button>(planner, "С повторами").PerformClick();
                Assert.Equal(tasks.Count(task => Static<bool>("IsRepeating", task)) + " из " + tasks.Length + " задач", Count(planner));
                Ui.Find<Button>(planner, "Сбросить").PerformClick();
                // After the last reset, the counter is back to the full count on both sides.
                Assert.Equal(tasks.Length + " из " + tasks.Length + " задач", Count(planner));
            }
        });
    }

    [Fact]
    public void DueLabelsAndOverdueFollowTheGivenDay()
    {
        // One fixed day drives every case below: no due, that day, the next day, the previous day,
        // and a day a month later.
        var today = new DateTime(2026, 12, 14);
        Assert.Equal("Без срока", Static<string>("DueLabel", Task("todo", ""), today));
        Assert.Equal("Сегодня", Static<string>("DueLabel", Task("todo", "2026-12-14"), today));
        Assert.Equal("Завтра", Static<string>("DueLabel", Task("doing", "2026-12-15"), today));
        // Only the prefix is checked: an overdue label starts with the marker and the due day's
        // number.
        Assert.StartsWith("Просрочено · 13", Static<string>("DueLabel", Task("todo", "2026-12-13"), today));
        // A due date beyond tomorrow is shown as dd.MM.yyyy, even for a done task.
        Assert.Equal("13.01.2027", Static<string>("DueLabel", Task("done", "2027-01-13"), today));
        // A done task is not overdue, even though its due day has passed.
        Assert.False(Static<bool>("Overdue", Task("done", "2026-12-01"), today));
        // Due text that is not a date gives false rather than an exception.
        Assert.False(Static<bool>("Overdue", Task("todo", "завтра"), today));
    }

    [Fact]
    public void UnknownStatusPriorityAndRepeatFoldIntoTheFirstEntry()
    {
        // An unknown status falls back to index 0, and "done" is index 3.
        Assert.Equal(0, Static<int>("StatusIndex", Task("archived", "")));
        Assert.Equal(3, Static<int>("StatusIndex", Task("done", "")));
        // An unknown priority falls back to index 0, and "urgent" is index 2.
        Assert.Equal(0, Static<int>("PriorityIndex", Task("todo", "", "critical")));
        Assert.Equal(2, Static<int>("PriorityIndex", Task("todo", "", "urgent")));
        // A task counts as repeating only when its rule is known and its repeat is active. An
        // unknown rule fails even when active, and a known rule fails when inactive.
        Assert.False(Static<bool>("IsRepeating", Task("todo", "", "normal", "hourly", true)));
        Assert.False(Static<bool>("IsRepeating", Task("todo", "", "normal", "weekly", false)));
        Assert.True(Static<bool>("IsRepeating", Task("todo", "", "normal", "weekdays", true)));
    }

    [Fact]
    public void TheCalendarShowsAMondayWeekOrEveryWeekOfTheMonthAndPagesBySevenDaysOrAMonth()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                Ui.Find<Button>(planner, "Календарь").PerformClick();
                // Setting the calendar date directly fixes the month the next steps page through.
                Ui.Set(planner, "calendarDate", new DateTime(2027, 2, 10));
                Ui.Find<Button>(planner, "Месяц").PerformClick();
                // February 2027 starts on a Monday and has 28 days: four weeks.
                var grid = Ui.All(planner).OfType<BufferedLayout>().Last();
                // The last BufferedLayout found is taken as the month grid. The test expects five
                // rows for this month.
                Assert.Equal(5, grid.RowCount);
                Assert.Contains("февраль 2027", Ui.Texts(planner));
                Ui.Find<Button>(planner, "›").PerformClick();
                // In month mode, › moves one calendar month and keeps the day of the month, the
                // tenth.
                Assert.Equal(new DateTime(2027, 3, 10), Ui.Get(planner, "calendarDate"));
                Ui.Find<Button>(planner, "Неделя").PerformClick();
                Ui.Find<Button>(planner, "‹").PerformClick();
                // In week mode, ‹ moves back seven days, from the tenth to the third. The heading
                // then spans the Monday-to-Sunday week that holds that day.
                Assert.Equal(new DateTime(2027, 3, 3), Ui.Get(planner, "calendarDate"));
                Assert.Contains("1 марта — 7 марта 2027", Ui.Texts(planner));
            }
        });
    }
}
