/*
 * Lists the user's websites. A single GET /websites feeds a capacity gauge, an add form and one
 * clickable card per site. Adding a site POSTs the two form values and, on success, opens the new
 * site's detail page through MainWindow.Open, so Back returns to this list; clicking a card opens
 * the same detail page for that site.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace WebsiteManager
{
    // ==================================================================
    // Websites
    // ==================================================================

    public sealed class WebsitesPage : PageBase
    {
        protected override async Task<UIElement> Build()
        {
            var response = await App.Api.Get("/websites");
            var sites = response["websites"].AsArray();
            var (scroll, stack) = Ui.Page("Websites");

            // With no limit from the server, the count stands in as the limit, with a floor of 1.
            // Three sites and no limit show 3/3 at 100%, and with a limit of 10, 300/10 gives 30%.
            // Math.Max keeps a limit of 0 from dividing by zero.
            int limit = Fmt.I(response, "limit") ?? Math.Max(1, sites.Count);
            stack.Children.Add(Ui.Hero(
                new Gauge(110, sites.Count * 100.0 / Math.Max(1, limit),
                    $"{sites.Count}/{limit}", "websites"),
                "Your websites",
                "Run a free check on any website, then let the AI fix what it finds.",
                "Checks without AI are always free."));

            var name = Ui.Field("Website name");
            var url = Ui.Field("Address (for example example.com)");
            // Holds the add error inside the card; each failure replaces it, and a success
            // navigates away.
            var msg = new ContentControl();
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // The 16-pixel middle column is the gap: name stays in column 0 and url moves to
            // column 2.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(url.Box, 2);
            row.Children.Add(name.Box);
            row.Children.Add(url.Box);
            stack.Children.Add(Ui.Card(
                Ui.H2("Add a website"),
                row,
                msg,
                Ui.Btn("Add website", true, async () =>
                {
                    try
                    {
                        var created = await App.Api.Post(
                            "/websites", new { name = name.Value(), url = url.Value() });
                        // The new page gets the id from the created website object in the
                        // response.
                        MainWindow.Instance?.Open(new WebsitePage(Fmt.S(created["website"], "id")));
                    }
                    catch (ApiException ex) { msg.Content = Ui.Error(ex.Display); }
                })));

            foreach (var s in sites)
            {
                // Any status other than connected or failed, including an empty one, shows the
                // Public checks pill.
                string status = Fmt.S(s["connection"], "status");
                string nameText = Fmt.S(s, "name");
                // The badge shows the name's first character in upper case, or ? when the name is
                // empty.
                var logo = new Border
                {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(14),
                    Background = Palette.Brand(45),
                    Margin = new Thickness(0, 0, 14, 0),
                    Child = new TextBlock
                    {
                        Text = nameText.Length > 0 ? nameText.Substring(0, 1).ToUpperInvariant() : "?",
                        Foreground = System.Windows.Media.Brushes.White,
                        FontSize = 20, FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                var info = Ui.Stack(Ui.Text(nameText, true),
                    Ui.Muted(Fmt.S(s, "url") + " · last check " + Fmt.Date(Fmt.S(s, "last_audit_at"))));
                var rowEl = new DockPanel();
                DockPanel.SetDock(logo, Dock.Left);
                rowEl.Children.Add(logo);
                rowEl.Children.Add(Ui.Row(info, ConnectionPill(status)));

                // Each card's lambda captures its own s, because foreach gives a new variable on
                // every pass, so a click opens that card's site.
                stack.Children.Add(Ui.ClickCard(() => MainWindow.Instance?.Open(new WebsitePage(Fmt.S(s, "id"))),
                    rowEl));
            }

            return scroll;
        }

        /// <summary>
        /// Maps a connection status to a pill; unknown values fall through to the neutral Public
        /// checks pill.
        /// </summary>
        public static Border ConnectionPill(string s) => s switch
        {
            "connected" => Ui.Pill("Connected", Tone.Good),
            "failed" => Ui.Pill("Connection problem", Tone.Bad),
            _ => Ui.Pill("Public checks", Tone.Neutral),
        };
    }

}
