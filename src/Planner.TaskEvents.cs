/*
 * Opens tasks and moves them between status columns. Board drag-and-drop and the task grid both
 * feed into this. OpenTask is the single entry point for showing a task. It blocks re-entry with
 * openingTask and passes the requested comment to ShowTask through focusedComment. It then
 * refreshes the board unless chats are showing. DragDone sends a status change to the API and
 * refreshes the board, with movingTask set while the call runs. The grid handlers read the task
 * dictionary from each row's Tag. GridSortCompare supplies custom ordering for three columns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal sealed partial class Planner : Form {
    async System.Threading.Tasks.Task OpenTask(Dictionary<string, object> task, int? commentId = null) {
        // While one call is in flight, a second call returns at once, so a double click or
        // repeated Enter does not open the task twice.
        if (openingTask) return; openingTask = true; focusedComment = commentId;
        try {
            try { await ShowTask(task); if (!showingChats) await RefreshBoard(); }
            catch (Exception exception) { ReportActionError(exception, this); }
        }
        finally { openingTask = false; focusedComment = null; }
    }
    async void DragDone(int status, DragEventArgs args) {
        if (CanDropTask(args, status)) {
            // Copying draggedTask into a local keeps the request and its version tied to the task
            // that was dropped, even if the field changes during the await.
            Dictionary<string, object> moved = draggedTask;
            movingTask = true;
            try {
                // The status index is turned into a server id through StatusIds, and the task's
                // current version is sent along with it.
                await Api("tasks/" + Id(moved) + "/status", new Dictionary<string, object> { {
                        "status",
                        StatusIds[status]
                    }, {
                        "version",
                        moved["version"]
                    } });
                    await RefreshBoard();
                } catch (Exception exception) { ReportActionError(exception, this); } finally { movingTask = false; }
            }
        }
    void GridSortCompare(object sender, DataGridViewSortCompareEventArgs args) {
        DataGridView grid = (DataGridView)sender;
        Dictionary<string, object> left = (Dictionary<string, object>)grid.Rows[args.RowIndex1].Tag, right = (Dictionary<string, object>)grid.Rows[args.RowIndex2].Tag;
        int column = args.Column.Index;
        if (column == 1) args.SortResult = StatusIndex(left).CompareTo(StatusIndex(right));
        else if (column == 3) args.SortResult = (DueDate(left) ?? DateTime.MaxValue).CompareTo(DueDate(right) ?? DateTime.MaxValue);
        else if (column == 4) args.SortResult = PriorityIndex(left).CompareTo(PriorityIndex(right));
        else return; args.Handled = true;
    }
    async void GridCellClicked(object sender, DataGridViewCellEventArgs args) {
        DataGridView grid = (DataGridView)sender;
        // Only clicks on column 0 of a data row open the task, since header clicks report RowIndex
        // -1.
        if (args.RowIndex >= 0 && args.ColumnIndex == 0) await OpenTask((Dictionary<string, object>)grid.Rows[args.RowIndex].Tag);
    }
    async void GridCellDoubleClicked(object sender, DataGridViewCellEventArgs args) {
        DataGridView grid = (DataGridView)sender;
        if (args.RowIndex >= 0) await OpenTask((Dictionary<string, object>)grid.Rows[args.RowIndex].Tag);
    }
    async void GridKeyDown(object sender, KeyEventArgs args) {
        DataGridView grid = (DataGridView)sender;
        // SuppressKeyPress stops the grid's own Enter handling, which would otherwise move the
        // current row down.
        if (args.KeyCode == Keys.Return && grid.CurrentRow != null) { args.Handled = args.SuppressKeyPress = true; await OpenTask((Dictionary<string, object>)grid.CurrentRow.Tag); }
    }
}
