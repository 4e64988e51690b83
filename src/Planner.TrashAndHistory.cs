/*
 * Refreshes a chat page on a timer, loads it the first time, and shows modal dialogs for restoring
 * deleted tasks and for a task's change history. Each chat method checks after its awaits that the
 * page is not disposed and that the session still equals the planner's current cookies, so a
 * closed page or a new login stops the work. Poll reloads messages, and every fifth tick it also
 * refetches the people and groups directory, refilling the channel list only when that directory
 * differs. The trash and history dialogs fetch JSON through Api and add labels to a flow panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;

sealed partial class Planner : Form {
sealed partial class ChatPage {
	async void Poll() {
		// Skips the tick while a load or send is running, so polls never overlap them.
		if(page.IsDisposed || !ReferenceEquals(session, planner.cookies) || loading ||
				sending) return;
		await load(false);
		// The counter advances only while the page exists, so the directory is refetched on ticks
		// 5, 10, 15 and so on.
		if(!page.IsDisposed && ++pollCount % 5 == 0) {
			try {
				var directory = await planner.Api("chat", null);
				if(page.IsDisposed || !ReferenceEquals(session, planner.cookies)) return;
				// Keeps the selected channel's id before the directory is replaced, so fill can
				// select it again; the id is 0 when nothing is selected.
				int selected = channels.SelectedIndex < 0 ? 0 : Id(shown[channels.SelectedIndex]);
				var previous = this.directory;
				this.directory = directory;
				Dictionary<string, object>[] oldPeople = Items(previous, "people");
				Dictionary<string, object>[] newPeople = Items(directory, "people");
				// Compares id plus name pairs in order, so a reordered list also counts as a
				// change.
				bool teamChanged = !oldPeople.Select(item => Id(item) + TextOf(item, "name"))
					.SequenceEqual(newPeople.Select(item => Id(item) + TextOf(item, "name")));
				Dictionary<string, object>[] oldGroups = Items(previous, "groups");
				Dictionary<string, object>[] newGroups = Items(directory, "groups");
				teamChanged = teamChanged || !oldGroups
					.Select(item => Id(item) + TextOf(item, "name") + TextOf(item, "archived"))
					.SequenceEqual(newGroups.Select(item => Id(item) + TextOf(item, "name") +
					               TextOf(item, "archived")));
				if(teamChanged) await fill(selected);
			} catch(SessionExpiredException ex) {
				// An expired session is reported to the user, while any other failure is ignored
				// so the next tick tries again.
				planner.ReportActionError(ex, planner);
			} catch(Exception) {}
		}
	}
	async void Open() {
		if(page.IsDisposed || !ReferenceEquals(session, planner.cookies)) return;
		try {
			var directory = await planner.Api("chat", null);
			this.directory = directory;
			if(page.IsDisposed || !ReferenceEquals(session, planner.cookies)) return;
			int requested = planner.requestedChat;
			// Clears the request so it applies to this open only.
			planner.requestedChat = 0;
			if(requested != 0) {
				var found = Items(this.directory, "groups").FirstOrDefault(item => Id(item) == requested);
				// An archived group opens section 2; any other id, including one not found among
				// groups, opens section 1.
				section = found != null && Convert.ToBoolean(found["archived"]) ? 2 : 1;
			}
			await fill(requested == 0 ? planner.chatEntry : requested);
			// The poller starts only after the first fill succeeds.
			if(!page.IsDisposed) poller.Start();
		} catch(Exception ex) {
			if(!page.IsDisposed && ReferenceEquals(session, planner.cookies))
				status.Text = ex is SessionExpiredException ? "Войдите в планер снова" : "Не удалось загрузить чаты";
		}
	}
	EventHandler SectionClick(int index) {
		return async (sender, args) => {
			// Clicking the current section does nothing; switching sections refills the list with
			// no channel kept selected.
			if(section == index) return;
			section = index;
			await fill(0);
		};
	}
}
async Task ShowTrash() {
	var data = await Api("trash", null);
	bool changed = false;
	FlowLayoutPanel panel;
	// The restore callbacks set changed, and the board is refreshed after the dialog closes.
	using(Form modal = Dialog("Корзина", out panel, 520)) {
		panel.Controls.Add(LabelFor("Корзина", true));
		var trashed = Items(data, "tasks");
		if(trashed.Length == 0) panel.Controls.Add(LabelFor("Удалённых задач пока нет.", false));
		foreach(var task in trashed) {
			FlowLayoutPanel row = Stack(510);
			panel.Controls.Add(row);
			var title = LabelFor(TextOf(task, "title"), false);
			title.MaximumSize = new Size(500, 0);
			row.Controls.Add(title);
			BindAction(QuietButton(row, "Восстановить"), async () => {
				// Sends the task's version along with the restore request.
				await Api("tasks/" + Id(task) + "/restore", new Dictionary<string, object> {{"version", task["version"]}});
				row.Dispose(); changed = true;
				// A count of one means only the heading is left, so the empty message is shown
				// again.
				if(panel.Controls.Count == 1) panel.Controls.Add(LabelFor("Удалённых задач пока нет.", false));
			});
		}
		modal.ShowDialog(this);
	}
	if(changed) await RefreshBoard();
}
async Task History(Form owner, string path) {
	var data = await Api(path + "/history", null);
	// If the owner closed during the fetch, no dialog is shown.
	if(owner.IsDisposed) return;
	var changes = Items(data, "changes");
	var people = Items(data, "participants").ToDictionary(Id, person => TextOf(person, "name"));
	using(Form modal = Dialog("История изменений", out FlowLayoutPanel panel, 530)) {
		panel.Controls.Add(LabelFor("История изменений", true));
		if(changes.Length == 0) panel.Controls.Add(LabelFor("Изменений после включения истории пока нет.", false));
		foreach(var change in changes) {
			var delta = json.Deserialize<Dictionary<string, object>>(TextOf(change, "changes"));
			// created holds Unix seconds and is shown five hours ahead, so 0 appears as 01.01.1970
			// 05:00.
			DateTime at = new DateTime(1970, 1, 1).AddSeconds(Convert.ToDouble(change["created"])).AddHours(5);
			panel.Controls.Add(LabelFor(TextOf(change, "actor") + " · " +
			  at.ToString("dd.MM.yyyy HH:mm", Russian), false));
			var rows = new List<string>();
			foreach(string key in new[] {"due", "people", "status"}) { object value;
				Func<object, string> name = null;
				if(delta.TryGetValue(key, out value) && value != null) {
					// Each delta value is an old and new pair, which becomes the text "old → new".
					var items = ((IEnumerable)value).Cast<object>().ToArray();
					string label = key == "due" ? "Срок" :
						key == "people" ? "Исполнители" : "Статус";
					name = item => key == "people" ? HistoryPeople(item, people) :
						key == "status" ? Display(Convert.ToString(item), StatusIds, StatusLabels) :
						string.IsNullOrEmpty(Convert.ToString(item)) ? "без срока" :
						DateTime.ParseExact(Convert.ToString(item), "yyyy-MM-dd",
							CultureInfo.InvariantCulture).ToString("dd.MM.yyyy", Russian);
					rows.Add(label + " · " + name(items[0]) + " → " + name(items[1]));
				}
			}
			// Any non-null deleted entry adds a line: "restored" means the task came back, and any
			// other value means it went to the trash.
			if(delta["deleted"] != null) rows.Add(TextOf(delta, "deleted") == "restored" ?
				"Задача восстановлена" : "Задача перемещена в корзину");
			var note = StyledLabel(string.Join(Environment.NewLine, rows), Palette.Small, Palette.Ink,
				new Padding(4, 0, 0, 10));
			note.MaximumSize = new Size(504, 0);
			panel.Controls.Add(note);
		}
		modal.ShowDialog(owner);
	}
}
}
