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
        // The cookies reference is captured before the await so a response that arrives after the
        // form closed or the session changed is dropped instead of overwriting the board of
        // another session.
        if (IsDisposed || !ReferenceEquals(this.cookies, cookies)) return;
        tasks = Items(data, "tasks");
        team = Items(data, "team");
        // When the server omits "assignable", anyone on the team whose access is not revoked is
        // treated as assignable.
        assignable = data.ContainsKey("assignable") ? Items(data, "assignable") : team.Where(person => !AccessRevoked(person)).ToArray();
    }
    async Task ManageEmployees(Form modal) {
        var teamChanged = false;
        var d = Dialog(modal, "Сотрудники", 500, 470);
        var list = new ListBox { Left = 16, Top = 16, Width = 320, Height = 240 };
        var name = new TextBox { Left = 346, Top = 46, Width = 130 };
        var login = new TextBox { Left = 346, Top = 96, Width = 130 };
        var password = new TextBox { Left = 346, Top = 146, Width = 130, UseSystemPasswordChar = true };
        Action draw = delegate {
            list.Items.Clear();
            foreach (var person in team)
                list.Items.Add(TextOf(person, "name") + " · " + TextOf(person, "login") + " · " + RoleLabel(person));
        };
        var create = new Button { Text = "Создать", Left = 346, Top = 188, Width = 130 };
        create.Click += async delegate {
            try {
                await Api("users", new Dictionary<string, object> { { "name", name.Text }, { "login", login.Text }, { "password", password.Text } });
                // teamChanged is set only after the server call and reload succeed; a failure
                // leaves the fields filled for another attempt.
                await LoadBoard();
                teamChanged = true;
                draw();
                name.Clear();
                login.Clear();
                password.Clear();
            } catch (Exception e) { Fail(modal, e); }
        };
        var reset = new Button { Text = "Временный пароль", Left = 16, Top = 276, Width = 196 };
        reset.Click += async delegate {
            try {
                if (list.SelectedIndex < 0) throw new InvalidOperationException("Выберите сотрудника в списке.");
                // Only members with active access can get a temporary password; the password field
                // is sent as entered, possibly empty.
                if (TextOf(team[list.SelectedIndex], "role") != "member" || AccessRevoked(team[list.SelectedIndex])) throw new InvalidOperationException("Выберите сотрудника с действующим доступом.");
                await Api("reset", new Dictionary<string, object> { { "id", Id(team[list.SelectedIndex]) }, { "password", password.Text } });
                password.Clear();
                MessageBox.Show(modal, "Временный пароль установлен.", Text);
            } catch (Exception e) { Fail(modal, e); }
        };
        var revoke = new Button { Text = "Удалить доступ", Left = 228, Top = 276, Width = 118 };
        revoke.Click += async delegate {
            try {
                if (list.SelectedIndex < 0) throw new InvalidOperationException("Выберите сотрудника.");
                var person = team[list.SelectedIndex];
                if (TextOf(person, "role") != "member" || AccessRevoked(person)) throw new InvalidOperationException("Выберите сотрудника с действующим доступом.");
                // The default button is "No", so pressing Enter does not revoke access.
                if (MessageBox.Show(modal, "Удалить доступ сотрудника «" + TextOf(person, "name") + "»?", "Удаление доступа", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                await Api("revoke-access", new Dictionary<string, object> { { "id", Id(person) } });
                // The board is reloaded before redrawing so the list indices keep matching the
                // team array used for selection.
                await LoadBoard();
                teamChanged = true;
                draw();
            } catch (Exception e) { Fail(modal, e); }
        };
        var erase = new Button { Text = "Стереть аккаунт и имя", Left = 16, Top = 326, Width = 450 };
        erase.Click += async delegate {
            try {
                // Erasing requires only the member role, so accounts whose access is already
                // revoked can still be erased.
                if (list.SelectedIndex < 0 || TextOf(team[list.SelectedIndex], "role") != "member") throw new InvalidOperationException("Выберите сотрудника в списке команды.");
                var person = team[list.SelectedIndex];
                var confirmation = "Безвозвратно стереть аккаунт и имя сотрудника «" + TextOf(person, "name") + "»?";
                if (MessageBox.Show(modal, confirmation, "Стереть аккаунт и имя", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                await Api("erase-employee", new Dictionary<string, object> { { "id", Id(person) }, { "confirm", true } });
                await LoadBoard();
                teamChanged = true;
                draw();
            } catch (Exception e) { Fail(modal, e); }
        };
        d.Controls.Add(list); d.Controls.Add(new Label { Text = "ФИО", Left = 346, Top = 24, Width = 130 }); d.Controls.Add(name);
        d.Controls.Add(new Label { Text = "Логин", Left = 346, Top = 74, Width = 130 }); d.Controls.Add(login);
        d.Controls.Add(new Label { Text = "Временный пароль", Left = 346, Top = 124, Width = 130 }); d.Controls.Add(password);
        // The list is drawn even if the initial load fails, showing whatever team data was already
        // held.
        d.Controls.Add(create); d.Controls.Add(reset); d.Controls.Add(revoke); d.Controls.Add(erase); d.Shown += async delegate { try { await LoadBoard(); } catch (Exception e) { Fail(d, e); } draw(); };
        d.ShowDialog(modal);
        // The manager invite is offered only after the dialog closes, and only if the team changed
        // and the current user is a manager.
        if (teamChanged && manager) await ShowManagerInvite(d);
    }
    async Task ShowManagerInvite(Form modal) {
        var d = Dialog(modal, "Приглашение управляющего", 560, 170);
        var link = new TextBox { Left = 16, Top = 18, Width = 410, ReadOnly = true };
        var copy = new Button { Left = 438, Top = 16, Width = 96, Height = 28, Text = "Копировать", Enabled = false }; copy.Click += async delegate { Clipboard.SetText(link.Text); };
        d.Controls.Add(link); d.Controls.Add(copy);
        // Copy stays disabled until a link has actually been received.
        d.Shown += async delegate { try { var invitation = await Api("manager-invite", new Dictionary<string, object>()); link.Text = TextOf(invitation, "url"); link.Focus(); link.SelectAll(); copy.Enabled = true; } catch (Exception e) { Fail(d, e); } };
        d.ShowDialog(modal);
    }
    async Task StartTask(Form modal) {
        var d = Dialog(modal, "Новая задача", 570, 520); TextBox title = new() { Left = 140, Top = 16, Width = 400 }, description = new() { Left = 140, Top = 90, Width = 400, Height = 56, Multiline = true };
        var template = new Button { Text = "Из списка…", Left = 556 - 118, Top = 0, Width = 118, Height = 28, Anchor = AnchorStyles.Top | AnchorStyles.Right }; Dictionary<string, object> chosenTemplate = null;
        // The template is applied only if the dialog is still open when the selection returns; its
        // proofPhotos flag is later sent with the task.
        template.Click += async delegate { try { var chosen = await SelectTemplate(d); if (chosen != null && !d.IsDisposed) { chosenTemplate = chosen; title.Text = TextOf(chosen, "title"); description.Text = TextOf(chosen, "description"); } } catch (Exception e) { Fail(d, e); } };
        var priority = new FilterSelector { Left = 140, Top = 162, Width = 200 }; priority.Options.Add(new KeyValuePair<string, string>("normal", "Обычный")); priority.Options.Add(new KeyValuePair<string, string>("important", "Важный")); priority.SelectedIndex = 0;
        var repeat = new FilterSelector { Left = 140, Top = 196, Width = 320 };
        repeat.Options.Add(new KeyValuePair<string, string>("none", "Не повторять")); repeat.Options.Add(new KeyValuePair<string, string>("day", "Каждый день")); repeat.Options.Add(new KeyValuePair<string, string>("week", "Каждую неделю")); repeat.Options.Add(new KeyValuePair<string, string>("month", "Каждый месяц")); repeat.Options.Add(new KeyValuePair<string, string>("quarter", "Каждый квартал")); repeat.Options.Add(new KeyValuePair<string, string>("year", "Каждый год"));
        repeat.SelectedIndex = 0;
        Label dueCaption = new() { Text = "Дедлайн (по желанию)", Left = 16, Top = 130, Width = 124 };
        var no = new Button { Text = "Без дедлайна", Left = 276, Top = 126, Width = 128 };
        var due = new DateTimePicker { Left = 140, Top = 126, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false }; await PrepareCalendar(due);
        no.Click += delegate { due.Checked = false; };
        // Choosing a repeat schedule forces a first deadline; if none is set it defaults to the
        // current UTC date shifted by five hours.
        repeat.SelectedIndexChanged += delegate { bool repeating = repeat.SelectedIndex != 0; dueCaption.Text = repeating ? "Первый дедлайн" : "Дедлайн (по желанию)"; if (repeating && !due.Checked) { due.Value = DateTime.UtcNow.AddHours(5).Date; due.Checked = true; } };
        var people = new CheckedListBox { Left = 16, Top = 246, Width = 524, Height = 206 }; people.CheckOnClick = true;
        // The current user is excluded, managers are listed first, then everyone is sorted by the
        // displayed "name · login" text, ignoring case.
        var availablePeople = assignable.Where(person => Id(person) != userId).OrderBy(person => TextOf(person, "role") == "manager" ? 0 : 1).ThenBy(person => TextOf(person, "name") + " · " + TextOf(person, "login"), StringComparer.CurrentCultureIgnoreCase).Select(person => new KeyValuePair<int, string>(Id(person), (TextOf(person, "role") == "manager" ? "Управляющий · " : "") + TextOf(person, "name") + " · " + TextOf(person, "login"))).ToArray();
        foreach (var person in availablePeople) people.Items.Add(person.Value);
        d.Controls.Add(new Label { Text = "Название", Left = 16, Top = 20, Width = 108 }); d.Controls.Add(title);
        d.Controls.Add(new Label { Text = "Описание", Left = 16, Top = 90, Width = 120 }); d.Controls.Add(description); d.Controls.Add(template); d.Controls.Add(no); d.Controls.Add(due); d.Controls.Add(priority); d.Controls.Add(repeat); d.Controls.Add(new Label { Text = "Приоритет", Left = 16, Top = 168, Width = 108 }); d.Controls.Add(dueCaption); d.Controls.Add(repeat.Captioned("Повтор")); d.Controls.Add(new Label { Text = "Кому назначить задачу", Left = 16, Top = 228, Width = 240 }); d.Controls.Add(people);
        // When the submit handler does not complete, the method returns without reloading the
        // board.
        if (!await ConfigureSubmitButton(d, "Создать", async delegate {
            if (people.CheckedIndices.Count == 0) throw new InvalidOperationException("Выберите сотрудника.");
            // Checked indices map back through availablePeople, whose order matches the items
            // added to the list, so the two must be built from the same sequence.
            var assignees = people.CheckedIndices.Cast<int>().Select(i => availablePeople[i].Key).ToArray();
            // A repeating task sends only the date of its first deadline, while a one-off task
            // sends date and time; an unchecked picker sends null, meaning no deadline.
            await Api("tasks", new Dictionary<string, object> { { "title", title.Text }, { "description", description.Text }, { "assigneeId", assignees[0] }, { "assignees", assignees }, { "due", due.Checked && repeat.SelectedIndex != 0 ? due.Value.ToString("yyyy-MM-dd") : (due.Checked ? due.Value.ToString("yyyy-MM-dd HH:mm") : null) }, { "priority", priority.Selected.Key }, { "repeat", repeat.Selected.Key }, { "proofPhotos", chosenTemplate != null && Bool(chosenTemplate["proofPhotos"]) } });
            notificationsMuted = false;
            d.Close();
        })) return;
        await LoadBoard(); RenderSync();
    }
}
