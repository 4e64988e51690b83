/*
 * Runs a chat page that loads a thread's messages in pages, switches between channel lists and
 * sends messages. SelectChannel keeps the current draft, resets the paging fields and clears the
 * history before loading the newest page. ShowSection rebuilds the list under the filling flag and
 * then selects. LoadMessages and SendMessage set loading or sending, await planner.Api, then apply
 * results through onPage only while the session and thread still match. Each then clears its flag
 * through onPage in a finally. The event handlers are async void wrappers over select, load and
 * submit.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Concurrent;

internal sealed partial class Planner : Form
{
	private sealed partial class ChatPage
	{
		internal sealed partial class MessageRequest
		{
			/// <summary>
			/// LoadMessages queues this from its finally, so the loading flag clears after success
			/// or failure alike.
			/// </summary>
			public void Finish()
			{
				chat.loading = false;
				chat.setState();
			}

		}

		public async Task LoadMessages(bool earlier)
		{
			MessageRequest request = new MessageRequest();
			request.chat = this;
			request.earlier = earlier;
			// This check runs before loading is set, so a call with no thread, or one made while a
			// load is in flight, returns without changing any state.
			if ((path == null) || loading || page.IsDisposed)
			{
				return;
			}
			request.requested = path;
			// Older pages ask for messages before the oldest shown id, and newer pages ask for
			// messages after the latest. On a freshly selected thread both are 0, so the first
			// request is "&after=0".
			request.cursor = request.earlier ? oldest : latest;
			loading = true;
			setState();
			try
			{
				try
				{
					Dictionary<string, object> result = await planner.Api(request.requested + (request.earlier ? "&before=" : "&after=") + request.cursor, null);
					onPage(() =>
					{
						// A result is dropped if the page closed, the cookies object changed or
						// the user switched threads while the request was pending, because the
						// fields below belong to the current thread.
						if (page.IsDisposed || !object.ReferenceEquals(session, planner.cookies) || (request.requested != path))
						{
							return;
						}
						Dictionary<string, object>[] messages = Planner.Items(result, "messages");
						archived = Convert.ToBoolean(result["archived"]);
						status.Text = archived ? "Архив · только чтение" : ((messages.Length == 0) && (latest == 0L) ? "Сообщений пока нет" : "");
						// A refresh for newer messages leaves more untouched; only backward pages
						// and the first load set it.
						if (request.earlier || (request.cursor == 0L))
						{
							more = Convert.ToBoolean(result["more"]);
						}
						if (messages.Length == 0)
						{
							return;
						}
						// The first element is taken as the oldest. For example, a first load of
						// ids 40..60 sets oldest 40 and latest 60; a later backward page of 20..39
						// moves oldest to 20 and leaves latest at 60.
						if ((oldest == 0L) || request.earlier)
						{
							oldest = Convert.ToInt64(messages[0]["id"]);
						}
						if (request.earlier == false)
						{
							latest = Convert.ToInt64(messages[messages.Length - 1]["id"]);
						}
						// This is measured before rows are added. An empty view, or one within 40
						// pixels of its end, counts as at the bottom and will follow the new
						// messages.
						bool atBottom = (history.Controls.Count == 0) || ((history.VerticalScroll.Value + history.ClientSize.Height) >= (history.DisplayRectangle.Height - 40));
						Control first = null;
						history.SuspendLayout();
						try
						{
							int insertAt = 0;
							foreach (Dictionary<string, object> message in messages)
							{
								Panel row = new Panel() { Margin = new Padding(0, 0, 0, 8), BackColor = Palette.Canvas };
								bool mine = Convert.ToInt32(message["sender_id"]) == Planner.Id(planner.profile);
								Surface bubble = new Surface(mine ? Palette.AccentWash : Palette.White, Palette.Border, 11) { Tag = mine };
								DateTime sent = new DateTime(1970, 1, 1).AddSeconds(Convert.ToDouble(message["created"])).AddHours(5);
								string author = mine ? "Вы" : Planner.TextOf(message, "name");
								Label header = Planner.StyledLabel(author + " · " + sent.ToString("dd.MM HH:mm", Planner.Russian), Palette.SmallStrong, Palette.Accent, new Padding(0));
								header.Location = new Point(10, 8);
								Label text = Planner.StyledLabel(Planner.TextOf(message, "body"), Palette.Small, Palette.Ink, new Padding(0));
								text.Location = new Point(10, header.Bottom + 3);
								bubble.Controls.Add(header);
								bubble.Controls.Add(text);
								row.Controls.Add(bubble);
								history.Controls.Add(row);
								// A backward batch is moved to the top as it is added. insertAt
								// grows 0, 1, 2, so the batch keeps its order above the existing
								// rows; forward rows stay appended.
								if (request.earlier)
								{
									history.Controls.SetChildIndex(row, insertAt++);
								}
								if (first == null)
								{
									first = row;
								}
							}
							resizeBubbles();
						}
						finally
						{
							history.ResumeLayout(true);
						}
						// After an earlier page, the view shows the first inserted row and skips
						// the follow-to-bottom step.
						if (request.earlier && (first != null))
						{
							history.ScrollControlIntoView(first);
							return;
						}
						if (atBottom && (history.Controls.Count > 0))
						{
							history.ScrollControlIntoView(history.Controls[history.Controls.Count - 1]);
						}
					});
				}
				catch (SessionExpiredException error)
				{
					// An expired session is reported through planner; any other failure shows the
					// request's own load error.
					onPage(() => planner.ReportActionError(error, planner));
				}
				catch (Exception)
				{
					onPage(request.ShowLoadError);
				}
			}
			finally
			{
				onPage(request.Finish);
			}
		}

		public async Task SelectChannel()
		{
			if (filling || page.IsDisposed)
			{
				return;
			}
			if (path != null)
			{
				// The draft is stored under the old path before path is replaced.
				drafts[path] = input.Text;
			}
			int index = channels.SelectedIndex;
			planner.chatSection = section;
			planner.chatEntry = index < 0 ? 0 : Planner.Id(shown[index]);
			path = index < 0 ? null : "chat/thread?kind=" + (section == 0 ? "direct" : "task") + "&id=" + Planner.Id(shown[index]);
			title.Text = index < 0 ? "Выберите чат" : Planner.TextOf(shown[index], "name");
			oldest = latest = 0L;
			archived = section == 2;
			more = false;
			// Disposing a child removes it from its parent, so index 0 always reaches the next row
			// until the list is empty.
			while (history.Controls.Count > 0)
			{
				history.Controls[0].Dispose();
			}
			status.Text = path == null ? (shown.Length == 0 ? "В этом разделе пока нет чатов" : "Выберите собеседника или задачу") : "Загрузка…";
			string draft;
			// A stored draft for the new thread is restored; otherwise the box is cleared.
			input.Text = path != null && drafts.TryGetValue(path, out draft) ? draft : "";
			setState();
			await load(false);
		}

		public async Task ShowSection(int preferred)
		{
			int tab = section;
			for (int index = 0; index < tabButtons.Length; index++)
			{
				Planner.MarkSelected(tabButtons[index], index == tab);
			}
			// Rebuilding the list raises selection changes; the flag makes SelectChannel ignore
			// them until the list is complete.
			filling = true;
			try
			{
				// Tabs 1 and 2 both list groups and split them by their archived flag; tab 0 lists
				// people.
				if (tab != 0)
				{
					shown = Planner.Items(directory, "groups").Where(group => Convert.ToBoolean(group["archived"]) == (tab == 2)).ToArray();
				}
				else
				{
					shown = Planner.Items(directory, "people");
				}
				channels.Items.Clear();
				channels.Items.AddRange(shown.Select(item => (object)Planner.TextOf(item, "name")).ToArray());
				if (shown.Length > 0)
				{
					// If the preferred id is absent, nothing is selected and select shows the
					// prompt text.
					int found = Array.FindIndex(shown, item => Planner.Id(item) == preferred);
					if (found >= 0)
					{
						channels.SelectedIndex = found;
					}
				}
			}
			finally
			{
				filling = false;
			}
			await select();
		}

		public async Task SendMessage()
		{
			string channel = path;
			string body = input.Text.Trim();
			if (sending || archived || (channel == null) || body.Length == 0)
			{
				return;
			}
			// A retry of the same body in the same thread reuses the nonce, so a resend after a
			// failure carries the same value. New text or a new thread gets a fresh nonce.
			if ((channel != lastPath || body != lastBody) || (nonce == null))
			{
				lastPath = channel;
				lastBody = body;
				nonce = Guid.NewGuid().ToString("N");
			}
			sending = true;
			setState();
			try
			{
				try
				{
					Dictionary<string, object> payload = new Dictionary<string, object>();
					payload.Add("body", body);
					payload.Add("nonce", nonce);
					await planner.Api(channel, payload);
					// This starts as a completed task, so the await below finishes at once
					// whenever the callback does not start a reload.
					Task refreshed = Task.FromResult<int>(0);
					onPage(() =>
					{
						if (!object.ReferenceEquals(session, planner.cookies))
						{
							return;
						}
						// The nonce and draft are cleared only once the send succeeded and the
						// session is unchanged.
						nonce = null;
						drafts[channel] = "";
						if (path == channel)
						{
							input.Clear();
							refreshed = load(false);
						}
					});
					await refreshed;
				}
				catch (Exception error)
				{
					onPage(() => planner.ReportActionError(error, planner));
				}
			}
			finally
			{
				// Focus returns to the box only when setState left it enabled.
				onPage(() =>
				{
					sending = false;
					setState();
					if (input.Enabled)
					{
						input.Focus();
					}
				});
			}
		}

		public async void ChannelChanged(object sender, EventArgs e)
		{
			await select();
		}

		public async void EarlierClicked(object sender, EventArgs e)
		{
			await load(true);
		}

		public async void SendClicked(object sender, EventArgs e)
		{
			await submit();
		}

		/// <summary>
		/// Only Ctrl+Enter sends; SuppressKeyPress stops that keystroke from also reaching the box.
		/// </summary>
		public async void InputKeyDown(object sender, KeyEventArgs args)
		{
			if (!args.Control || args.KeyCode != Keys.Return)
			{
				return;
			}
			args.SuppressKeyPress = true;
			await submit();
		}
	}
}
