/*
 * Builds the wallet screen from four API reads: the wallet balance with its transaction history,
 * the payment options, existing payment orders, and referral details. Build lays out a credit
 * gauge, a package picker with a payment-method list, a contact card, an optional referral card,
 * the order list and the credit history. The picker keeps the chosen package key in one local that
 * the card click handlers, Refresh and the Continue button all share. Continue posts that key and
 * the selected method as a new order, then opens the order's page.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WebsiteManager;

public sealed class WalletPage : PageBase
{
    protected override async Task<UIElement> Build()
    {
        // Each request is awaited before the next one is sent, so the four reads run one after
        // another.
        var balance = await App.Api.Get("/me/wallet");
        var options = await App.Api.Get("/payments/options");

        var orders = (JsonArray)(await App.Api.Get("/payments/orders"))["orders"]!;
        var referral = (await App.Api.Get("/me/referral"))["referral"];

        var wallet = balance["wallet"]!;

        var (scroll, page) = Ui.Page("Wallet");

        // TryParse leaves the value at 0 when the text does not parse, so a missing field counts
        // as zero.
        double.TryParse(Fmt.S(wallet, "available"), NumberStyles.Any, CultureInfo.InvariantCulture, out var available);
        double.TryParse(Fmt.S(wallet, "total_credited"), NumberStyles.Any, CultureInfo.InvariantCulture, out var credited);

        // The gauge fill is available divided by credited, times 100, and is 0 when nothing was
        // credited, which avoids dividing by zero; 250 of 1000 gives 25. Its label floors
        // available times 100, so 12.345 becomes 1234, shown as "1,234".
        page.Children.Add(Ui.Hero(
            new Gauge(130, credited > 0 ? (available / credited) * 100 : 0,
                      Math.Floor((decimal)available * 100).ToString("N0", CultureInfo.InvariantCulture),
                      "credits", (Palette.Lime, Palette.Cyan)),
            Fmt.Credits(Fmt.S(wallet, "available")) + " available",
            $"Used {Fmt.Credits(Fmt.S(wallet, "total_used"))} of {Fmt.Credits(Fmt.S(wallet, "total_credited"))} added. 100 credits = $1.",
            "Checks are free. Fixing with AI uses credits, and always shows the price first."));

        var buy = new StackPanel();
        buy.Children.Add(Ui.Row(Ui.H2("Buy credits"), Ui.Pill("One-time · no subscription", Tone.Brand)));

        // Missing arrays become empty, which routes the section to the message branch below.
        var packages = (JsonArray?)options["packages"] ?? [];
        var methods = (JsonArray?)options["methods"] ?? [];

        // The disabled message takes priority over the no-method message when both conditions
        // hold.
        if (!Fmt.B(options, "enabled") || methods.Count == 0 || packages.Count == 0)
        {
            buy.Children.Add(Ui.Muted(!Fmt.B(options, "enabled")
                ? "Buying credits is not open right now. Please contact us below."
                : "No payment method is available right now. Please contact us below."));
        }
        else
        {
            // The second package is preselected when there are at least two, otherwise the only
            // one: 3 packages give index 1, and 1 package gives index 0. Count is at least 1 here
            // because this branch needs a package.
            var chosen = Fmt.S(packages[Math.Min(1, packages.Count - 1)], "key");
            var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
            var cards = new List<(Border Card, string Key)>();

            foreach (var p in packages)
            {
                var key = Fmt.S(p, "key");
                // A missing bonus counts as 0, so no bonus pill is added.
                var bonus = Fmt.I(p, "bonus") ?? 0;
                var inner = Ui.Stack(
                    new TextBlock { Text = Fmt.S(p, "label"), Foreground = Palette.MutedBrush, FontSize = 12 },
                    new TextBlock { Text = "$" + Fmt.S(p, "usd"), FontSize = 26, FontWeight = FontWeights.Bold },
                    Ui.Text((Fmt.I(p, "credits") ?? 0).ToString("N0", CultureInfo.InvariantCulture) + " credits", true));
                if (bonus > 0) inner.Children.Add(Ui.Pill("+" + bonus.ToString("N0", CultureInfo.InvariantCulture) + " free", Tone.Good));
                if (Fmt.S(p, "pkr").Length > 0) inner.Children.Add(Ui.Muted("about Rs " + int.Parse(Fmt.S(p, "pkr")).ToString("N0", CultureInfo.InvariantCulture)));
                // The click writes the shared chosen variable, which the Continue handler reads
                // later, then repaints all borders.
                var card = Ui.ClickCard(() => { chosen = key; Refresh(); }, inner);
                // Leaving a card reruns Refresh, so its border again shows whether it is the
                // chosen one.
                card.MouseLeave += (_, _) => Refresh();
                card.Width = 170;
                card.Margin = new Thickness(0, 0, 12, 12);
                cards.Add((card, key));
                wrap.Children.Add(card);
            }
            buy.Children.Add(wrap);
            // Refresh runs after every card is in the list, so the preselected card is highlighted
            // from the start. A local function can be called before its declaration.
            Refresh();

            var method = new ComboBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var m in methods)
            {
                method.Items.Add(new ComboBoxItem
                {
                    Content = Fmt.S(m, "name") + (Fmt.S(m, "currency") == "USD" ? " (pay in US dollars)" : ""),
                    Tag = Fmt.S(m, "key"),
                });
            }
            // At least one method exists in this branch, so SelectedItem is set when Continue
            // reads it.
            method.SelectedIndex = 0;

            var msg = new ContentControl();
            buy.Children.Add(Ui.Text("Pay with", false));
            buy.Children.Add(method);
            buy.Children.Add(msg);

            buy.Children.Add(Ui.Btn("Continue", true, async () =>
            {
                try
                {
                    // The method is sent as the key stored in the item's Tag, not as the display
                    // text.
                    var response = await App.Api.Post("/payments/orders",
                        new { package = chosen, method = (method.SelectedItem as ComboBoxItem)!.Tag as string });
                    MainWindow.Instance!.Open(new OrderPage(Fmt.S(response["order"]!, "id")));
                }
                catch (ApiException exc)
                {
                    // Only ApiException is shown inline under the method list. Other exceptions
                    // are not caught here.
                    msg.Content = Ui.Error(exc.Display);
                }
            }));
            buy.Children.Add(Ui.Muted("Next you see where to send the money. Credits are added after we confirm that it arrived."));

            void Refresh()
            {
                foreach (var (c, k) in cards)
                {
                    // The chosen card gets the brand brush at thickness 2. The others use the
                    // app's "Border" resource at thickness 1.
                    c.BorderBrush = k == chosen ? Palette.Brand(0) : (Brush)Application.Current.Resources["Border"];
                    c.BorderThickness = new Thickness(k == chosen ? 2 : 1);
                }
            }
        }

        page.Children.Add(Ui.Card(buy));

        page.Children.Add(ContactCard(options["contact"]));

        // The referral card appears only when the referral's enabled flag is set.
        if (Fmt.B(referral, "enabled"))
        {
            var code = Fmt.S(referral, "code");
            var link = Fmt.S(referral, "link");
            page.Children.Add(Ui.Card(
                Ui.H2("Invite friends, earn credits"),
                Ui.Muted($"When someone joins with your code and buys their first package, you get {Fmt.I(referral, "reward_percent")}% of its price as credits" +
                         (Fmt.I(referral, "new_user_percent") > 0 ? $" and they get {Fmt.I(referral, "new_user_percent")}% extra." : ".")),
                Ui.Wrap(
                    new TextBox { Text = code, IsReadOnly = true, FontSize = 18, FontWeight = FontWeights.Bold, Width = 200, VerticalContentAlignment = VerticalAlignment.Center },
                    Ui.Btn("Copy code", false, () => Copy(code))),
                Ui.Wrap(
                    new TextBox { Text = link, IsReadOnly = true, Width = 460, VerticalContentAlignment = VerticalAlignment.Center },
                    Ui.Btn("Copy link", false, () => Copy(link))),
                Ui.Muted($"{Fmt.I(referral, "joined") ?? 0} joined · {Fmt.I(referral, "rewarded") ?? 0} rewarded · {Fmt.I(referral, "earned_credits") ?? 0:N0} credits earned")));
        }

        if (orders.Count > 0)
        {
            page.Children.Add(Ui.H2("Payment orders"));
            foreach (var o in orders)
            {
                // Each order card captures its own order and opens that order's page.
                page.Children.Add(Ui.ClickCard(
                    () => MainWindow.Instance!.Open(new OrderPage(Fmt.S(o, "id"))),
                    Ui.Row(
                        Ui.Stack(
                            Ui.Text($"{Fmt.S(o, "number")} · {Fmt.Usd(Fmt.S(o, "amount"))} · {Fmt.I(o, "credits") ?? 0:N0} credits", true),
                            Ui.Muted(Fmt.S(o, "method_name") + " · " + Fmt.Date(Fmt.S(o, "created_at")))),
                        Ui.Pill(Fmt.Order(Fmt.S(o, "status")), Tone.Neutral))));
            }
        }

        page.Children.Add(Ui.H2("History"));
        var transactions = (JsonArray)balance["transactions"]!;
        if (transactions.Count == 0) page.Children.Add(Ui.Muted("No credit movements yet."));

        foreach (var t in transactions)
        {
            var amount = Fmt.S(t, "amount");
            // The sign is read from the text. "-2.50" shows as "−$2.50" in red, and "5" shows as
            // "+$5" in green.
            var debit = amount.StartsWith('-');
            var colour = new TextBlock
            {
                Text = debit ? "−$" + amount[1..] : "+$" + amount,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)new BrushConverter().ConvertFromString(debit ? "#C2261D" : "#15803D")!,
                VerticalAlignment = VerticalAlignment.Center
            };

            var description = Fmt.S(t, "description");
            page.Children.Add(Ui.Card(
                Ui.Row(
                    Ui.Stack(Ui.Text(Fmt.Tx(Fmt.S(t, "type")), true),
                             Ui.Muted((description.Length > 0 ? description + " · " : "") + Fmt.Date(Fmt.S(t, "at")))),
                    colour)));
        }

        return scroll;
    }

    /// <summary>
    /// Clipboard failures are swallowed. "Copied." appears only after SetText returns, since both
    /// calls are in the same try.
    /// </summary>
    static void Copy(string text)
    {
        try
        {
            Clipboard.SetText(text);
            MessageBox.Show("Copied.", "NorvaZa");
        }
        catch { }
    }

    /// <summary>
    /// Public and static, so other pages can reuse it. WhatsApp and email buttons appear only for
    /// non-empty values, and the contact-page button is always added.
    /// </summary>
    public static Border ContactCard(JsonNode contact)
    {
        var wa = Fmt.S(contact, "whatsapp_link");
        var email = Fmt.S(contact, "email");

        var buttons = new List<UIElement>();
        if (wa.Length > 0) buttons.Add(Ui.Btn("WhatsApp us", true, () => MainWindow.OpenUrl(wa)));
        if (email.Length > 0) buttons.Add(Ui.Btn("Email " + email, false, () => MainWindow.OpenUrl("mailto:" + email)));
        buttons.Add(Ui.Btn("Contact page", false, () => MainWindow.OpenWeb("/contact")));

        return Ui.Card(
            Ui.H2("Contact us"),
            Ui.Muted("Questions about paying, or want to pay another way? Talk to us."),
            Ui.Wrap(buttons.ToArray()));
    }
}
