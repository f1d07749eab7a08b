/*
 * Builds two pages from server JSON: AI payment settings with recent AI usage, and account details
 * with password change and signed-in devices. Each Build awaits its API reads first, then adds
 * cards to the page stack and returns the scroll container. Button handlers call the API. A
 * successful save or sign-out calls Reload to rebuild the page from fresh data. An ApiException is
 * shown in a message area or message box. On the AI page, the mode selector decides which settings
 * panel is visible, and saving reads only the controls for the chosen mode.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace WebsiteManager;

public sealed class AiPage : PageBase
{
    protected override async Task<UIElement> Build()
    {
        // Config and usage both load before any control is built, so a failed request leaves the
        // page unbuilt.
        var response = await App.Api.Get("/ai/config");
        var usage = (await App.Api.Get("/ai/usage"))["usage"]!.AsArray();
        var config = response["config"];
        var (scroll, stack) = Ui.Page("AI settings");
        // If a field is missing or cannot be parsed, TryParse leaves the value at 0, which the
        // gauge and hero text treat as no limit.
        double.TryParse(Fmt.S(config, "spent_this_month"), NumberStyles.Any, CultureInfo.InvariantCulture, out var spent);
        double.TryParse(Fmt.S(config, "monthly_budget"), NumberStyles.Any, CultureInfo.InvariantCulture, out var limit);
        // With a limit, the gauge shows spent / limit * 100, for example 12.5 of 50 gives 25.
        // Without a limit it shows 0 when AI is off and 100 otherwise. The value is not clamped
        // here, so spending over the limit passes more than 100.
        stack.Children.Add(Ui.Hero(
            new Gauge(120, limit > 0 ? spent / limit * 100 : (Fmt.S(config, "mode") == "none" ? 0 : 100),
                Fmt.Usd(Fmt.S(config, "spent_this_month")), "this month", (Palette.Violet, Palette.Cyan)),
            Fmt.S(config, "mode") switch
            {
                "platform" => "Platform credits",
                "byok" => "Your own API key",
                _ => "AI is off"
            },
            Fmt.S(config, "model") is { Length: > 0 } modelName ? $"Model: {modelName}" : "",
            limit > 0 ? $"Monthly limit {Fmt.Usd(Fmt.S(config, "monthly_budget"))}" : "No monthly limit set"));

        var mode = new ComboBox { Width = 420, HorizontalAlignment = HorizontalAlignment.Left };
        // The byok label shows a percentage fee when billing gives a positive byok_percent, and a
        // per-task fee otherwise. The entry order matters because SelectedIndex below maps byok to
        // 1 and platform to 2.
        foreach (var (value, label) in new[] {
            ("none", "AI off"),
            ("byok", Fmt.I(response["billing"], "byok_percent") is > 0 and var p
                ? $"My own API key (service fee {p}% of the AI cost)"
                : $"My own API key (fee {Fmt.Usd(Fmt.S(response["billing"], "byok_fee_per_task"))} per task)"),
            ("platform", "Platform credits (paid from my wallet)")
        })
        {
            mode.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        // Any mode other than byok or platform, including an empty one, selects index 0 (AI off).
        mode.SelectedIndex = Fmt.S(config, "mode") == "byok" ? 1 : Fmt.S(config, "mode") == "platform" ? 2 : 0;

        // Your own API key
        var provider = new ComboBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var entry in response["providers"]!.AsObject())
        {
            // Each provider key becomes the Tag that is saved, and its value becomes the displayed
            // text.
            provider.Items.Add(new ComboBoxItem { Content = entry.Value!.ToString(), Tag = entry.Key });
        }
        // FindIndex returns -1 when the saved provider is not in the list, and Math.Max then falls
        // back to the first entry.
        provider.SelectedIndex = Math.Max(0, provider.Items.Cast<ComboBoxItem>().ToList()
            .FindIndex(item => (string)item.Tag! == Fmt.S(config, "provider")));
        var keyHint = Fmt.S(config, "key_hint");
        // The key field always starts empty because only a hint is returned. An empty field on
        // save keeps the stored key.
        var key = Ui.Field(keyHint.Length > 0
            ? $"API key (saved: {keyHint}; leave empty to keep it)" : "API key (stored encrypted on the server)",
            "", secret: true);
        var model = Ui.Field("Model", Fmt.S(config, "model"));
        var baseUrl = Ui.Field("Base URL (only for OpenAI-compatible)", Fmt.S(config, "base_url"));
        var byok = Ui.Stack(Ui.Text("Provider"), provider, key.Box, model.Box, baseUrl.Box);

        // Platform credits
        var platformModels = response["platform_models"]!.AsArray();
        var platformModel = new ComboBox { Width = 420, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var option in platformModels)
        {
            // The Tag packs provider id and model as "provider|model". Save splits on the first
            // bar only, so any later bars stay in the model part.
            platformModel.Items.Add(new ComboBoxItem
            {
                Content = $"{Fmt.S(option, "label")} · {Fmt.S(option, "model")} (${Fmt.S(option, "input_per_million")} in / ${Fmt.S(option, "output_per_million")} out per million tokens)",
                Tag = $"{Fmt.S(option, "provider_id")}|{Fmt.S(option, "model")}",
            });
        }
        // Matches the saved platform_provider and model in the same packed form. No match selects
        // the first model.
        platformModel.SelectedIndex = Math.Max(0, platformModel.Items.Cast<ComboBoxItem>().ToList()
            .FindIndex(item => (string)item.Tag! == $"{Fmt.S(config, "platform_provider")}|{Fmt.S(config, "model")}"));
        var budget = Ui.Field("Monthly limit in USD (optional)", Fmt.S(config, "monthly_budget"));
        // With no platform models, a note replaces the combo box. Save then adds no platform
        // fields, because SelectedItem stays null.
        var platform = Ui.Stack(Ui.Text("Model"),
            platformModels.Count > 0 ? (UIElement)platformModel : Ui.Muted("No platform models are available yet."),
            budget.Box,
            Ui.Muted($"Spent this month: {Fmt.Usd(Fmt.S(config, "spent_this_month"))}"));

        // Shows only the panel for the chosen mode. It also runs once right away, so the initial
        // layout matches the saved mode.
        void SyncMode()
        {
            var selected = (string)((ComboBoxItem)mode.SelectedItem).Tag!;
            byok.Visibility = selected == "byok" ? Visibility.Visible : Visibility.Collapsed;
            platform.Visibility = selected == "platform" ? Visibility.Visible : Visibility.Collapsed;
        }
        mode.SelectionChanged += (_, _) => SyncMode();
        SyncMode();

        var msg = new ContentControl();
        var save = Ui.Btn("Save AI settings", true, async () =>
        {
            try
            {
                var selected = (string)((ComboBoxItem)mode.SelectedItem).Tag!;
                // The body always carries mode, and other fields depend on it, so choosing AI off
                // sends mode alone.
                var body = new Dictionary<string, object?> { ["mode"] = selected };
                if (selected == "byok")
                {
                    body["provider"] = (string)((ComboBoxItem)provider.SelectedItem).Tag!;
                    body["model"] = model.Value();
                    if (key.Value().Length > 0)
                    {
                        body["api_key"] = key.Value();
                    }
                    // base_url is sent only for the openai_compatible provider. For other
                    // providers the field's content is ignored.
                    if ((string)body["provider"]! == "openai_compatible")
                    {
                        body["base_url"] = baseUrl.Value();
                    }
                }
                if (selected == "platform" && platformModel.SelectedItem is ComboBoxItem option)
                {
                    var parts = ((string)option.Tag!).Split('|', 2);
                    body["platform_provider"] = parts[0];
                    body["model"] = parts[1];
                    // An empty budget field leaves monthly_budget out of the body.
                    if (budget.Value().Length > 0)
                    {
                        body["monthly_budget"] = budget.Value();
                    }
                }
                await App.Api.Put("/ai/config", body);
                // Reload rebuilds the whole page, so a success shows the new values rather than a
                // message.
                await Reload();
            }
            catch (ApiException ex)
            {
                msg.Content = Ui.Error(ex.Display);
            }
        });
        var test = Ui.Btn("Test my key", false, async () =>
        {
            try
            {
                // Sends no body, so a key typed into the field but not yet saved is not part of
                // the test.
                var result = await App.Api.Post("/ai/config/test", null);
                msg.Content = Fmt.B(result, "ok") ? Ui.Good(Fmt.S(result, "message")) : Ui.Error(Fmt.S(result, "message"));
            }
            catch (ApiException ex)
            {
                msg.Content = Ui.Error(ex.Display);
            }
        });
        // Visibility follows the loaded mode, not the combo box. It only changes after a save
        // reloads the page.
        test.Visibility = Fmt.S(config, "mode") == "byok" ? Visibility.Visible : Visibility.Collapsed;
        stack.Children.Add(Ui.Card(
            Ui.Muted("Checks without AI are always free. AI tasks always show the cost first and run only after you confirm."),
            Ui.Text("How AI tasks are paid"),
            mode, byok, platform, msg,
            Ui.Wrap(save, test)));

        stack.Children.Add(Ui.H2("Recent AI tasks"));
        if (usage.Count == 0)
        {
            stack.Children.Add(Ui.Muted("No AI tasks yet."));
        }
        // Only the first 50 usage rows are shown.
        foreach (var row in usage.Take(50))
        {
            // Any status other than "ok" is shown as failed and not charged.
            UIElement charge = Fmt.S(row, "status") != "ok"
                ? Ui.Pill("Failed, not charged", Tone.Bad)
                : Ui.Text(Fmt.Usd(Fmt.S(row, "charged")), true);
            stack.Children.Add(Ui.Card(Ui.Row(
                Ui.Stack(Ui.Text($"{Fmt.S(row, "provider")} · {Fmt.S(row, "model")}", true),
                    Ui.Muted($"{Fmt.Date(Fmt.S(row, "at"))} · {(Fmt.I(row, "input_tokens") ?? 0) + (Fmt.I(row, "output_tokens") ?? 0)} tokens")),
                charge)));
        }
        return scroll;
    }
}

public sealed class AccountPage : PageBase
{
    protected override async Task<UIElement> Build()
    {
        // The user and the session list both load before the page is built.
        var me = (await App.Api.Get("/me"))["user"]!;
        var sessions = (await App.Api.Get("/me/sessions"))["sessions"]!.AsArray();
        var (scroll, stack) = Ui.Page("Account");
        stack.Children.Add(Ui.Card(
            new TextBlock { Text = Fmt.S(me, "name"), FontSize = 20, FontWeight = FontWeights.Bold },
            Ui.Muted(Fmt.S(me, "email")),
            Ui.KeyValue("Member since", Fmt.Date(Fmt.S(me, "created_at"))),
            Ui.KeyValue("App version", AppInfo.Version)));

        var current = Ui.Field("Current password", "", secret: true);
        var newer = Ui.Field("New password (at least 10 characters)", "", secret: true);
        var msg = new ContentControl();
        stack.Children.Add(Ui.Card(Ui.H2("Change password"), current.Box, newer.Box, msg,
            Ui.Btn("Change password", true, async () =>
            {
                try
                {
                    // @new escapes the C# keyword so the property is named new. No length check
                    // happens here, and the fields are not cleared after success.
                    var result = await App.Api.Post("/me/password", new { current = current.Value(), @new = newer.Value() });
                    msg.Content = Ui.Good(Fmt.S(result, "message"));
                }
                catch (ApiException ex)
                {
                    msg.Content = Ui.Error(ex.Display);
                }
            })));

        stack.Children.Add(Ui.H2("Signed-in devices"));
        foreach (var session in sessions)
        {
            // The current session gets a badge instead of a sign-out button, so this page cannot
            // end its own session.
            UIElement action = Fmt.B(session, "current")
                ? Ui.Pill("This device", Tone.Brand)
                : Ui.Btn("Sign out", false, async () =>
                {
                    try
                    {
                        // Revokes the session by id, then reloads to drop its card. Failures go to
                        // a message box because each card has no message area.
                        await App.Api.Delete("/me/sessions/" + Fmt.S(session, "id"));
                        await Reload();
                    }
                    catch (ApiException ex)
                    {
                        MessageBox.Show(ex.Display);
                    }
                });
            // When device_name is empty, the client name is used as the title.
            var name = Fmt.S(session, "device_name");
            stack.Children.Add(Ui.Card(Ui.Row(
                Ui.Stack(Ui.Text(name.Length > 0 ? name : Fmt.S(session, "client"), true),
                    Ui.Muted($"{Fmt.S(session, "client")} · last used {Fmt.Date(Fmt.S(session, "last_used_at"))}")),
                action)));
        }
        stack.Children.Add(Ui.Muted("Account export and deletion are in the web app under Account."));
        return scroll;
    }
}
