/*
 * Reloads the shared board and replaces the task, team and assignable lists.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;

sealed partial class Planner : Form {
    async Task LoadBoardQuietly() {
        var cookies = this.cookies;
        var data = await Api("board?shared=1");
        // Drops the reply if the form closed or the cookies changed during the await, so data from
        // an older session is never stored.
        if (IsDisposed || !ReferenceEquals(this.cookies, cookies)) return;
        tasks = Items(data, "tasks");
        team = Items(data, "team");
        // If the reply has no assignable list, it falls back to team members whose access isn't
        // revoked.
        assignable = data.ContainsKey("assignable") ? Items(data, "assignable") : team.Where(person => !AccessRevoked(person)).ToArray();
    }
}
