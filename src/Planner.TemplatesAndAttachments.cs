/*
 * Dialogs, file transfer and background refreshes for the planner form, all through the shared Api
 * helper. One dialog picks or deletes task templates, and another inserts an @-mention into a
 * comment box. Attachments are uploaded in numbered base64 parts under a ticket returned by the
 * server. Downloads either decode inline content or fetch the same parts back into a temporary
 * file, which then takes the destination's place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form {
  private async Task<Dictionary<string, object>> ChooseTemplate(Form owner) {
    var data = await Api("templates");
    // If the owner closed while the request was pending, no dialog is shown and null is returned,
    // the same as a cancel.
    if (owner.IsDisposed) return null;
    var selected = default(Dictionary<string, object>);
    using (var modal = Dialog("Шаблоны задач", out var body, 480)) {
      body.Controls.Add(LabelFor("Шаблоны задач", true));
      var templates = Items(data, "templates").ToList();
      var list = new ListBox { Width = 510, Height = 275, Font = Palette.Strong, BackColor = Palette.White };
      Action load = null;
      load = () => {
        list.Items.Clear();
        list.Items.AddRange(templates.Select(template => (object)TextOf(template, "title")).ToArray());
        // Preselecting the first row lets the buttons work without a click. An empty list keeps
        // index -1, which both handlers check for.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
      };
      load();
      body.Controls.Add(list);
      if (templates.Count == 0) body.Controls.Add(LabelFor(
        "Сохраните образец из карточки любой своей задачи.", false));
      var actions = Row(new Padding(0, 6, 0, 0));
      body.Controls.Add(actions);
      QuietButton(actions, "Использовать").Click += (sender, args) => {
        if (list.SelectedIndex < 0) return;
        // The captured template is returned once ShowDialog ends. Closing the dialog any other way
        // leaves it null.
        selected = templates[list.SelectedIndex];
        modal.Close();
      };
      BindAction(QuietButton(actions, "Удалить шаблон"), async () => {
        if (list.SelectedIndex < 0) return;
        var template = templates[list.SelectedIndex];
        if (MessageBox.Show(modal, "Удалить шаблон «" + TextOf(template, "title") + "»?",
          "Шаблоны задач", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
          != DialogResult.Yes) return;
        await Api("templates", new Dictionary<string, object> {
          { "id", Id(template) }, { "remove", true } });
        // The local list changes only after the server call completes, so the list indexes stay
        // aligned with the templates list.
        templates.Remove(template);
        load();
      });
      modal.ShowDialog(owner);
    }
    return selected;
  }

  private async Task InsertMention(Form owner, string path, TextBox comment) {
    var data = await Api(path + "/mentionables");
    if (owner.IsDisposed) return;
    var members = Items(data, "people");
    using (var modal = Dialog("Упомянуть коллегу", out var body, 440)) {
      body.Controls.Add(LabelFor("Упомянуть коллегу", true));
      var list = new ListBox { Width = 510, Height = 265, Font = Palette.Strong };
      list.Items.AddRange(members
        .Select(person => (object)(TextOf(person, "name") + " · @" + TextOf(person, "login"))).ToArray());
      body.Controls.Add(list);
      if (members.Length > 0) list.SelectedIndex = 0;
      QuietButton(body, "Вставить упоминание").Click += (sender, args) => {
        if (list.SelectedIndex < 0) return;
        var insert = " @" + TextOf(members[list.SelectedIndex], "login") + " ";
        // Text length after the selection is replaced by the insert. For example, with MaxLength
        // 500, 495 characters, no selection and login "ann", the insert " @ann " gives 501, so
        // nothing is inserted and the dialog stays open.
        if (comment.TextLength - comment.SelectionLength + insert.Length > comment.MaxLength) return;
        comment.SelectedText = insert;
        modal.Close();
        comment.Focus();
      };
      modal.ShowDialog(owner);
    }
  }

  private async Task<string> UploadAttachment(string path, string source, object version, Action<int, int> progress) {
    using (var reader = new BinaryReader(File.OpenRead(source))) {
      var remaining = FileAttachmentSize(reader.BaseStream.Length);
      var start = await Api(path + "/file-start", new Dictionary<string, object> {
        { "name", Path.GetFileName(source) },
        { "version", version },
        { "size", remaining }
      });
      var ticket = TextOf(start, "ticket");
      // Ceiling division. A size of 10 with a part size of 4 gives (10+3)/4 = 3 parts of 4, 4 and
      // 2 bytes.
      var parts = (remaining + AttachmentPartSize - 1) / AttachmentPartSize;
      progress(0, parts);
      for (var part = 0; part < parts; part++) {
        var size = Math.Min(AttachmentPartSize, remaining);
        var bytes = reader.ReadBytes(size);
        // A short read means the file got shorter after its size was taken, so the upload stops
        // instead of sending a truncated part.
        if (bytes.Length != size) throw new IOException("Файл изменился во время загрузки.");
        await Api(path + "/file-part", new Dictionary<string, object> {
          { "ticket", ticket },
          { "version", version },
          { "part", part },
          { "content", Convert.ToBase64String(bytes) }
        });
        // Shrinking the remaining count makes the final Math.Min yield the leftover bytes.
        remaining -= size;
        progress(part + 1, parts);
      }
      return ticket;
    }
  }

  private async Task DownloadAttachment(string path, Dictionary<string, object> info, string destination) {
    // The random temporary name sits beside the destination, so the later Replace or Move stays in
    // one directory. CreateNew refuses to reuse an existing file.
    var temporary = Path.Combine(Path.GetDirectoryName(destination), ".planner-" + Guid.NewGuid().ToString("N") + ".tmp");
    try {
      using (var stream = File.Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        if (!info.ContainsKey("ticket")) {
          var content = Convert.FromBase64String(TextOf(info, "content"));
          stream.Write(content, 0, content.Length);
        } else {
          var size = FileAttachmentSize(Convert.ToInt64(info["size"]));
          var parts = (size + AttachmentPartSize - 1) / AttachmentPartSize;
          var ticket = Uri.EscapeDataString(TextOf(info, "ticket"));
          for (var part = 0; part < parts; part++) {
            var data = await Api(path + "/file-part?ticket=" + ticket + "&part=" + part);
            var bytes = Convert.FromBase64String(TextOf(data, "content"));
            // Each part must have exactly its expected length. With size 10 and part size 4, part
            // 2 must hold min(4, 10-8) = 2 bytes.
            if (bytes.Length != Math.Min(AttachmentPartSize, size - part * AttachmentPartSize)) throw new IOException("Часть файла повреждена.");
            stream.Write(bytes, 0, bytes.Length);
          }
        }
      }
      // File.Replace needs an existing destination and File.Move needs an absent one, hence the
      // branch.
      if (File.Exists(destination)) File.Replace(temporary, destination, null);
      else File.Move(temporary, destination);
    } finally {
      // After a successful move the temporary file is gone and File.Delete does nothing. After a
      // failure it removes the partial file.
      File.Delete(temporary);
    }
  }

  private async void CheckUpdatesLater() {
    // Waits 1800 ms, then skips the check if the form has been disposed in the meantime.
    await Task.Delay(1800);
    if (IsDisposed) return;
    await CheckUpdates(false);
  }

  private async void RefreshActivity() {
    // Presence and inbox refresh run concurrently, and the method waits for both.
    await Task.WhenAll(RefreshPresence(), RefreshInbox());
  }

  private async void RestoreSessionLater() {
    await RestoreSession();
  }
}
