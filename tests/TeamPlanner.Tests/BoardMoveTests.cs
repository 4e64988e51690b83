/*
 * Checks board moves and the trash against the test server. Drop imitates a mouse drop on a lane
 * heading, and OnBoard reloads the board and picks a task by title. The tests cover a plain move,
 * a review card that stays put, a move refused because the task changed on the server, and
 * restoring a deleted task from the trash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class BoardMoveTests
{
    /// <summary>Drops a task on a lane heading the way the mouse does: draggedTask set, DragDrop raised.</summary>
    static void Drop(Planner planner, Dictionary<string, object> task, int status)
    {
        // Picks the one heading whose stage equals the target status. Status 1 is the lane the
        // first test expects to give "doing".
        var lane = Ui.All(planner).OfType<LaneHeading>().Single(heading => (int)Ui.Get(heading, "stage") == status);
        // draggedTask is set before the drop event, as a real drag would have set it; the data
        // object carries only the drag format and a marker string.
        Ui.Set(planner, "draggedTask", task);
        var data = new DataObject((string)Ui.Get(typeof(Planner), "TaskDragFormat"), "task");
        // OnDragDrop is protected on Control, so it is called by reflection on the heading, with
        // Move allowed and chosen.
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(lane, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Move, DragDropEffects.Move) });
    }

    static async Task<Dictionary<string, object>> OnBoard(Planner planner, string title)
    {
        await (Task)Ui.Call(planner, "RefreshBoard");
        return Modal.Tasks(planner).First(task => (string)task["title"] == title);
    }

    [Fact]
    public void DraggingACardToAnotherLaneChangesItsStatus()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("anna", "member-pass-2026"))
            {
                string title = "Перенос " + Modal.Id();
                await Modal.NewTask(planner, title, 3);
                Drop(planner, await OnBoard(planner, title), 1);
                await Ui.Until(() => Modal.Tasks(planner).Any(task => (string)task["title"] == title && (string)task["status"] == "doing"));
                Assert.NotNull(Modal.Tile(planner, title));
            }
        });
    }

    [Fact]
    public void ReviewCardsStayAndAStaleMoveIsReported()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                string title = "Конфликт " + Modal.Id();
                var created = await Modal.NewTask(planner, title, 2, "review");
                // A task created in review is dropped on another lane; after a short wait the
                // server must still report review.
                Drop(planner, await OnBoard(planner, title), 3);
                await Task.Delay(500);
                Assert.Equal("review", Modal.Part(await Session.Api(planner, "tasks/" + created["id"]))["status"]);
                // The status is changed on the server with the version from creation, so the
                // board's copy now holds an older version.
                await Session.Api(planner, "tasks/" + created["id"] + "/status", Modal.D("status", "doing", "version", created["version"]));
                var stale = Modal.Tasks(planner).First(task => (string)task["title"] == title);
                stale["status"] = "todo";
                Assert.Equal("Задачу уже изменили. Обновите карточку и повторите.", await Modal.Message(() => Drop(planner, stale, 3)));
            }
        });
    }

    [Fact]
    public void TrashRestoresATaskAndTheBoardReloads()
    {
        Ui.Run(async () =>
        {
            using (var planner = await Session.SignIn("igor", "manager-pass-2026"))
            {
                string title = "Корзина " + Modal.Id();
                var task = await Modal.NewTask(planner, title, 2);
                await Session.Api(planner, "tasks/" + task["id"] + "/delete", Modal.D("version", task["version"]));
                await (Task)Ui.Call(planner, "RefreshBoard");
                var trash = await Modal.Open(() => Modal.Click(planner, "Корзина"));
                var label = Ui.All(trash).OfType<Label>().First(item => item.Text == title);
                Ui.Find<Button>(label.Parent, "Восстановить").PerformClick();
                await Ui.Until(() => label.IsDisposed);
                // Other deleted tasks may still be listed, so the test checks only that the empty
                // notice appears exactly when no restore buttons remain.
                bool empty = !Ui.All(trash).OfType<Button>().Any();
                Assert.Equal(empty, Ui.Texts(trash).Contains("Удалённых задач пока нет."));
                trash.Close();
                await Ui.Until(() => Modal.Tile(planner, title) != null);
            }
        });
    }
}
