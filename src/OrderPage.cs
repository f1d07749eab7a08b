/*
 * Loads one payment order from the API by its id, shows its details and payment instructions in
 * cards, and offers a reference form only while the order is awaiting payment. Submitting posts
 * the reference, then calls the inherited Reload. An ApiException instead puts its message in the
 * slot under the field, and the form stays as it was.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace WebsiteManager;

/// <summary>One payment order: where to send the money, and the reference once it is sent.</summary>
public sealed class OrderPage : PageBase
{
    private readonly string id;

    public OrderPage(string id) => this.id = id;

    protected override async Task<UIElement> Build()
    {
        var order = (await App.Api.Get("/payments/orders/" + id))["order"]!;
        var status = Fmt.S(order, "status");
        var (scroll, page) = Ui.Page("Order " + Fmt.S(order, "number"), true,
            Ui.Pill(Fmt.Order(status), status == "awaiting_payment" ? Tone.Warn : Tone.Neutral));

        var reference = Fmt.S(order, "reference");
        // A missing credits value shows as 0. N0 with the invariant culture adds comma grouping,
        // so 1200 becomes 1,200.
        var details = new List<UIElement>
        {
            Ui.KeyValue("Amount", Fmt.Usd(Fmt.S(order, "amount"))),
            Ui.KeyValue("Credits", (Fmt.I(order, "credits") ?? 0).ToString("N0", CultureInfo.InvariantCulture)),
            Ui.KeyValue("Method", Fmt.S(order, "method_name")),
            Ui.KeyValue("Created", Fmt.Date(Fmt.S(order, "created_at"))),
        };
        // An empty reference gets no row.
        if (reference.Length > 0)
        {
            details.Add(Ui.KeyValue("Your reference", reference));
        }
        page.Children.Add(Ui.Card(details.ToArray()));
        page.Children.Add(Ui.Card(Ui.H2("How to pay"), Ui.Text(Fmt.S(order, "instructions"))));

        if (status == "awaiting_payment")
        {
            var field = Ui.Field("Reference of your transfer (transaction ID)", reference);
            var msg = new ContentControl();
            page.Children.Add(Ui.Card(Ui.H2("Sent the money?"), field.Box, msg,
                Ui.Btn("I have sent the payment", true, async () =>
                {
                    try
                    {
                        await App.Api.Post("/payments/orders/" + id + "/submit", new { reference = field.Value() });
                        await Reload();
                    }
                    catch (ApiException ex)
                    {
                        msg.Content = Ui.Error(ex.Display);
                    }
                })));
        }
        return scroll;
    }
}
