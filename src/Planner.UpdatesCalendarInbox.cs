/*
 * Checks for a newer release and installs it, builds the calendar's navigation controls, and fills
 * the board and near-term task lists, all inside the planner form. The update check reads signed
 * release metadata, compares its version with the running assembly, asks the user, then downloads
 * the file and checks it against the signed length and SHA-256 before installing and closing the
 * form. The inbox path runs from a poll event through RefreshInbox to ReadInbox, which updates the
 * unread count on the inbox button and in the window title. The checkingUpdates and fetchingInbox
 * flags stop a second check or fetch from starting while one is still awaiting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Text;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Planner : Form
{
    async Task CheckUpdates(bool manual)
    {
        // The flag is tested and set on the UI thread before the first await, so a second call
        // made while a check is pending returns at once.
        if (checkingUpdates)
        {
            return;
        }
        checkingUpdates = true;
        var offered = false;
        try
        {
            var info = await Task.Run(ReadLatestRelease);
            var data = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(info));
            // The form may have closed during the await, so nothing touches it after disposal.
            if (IsDisposed)
            {
                return;
            }
            var remoteVersionText = TextOf(data, "version");
            var length = Convert.ToInt32(data["length"]);
            var sha = TextOf(data, "sha256");
            Version remote;
            // A bad version string and a failed signature check over version, length and hash both
            // count as invalid metadata.
            if (!Version.TryParse(remoteVersionText, out remote) || !ValidRelease(remoteVersionText, length, sha, TextOf(data, "signature")))
            {
                throw new InvalidDataException("Подпись сведений об обновлении не прошла проверку.");
            }
            if (remote <= Assembly.GetExecutingAssembly().GetName().Version)
            {
                if (manual)
                {
                    MessageBox.Show(this, "У вас уже последняя версия.", "Обновления");
                }
                return;
            }
            // The default button is "No", so pressing Enter declines the update.
            if (MessageBox.Show(this, "Доступна версия " + remoteVersionText + ". Скачать её и перезапустить планер?", "Доступно обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            offered = true;
            // The download is capped at 50 * 1024 * 1024 bytes.
            var bytes = await Task.Run(delegate { return ReadReleaseFile("PlanerCommand.exe", 50 * 1024 * 1024); });
            if (IsDisposed)
            {
                return;
            }
            using (var check = SHA256.Create())
            {
                // The hash becomes lowercase hex with no separators, e.g. bytes AB 01 give
                // "AB-01", then "ab01", to match the signed sha256 text by ordinal comparison.
                var actual = BitConverter.ToString(check.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                // Both the byte count and the hash must match the signed metadata before anything
                // is installed.
                if (bytes.Length != length || !string.Equals(actual, sha, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Скачанный файл не прошёл проверку.");
                }
            }
            InstallRelease(bytes);
            Close();
        }
        catch (Exception ex)
        {
            // Failures reach the user only for a manual check or after they accepted the offer, so
            // a background check that fails stays silent.
            if (manual || offered)
            {
                if (!IsDisposed)
                {
                    MessageBox.Show(this, "Не удалось обновить планер. " + ex.Message, "Обновления", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
        }
        finally
        {
            checkingUpdates = false;
        }
    }

    // Листает календарь и подгоняет сетку; в месячном режиме — на месяц, а не на семь суток
    void AddMonthChrome(int weeks, BufferedPage scroll, BufferedLayout grid, ToolTip fullTitles, Action redraw)
    {
        Action<int> shift = delegate(int direction)
        {
            // One click moves the view forward or back by one step in whichever mode is active.
            calendarDate = monthCalendar ? calendarDate.AddMonths(direction) : calendarDate.AddDays(7 * direction);
            redraw();
        };
        var prevButton = CalendarButton("‹", delegate { shift(-1); });
        var nextButton = CalendarButton("›", delegate { shift(1); });
        var todayButton = CalendarButton("Сегодня", delegate
        {
            // The date for "today" is taken when the button is clicked, so it follows midnight.
            calendarDate = Palette.Today();
            redraw();
        });
        var weekButton = CalendarButton("Неделя", delegate
        {
            monthCalendar = false;
            redraw();
        });
        var monthButton = CalendarButton("Месяц", delegate
        {
            monthCalendar = true;
            redraw();
        });
        prevButton.Left = 12;
        prevButton.Top = 8;
        prevButton.Width = 34;
        nextButton.Left = 48;
        nextButton.Top = 8;
        nextButton.Width = 34;
        todayButton.Left = 88;
        todayButton.Top = 8;
        todayButton.Width = 92;
        weekButton.Left = 188;
        weekButton.Top = 8;
        monthButton.Left = 284;
        monthButton.Top = 8;
        monthButton.Width = 78;
        // The tooltip is tied to the scroll page's lifetime, so it is disposed with the page.
        scroll.Disposed += delegate
        {
            fullTitles.Dispose();
        };
        calendarControls.Add(prevButton);
        calendarControls.Add(nextButton);
        calendarControls.Add(todayButton);
        calendarControls.Add(weekButton);
        calendarControls.Add(monthButton);
        Action resize = delegate
        {
            // The grid keeps at least 760 px of width and a height of 30 plus a fixed row height
            // per week, e.g. 6 weeks in month mode need 30 + 6 * 105 = 660 px; a larger viewport
            // minus its scrollbar wins.
            grid.Size = new Size(Math.Max(760, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth), Math.Max(30 + weeks * (monthCalendar ? 105 : 160), scroll.ClientSize.Height - SystemInformation.HorizontalScrollBarHeight));
        };
        scroll.Resize += delegate
        {
            resize();
        };
    }

    void FillBoardPage(FlowLayoutPanel items, Dictionary<string, object>[] near, DateTime today)
    {
        FillTaskCards(items, near, false, today);
        Action fit = delegate
        {
            // Each card is taken as 40 px tall; when the stack is taller than the panel, room for
            // the vertical scrollbar is left, e.g. 12 cards need 480 px, so a 400 px panel narrows
            // every card by the scrollbar width.
            var height = items.Controls.Count * 40;
            var width = Math.Max(1, items.Width - (height > items.Height ? SystemInformation.VerticalScrollBarWidth + 2 : 2));
            foreach (Control card in items.Controls)
            {
                card.Width = width;
            }
        };
        items.Resize += delegate { fit(); };
        // Cards are matched to tasks by position, so this relies on FillTaskCards adding one card
        // per task in order.
        for (var index = 0; index < near.Length && index < items.Controls.Count; index++)
        {
            var task = near[index];
            items.Controls[index].Click += async delegate
            {
                await OpenTask(task, null);
            };
        }
    }

    void AddNearLists(Control container, Dictionary<string, object>[] tasks)
    {
        var today = Palette.Today();
        // Groups are overdue, due today, and due within the next seven days, so with today the
        // 10th a task due the 17th is listed and one due the 18th is not.
        var groups = new[]
        {
            tasks.Where(task => Overdue(task, today)).ToArray(),
            tasks.Where(task => DueDate(task) == today).ToArray(),
            tasks.Where(task => DueDate(task) > today && DueDate(task) <= today.AddDays(7d)).ToArray()
        };
        foreach (var rows in groups)
        {
            if (rows.Length == 0)
            {
                continue;
            }
            var list = new ListBox();
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.Items.AddRange(rows.Select(row => TextOf(row, "title") + " · " + DueLabel(row, today)).ToArray());
            // The list is as wide as its longest measured line.
            list.Width = rows.Max(row => TextRenderer.MeasureText(TextOf(row, "title") + " · " + DueLabel(row, today), list.Font).Width);
            list.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                // The index is negative when the list has nothing to draw.
                if (args.Index < 0)
                {
                    return;
                }
                var selected = (args.State & DrawItemState.Selected) != 0;
                using (var fill = new SolidBrush(selected ? Palette.AccentWash : Palette.White))
                {
                    args.Graphics.FillRectangle(fill, args.Bounds);
                }
                TextRenderer.DrawText(args.Graphics, Convert.ToString(list.Items[args.Index]), list.Font, args.Bounds, Palette.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            list.Click += async delegate
            {
                if (list.SelectedIndex >= 0)
                {
                    // Items were added from rows in order, so the selected index picks the
                    // matching task.
                    await OpenTask(rows[list.SelectedIndex], null);
                }
            };
            list.KeyDown += async delegate(object sender, KeyEventArgs args)
            {
                if (args.KeyCode == Keys.Enter && list.SelectedIndex >= 0)
                {
                    await OpenTask(rows[list.SelectedIndex], null);
                }
            };
            container.Controls.Add(list);
        }
    }

    async Task<Dictionary<string, object>> ReadInbox()
    {
        // The cookie object is captured before the await; if it has been replaced by the time the
        // reply arrives, the reply belongs to another session and is dropped.
        var session = cookies;
        var inboxData = await Api("inbox", null);
        if (!object.ReferenceEquals(cookies, session) || IsDisposed)
        {
            return null;
        }
        unreadInbox = Convert.ToInt32(inboxData["unread"]);
        if (inboxButton != null && !inboxButton.IsDisposed)
        {
            inboxButton.Text = InboxLabel();
        }
        // The window title carries the same count as the inbox button.
        Text = Text.Split('(')[0].TrimEnd() + (unreadInbox > 0 ? " (" + unreadInbox + ")" : "");
        return inboxData;
    }

    async Task RefreshInbox()
    {
        if (profile == null || fetchingInbox || IsDisposed)
        {
            return;
        }
        fetchingInbox = true;
        try
        {
            // Errors from the fetch are dropped, and finally clears the flag so a later call can
            // fetch again.
            try
            {
                await ReadInbox();
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            fetchingInbox = false;
        }
    }

    async void PollInbox(object sender, EventArgs args)
    {
        // RefreshInbox catches errors from the fetch itself, so an exception from ReadInbox does
        // not reach this async void handler.
        await RefreshInbox();
    }
}
