/*
 * HelpPage loads the user's support threads and the payment contact details. It then builds a box
 * for a new question, a clickable card per thread and a contact card. Sending a question posts it
 * and opens a ChatPage for the thread id returned. ChatPage draws one thread's messages as bubbles
 * aligned by sender, with a reply box below. After each build it runs a 10-second poll that
 * rebuilds the page through Reload only when the server's message count differs from the count
 * last drawn. State turns status codes into the wording both pages show.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WebsiteManager;

/// <summary>Help — describe a problem, our team replies from this same window.</summary>
public sealed class HelpPage : PageBase
{
    protected override async Task<UIElement> Build()
    {
        var threads = (await App.Api.Get("/support/threads"))["threads"]!.AsArray();
        var paymentInfo = await App.Api.Get("/payments/options");
        var (scroller, stack) = Ui.Page("Help");

        var question = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var msg = new ContentControl();
        // The button gets an empty action, and the real handler is attached afterwards because the
        // handler refers to send, which cannot be used inside its own initialiser.
        var send = Ui.Btn("Send", true, () => { });
        send.Click += async (_, _) =>
        {
            // Empty or whitespace-only text sends nothing.
            if (question.Text.Trim().Length == 0) return;
            // The button is disabled while the request runs, so a double click cannot post twice;
            // finally re-enables it after success or error.
            send.IsEnabled = false;
            try
            {
                var made = await App.Api.Post("/support/threads", new { question = question.Text.Trim() });
                // The response carries the new thread, whose id opens straight into its
                // conversation.
                MainWindow.Instance.Open(new ChatPage(Fmt.S(made["thread"], "id")));
            }
            catch (ApiException ex) { msg.Content = Ui.Error(ex.Display); }
            finally { send.IsEnabled = true; }
        };

        stack.Children.Add(Ui.Card(
            Ui.H2("Ask a question"),
            Ui.Muted("Our assistant answers right away. For payments, or when it cannot help, a person from our team replies — usually within a few hours, and you also get an email."),
            question,
            msg,
            Ui.Wrap(send)));
        stack.Children.Add(Ui.H2("Your questions"));

        if (threads.Count == 0) stack.Children.Add(Ui.Muted("No questions yet."));
        foreach (var t in threads)
        {
            stack.Children.Add(Ui.ClickCard(() => MainWindow.Instance.Open(new ChatPage(Fmt.S(t, "id"))),
                Ui.Row(
                    Ui.Stack(
                        Ui.Text(Fmt.S(t, "subject"), true),
                        Ui.Muted($"{State(Fmt.S(t, "status"))} · {Fmt.Date(Fmt.S(t, "last_message_at"))}")),
                    Fmt.B(t, "unread") ? Ui.Pill("New answer", Tone.Good) : null)));
        }

        stack.Children.Add(WalletPage.ContactCard(paymentInfo["contact"]));
        return scroller;
    }

    /// <summary>
    /// Unknown status codes are shown as they are, so "pending" stays "pending".
    /// </summary>
    public static string State(string s) => s switch
    {
        "ai" => "The assistant answers",
        "waiting_admin" => "Waiting for our team",
        "answered" => "Our team answered",
        "closed" => "Closed",
        _ => s,
    };
}

/// <summary>Back-and-forth with the team — refreshes on its own so a new answer appears without a restart.</summary>
public sealed class ChatPage : PageBase
{
    private readonly string id;
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// The number of messages the last Build drew; the poll compares it with the server's count to
    /// decide whether to rebuild.
    /// </summary>
    private int shown = -1;

    public ChatPage(string id)
    {
        this.id = id;
        timer.Tick += async (_, _) =>
        {
            // Stopping at the start of each tick keeps polls from overlapping while the request is
            // awaited.
            timer.Stop();
            // Once the page has been left, polling ends here for good, because the timer is not
            // restarted.
            if (!IsLoaded) return;
            try
            {
                var doc = await App.Api.Get("/support/threads/" + id);
                var count = doc["thread"]!["messages"]?.AsArray().Count ?? 0;
                // A reload ends this tick without restarting the timer, because Build starts it
                // again itself.
                if (count != shown) { await Reload(); return; }
            }
            catch (ApiException) { }
            timer.Start();
        };
        Unloaded += (_, _) => timer.Stop();
    }

    protected override async Task<UIElement> Build()
    {
        var thread = (await App.Api.Get("/support/threads/" + id))["thread"]!;
        var messages = thread["messages"]?.AsArray() ?? [];
        shown = messages.Count;

        var (scroller, stack) = Ui.Page(Fmt.S(thread, "subject"), true,
            Ui.Pill(HelpPage.State(Fmt.S(thread, "status")), Fmt.S(thread, "status") == "waiting_admin" ? Tone.Warn : Tone.Good));

        foreach (var m in messages)
        {
            var from = Fmt.S(m, "from");
            // The customer's own messages sit on the right with a wide left margin; team and
            // assistant messages sit on the left.
            var mine = from == "customer";
            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(mine
                    ? Color.FromRgb(238, 240, 255)
                    : from == "admin" ? Color.FromRgb(231, 246, 236) : Colors.White),
                BorderBrush = (Brush)Application.Current.Resources["Border"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(mine ? 120 : 0, 0, mine ? 0 : 120, 10),
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Child = Ui.Stack(
                    Ui.Muted((mine ? "You" : from == "admin" ? "NorvaZa team" : "Assistant") + " · " + Fmt.Date(Fmt.S(m, "at"))),
                    Ui.Text(Fmt.S(m, "text"), false)),
            });
        }

        var reply = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70 };
        var msg = new ContentControl();
        var send = Ui.Btn("Send", true, () => { });
        send.Click += async (_, _) =>
        {
            if (reply.Text.Trim().Length == 0) return;
            send.IsEnabled = false;
            // On success the page reloads and builds a fresh, enabled button, so this button is
            // re-enabled only on error.
            try { await App.Api.Post("/support/threads/" + id + "/messages", new { message = reply.Text.Trim() }); await Reload(); }
            catch (ApiException ex) { msg.Content = Ui.Error(ex.Display); send.IsEnabled = true; }
        };

        stack.Children.Add(Ui.Card(Ui.Text("Write a reply", false), reply, msg, Ui.Wrap(send)));
        // Each build restarts polling, so a reload caused by the poll or by sending a reply keeps
        // watching for new answers.
        timer.Start();
        return scroller;
    }
}
