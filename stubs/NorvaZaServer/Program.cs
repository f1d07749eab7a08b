// NorvaZaServer: a plain stand-in for the NorvaZa server (sign-in, websites, checks, AI fixing, wallet and
// payments, support), so that Website Manager can be started and used without the real service. It keeps
// everything in memory, checks only the home page of a website, puts plain rules in place of the AI, and
// answers unpaid: nothing here ever adds credits or approves an order.
// Start: dotnet run --project stubs/NorvaZaServer --urls https://localhost:5001
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using NorvaZaServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var latestVersion = app.Configuration["LatestVersion"] ?? "1.1.0";
var db = new Db();

var providers = new JsonObject { ["openai"] = "OpenAI", ["anthropic"] = "Anthropic", ["openai_compatible"] = "OpenAI-compatible" };
var platformModels = new JsonArray(
    new JsonObject { ["provider_id"] = "openai", ["model"] = "gpt-4o-mini", ["label"] = "Fast", ["input_per_million"] = "0.15", ["output_per_million"] = "0.60" },
    new JsonObject { ["provider_id"] = "anthropic", ["model"] = "claude-sonnet-4", ["label"] = "Careful", ["input_per_million"] = "3.00", ["output_per_million"] = "15.00" });
(string Key, string Label, decimal Usd, int Bonus)[] packages = [("starter", "Starter", 5m, 0), ("standard", "Standard", 20m, 200), ("pro", "Pro", 50m, 750)];
(string Key, string Name, string Currency)[] methods = [("bank_transfer", "Bank transfer", "USD"), ("mobile_wallet", "Mobile wallet", "USD")];
const decimal StepCost = 0.01m;

static IResult Error(int status, string code, string message) =>
    Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

static IResult Ok(JsonObject body) => Results.Json(body);

static async Task<JsonObject> Read(HttpRequest request)
{
    try
    {
        return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject ?? [];
    }
    catch (System.Text.Json.JsonException)
    {
        return [];
    }
}

static string Str(JsonObject body, string key) => body[key] is JsonValue v ? v.ToString().Trim() : "";

static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

var api = app.MapGroup("/api");

// ---------------------------------------------------------------- sign-in service

api.MapPost("/auth/register", async (HttpRequest request) =>
{
    var body = await Read(request);
    string name = Str(body, "name"), email = Str(body, "email").ToLowerInvariant(), password = body["password"]?.ToString() ?? "", code = Str(body, "code");
    if (name.Length == 0 || !email.Contains('@'))
        return Error(422, "invalid", "Enter your name and your email address.");
    if (password.Length < 10)
        return Error(422, "weak_password", "The password must have at least 10 characters.");
    lock (db)
    {
        if (db.Users.Any(u => u.Email == email))
            return Error(409, "email_taken", "An account with this email already exists. Sign in instead.");
        var salt = RandomNumberGenerator.GetBytes(16);
        db.Users.Add(new User
        {
            Id = db.NewId(), Name = name, Email = email, Salt = salt, Hash = User.HashOf(password, salt),
            Code = Db.Token()[..8].ToUpperInvariant(), ReferredBy = db.Users.FirstOrDefault(u => u.Code == code.ToUpperInvariant())?.Id,
        });
        return Ok(new JsonObject { ["next"] = "confirm_email" });
    }
});

api.MapPost("/auth/login", async (HttpRequest request) =>
{
    var body = await Read(request);
    var email = Str(body, "email").ToLowerInvariant();
    var password = body["password"]?.ToString() ?? "";
    lock (db)
    {
        var user = db.Users.FirstOrDefault(u => u.Email == email);
        if (user is null || !user.PasswordIs(password))
            return Error(401, "invalid_credentials", "The email or the password is wrong.");
        var session = new Session { Id = db.NewId(), Token = Db.Token(), UserId = user.Id, DeviceName = Str(body, "device_name"), Client = Str(body, "platform") };
        db.Sessions.Add(session);
        return Ok(new JsonObject { ["tokens"] = new JsonObject { ["access_token"] = session.Token } });
    }
});

// Every call below needs a valid session.
var me = api.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    lock (db)
    {
        var session = header.StartsWith("Bearer ") ? db.Sessions.FirstOrDefault(s => s.Token == header[7..]) : null;
        if (session is null)
            return Error(401, "unauthorized", "Your session has ended. Please sign in again.");
        session.LastUsed = Db.Now();
        context.HttpContext.Items["session"] = session;
        context.HttpContext.Items["user"] = db.Users.First(u => u.Id == session.UserId);
    }
    return await next(context);
});

static Session SessionOf(HttpContext context) => (Session)context.Items["session"]!;
static User UserOf(HttpContext context) => (User)context.Items["user"]!;

me.MapPost("/auth/logout", (HttpContext context) =>
{
    lock (db) db.Sessions.Remove(SessionOf(context));
    return Ok(new JsonObject { ["ok"] = true });
});

me.MapGet("/me", (HttpContext context) => Ok(new JsonObject { ["user"] = UserOf(context).Json() }));

me.MapGet("/me/sessions", (HttpContext context) =>
{
    var current = SessionOf(context);
    lock (db)
    {
        return Ok(new JsonObject
        {
            ["sessions"] = new JsonArray(db.Sessions.Where(s => s.UserId == current.UserId).Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id, ["device_name"] = s.DeviceName, ["client"] = s.Client, ["created_at"] = s.Created,
                ["last_used_at"] = s.LastUsed, ["current"] = s == current,
            }).ToArray()),
        });
    }
});

me.MapDelete("/me/sessions/{id}", (HttpContext context, string id) =>
{
    lock (db)
    {
        var session = db.Sessions.FirstOrDefault(s => s.Id == id && s.UserId == UserOf(context).Id);
        if (session is null)
            return Error(404, "not_found", "This device is not signed in.");
        db.Sessions.Remove(session);
        return Ok(new JsonObject { ["ok"] = true });
    }
});

me.MapPost("/me/password", async (HttpContext context) =>
{
    var body = await Read(context.Request);
    var user = UserOf(context);
    if (!user.PasswordIs(body["current"]?.ToString() ?? ""))
        return Error(422, "wrong_password", "The current password is wrong.");
    var password = body["new"]?.ToString() ?? "";
    if (password.Length < 10)
        return Error(422, "weak_password", "The new password must have at least 10 characters.");
    user.Salt = RandomNumberGenerator.GetBytes(16);
    user.Hash = User.HashOf(password, user.Salt);
    return Ok(new JsonObject { ["message"] = "Your password is changed." });
});

// ---------------------------------------------------------------- updates

me.MapGet("/app/latest", (HttpRequest request, string? platform, string? version) =>
{
    var available = Version.TryParse(version, out var have) && Version.TryParse(latestVersion, out var latest) && latest > have;
    return Ok(new JsonObject
    {
        ["available"] = available, ["required"] = false,
        ["latest"] = new JsonObject { ["version"] = latestVersion, ["size"] = "48 MB", ["download_url"] = Base(request) + "/download?platform=" + Uri.EscapeDataString(platform ?? "") },
    });
});

// ---------------------------------------------------------------- websites and checks

const int WebsiteLimit = 5;

Website? SiteOf(HttpContext context, string id) => db.Websites.FirstOrDefault(w => w.Id == id && w.UserId == UserOf(context).Id);
Audit? AuditOf(HttpContext context, string id) => db.Audits.FirstOrDefault(a => a.Id == id && a.UserId == UserOf(context).Id);
IResult NoSuch(string what) => Error(404, "not_found", $"This {what} does not exist.");

me.MapGet("/websites", (HttpContext context) =>
{
    lock (db)
    {
        return Ok(new JsonObject
        {
            ["websites"] = new JsonArray(db.Websites.Where(w => w.UserId == UserOf(context).Id).Select(w => (JsonNode)w.Json()).ToArray()),
            ["limit"] = WebsiteLimit,
        });
    }
});

me.MapPost("/websites", async (HttpContext context) =>
{
    var body = await Read(context.Request);
    var name = Str(body, "name");
    var url = Str(body, "url");
    if (url.Length > 0 && !url.Contains("://"))
        url = "https://" + url;
    if (name.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        return Error(422, "invalid", "Enter a name and the website's address.");
    lock (db)
    {
        if (db.Websites.Count(w => w.UserId == UserOf(context).Id) >= WebsiteLimit)
            return Error(422, "website_limit", $"You can add up to {WebsiteLimit} websites.");
        var site = new Website { Id = db.NewId(), UserId = UserOf(context).Id, Name = name, Url = uri.AbsoluteUri };
        db.Websites.Add(site);
        return Ok(new JsonObject { ["website"] = site.Json() });
    }
});

me.MapGet("/websites/{id}", (HttpContext context, string id) =>
{
    lock (db) return SiteOf(context, id) is { } site ? Ok(new JsonObject { ["website"] = site.Json() }) : NoSuch("website");
});

me.MapDelete("/websites/{id}", (HttpContext context, string id) =>
{
    lock (db)
    {
        if (SiteOf(context, id) is not { } site)
            return NoSuch("website");
        db.Websites.Remove(site);
        return Ok(new JsonObject { ["ok"] = true });
    }
});

me.MapGet("/websites/{id}/audits", (HttpContext context, string id) =>
{
    lock (db)
    {
        if (SiteOf(context, id) is null)
            return NoSuch("website");
        return Ok(new JsonObject
        {
            ["audits"] = new JsonArray(db.Audits.Where(a => a.WebsiteId == id).Reverse().Select(a => (JsonNode)a.Json()).ToArray()),
        });
    }
});

me.MapPost("/websites/{id}/audits", async (HttpContext context, string id) =>
{
    var type = Str(await Read(context.Request), "type");
    lock (db)
    {
        if (SiteOf(context, id) is not { } site)
            return NoSuch("website");
        var check = Rules.Checks.FirstOrDefault(c => c.Code == type);
        if (check.Code is null)
            return Error(422, "invalid_type", "This kind of check does not exist.");
        var audit = new Audit
        {
            Id = db.NewId(), WebsiteId = id, UserId = site.UserId, Type = type, TypeName = check.Name, Url = site.Url,
            Fetch = Rules.Fetch(site.Url),
        };
        db.Audits.Add(audit);
        site.LastAuditAt = audit.Created;
        return Ok(new JsonObject { ["audit"] = audit.Json() });
    }
});

// Each poll moves a running check one phase on.
me.MapGet("/audits/{id}", async (HttpContext context, string id) =>
{
    Audit? audit;
    lock (db) audit = AuditOf(context, id);
    if (audit is null)
        return NoSuch("check");
    var page = audit.Phase == "site" && audit.Status == "running" ? await audit.Fetch : null;
    lock (db)
    {
        if (audit.Status != "running")
            return Ok(new JsonObject { ["audit"] = audit.Json() });
        switch (audit.Phase)
        {
            case "site" when page!.Error is not null:
                (audit.Status, audit.Error, audit.Finished) = ("failed", page.Error, Db.Now());
                break;
            case "site":
                (audit.Page, audit.Phase, audit.Progress, audit.Crawled) = (page, "crawl", 75, 1);
                break;
            case "crawl":
                (audit.Phase, audit.Progress) = ("links", 95);
                break;
            case "links":
                (audit.Phase, audit.Progress) = ("analyze", 98);
                break;
            default:
                audit.Findings = Rules.Findings(audit.Page!);
                (audit.Status, audit.Phase, audit.Progress, audit.Score, audit.Finished) = ("completed", "done", 100, Rules.Score(audit), Db.Now());
                break;
        }
        return Ok(new JsonObject { ["audit"] = audit.Json() });
    }
});

me.MapPost("/audits/{id}/cancel", (HttpContext context, string id) =>
{
    lock (db)
    {
        if (AuditOf(context, id) is not { } audit)
            return NoSuch("check");
        if (audit.Status == "running")
            (audit.Status, audit.Finished) = ("cancelled", Db.Now());
        return Ok(new JsonObject { ["audit"] = audit.Json() });
    }
});

me.MapGet("/audits/{id}/report", (HttpContext context, string id) =>
{
    lock (db)
    {
        if (AuditOf(context, id) is not { } audit)
            return NoSuch("check");
        if (audit.Status != "completed")
            return Error(409, "not_finished", "This check has not finished.");
        return Ok(new JsonObject { ["audit"] = audit.Json(), ["findings"] = audit.Findings.DeepClone() });
    }
});

// ---------------------------------------------------------------- billing: answers unpaid

me.MapGet("/me/wallet", () => Ok(new JsonObject
{
    ["wallet"] = new JsonObject { ["available"] = "0.00", ["total_credited"] = "0.00", ["total_used"] = "0.00" },
    ["transactions"] = new JsonArray(),
}));

me.MapGet("/payments/options", () => Ok(new JsonObject
{
    ["enabled"] = true,
    ["packages"] = new JsonArray(packages.Select(p => (JsonNode)new JsonObject
    {
        ["key"] = p.Key, ["label"] = p.Label, ["usd"] = Db.Money(p.Usd), ["credits"] = (int)(p.Usd * 100), ["bonus"] = p.Bonus,
    }).ToArray()),
    ["methods"] = new JsonArray(methods.Select(m => (JsonNode)new JsonObject { ["key"] = m.Key, ["name"] = m.Name, ["currency"] = m.Currency }).ToArray()),
    ["contact"] = new JsonObject { ["email"] = "support@example.com", ["whatsapp_link"] = "" },
}));

me.MapGet("/payments/orders", (HttpContext context) =>
{
    lock (db)
    {
        return Ok(new JsonObject
        {
            ["orders"] = new JsonArray(db.Orders.Where(o => o.UserId == UserOf(context).Id).Reverse().Select(o => (JsonNode)o.Json()).ToArray()),
        });
    }
});

me.MapPost("/payments/orders", async (HttpContext context) =>
{
    var body = await Read(context.Request);
    var package = packages.FirstOrDefault(p => p.Key == Str(body, "package"));
    var method = methods.FirstOrDefault(m => m.Key == Str(body, "method"));
    if (package.Key is null || method.Key is null)
        return Error(422, "invalid", "Choose a package and a way to pay.");
    lock (db)
    {
        var number = $"NZ-{db.Orders.Count + 1:0000}";
        var order = new Order
        {
            Id = db.NewId(), UserId = UserOf(context).Id, Number = number, Amount = package.Usd,
            Credits = (int)(package.Usd * 100) + package.Bonus, MethodName = method.Name,
            Instructions = $"Send ${Db.Money(package.Usd)} by {method.Name.ToLowerInvariant()} and write {number} as the note of the payment. " +
                "Then enter the reference of your transfer below. This is a stand-in server: no payment is ever checked.",
        };
        db.Orders.Add(order);
        return Ok(new JsonObject { ["order"] = order.Json() });
    }
});

Order? OrderOf(HttpContext context, string id) => db.Orders.FirstOrDefault(o => o.Id == id && o.UserId == UserOf(context).Id);

me.MapGet("/payments/orders/{id}", (HttpContext context, string id) =>
{
    lock (db) return OrderOf(context, id) is { } order ? Ok(new JsonObject { ["order"] = order.Json() }) : NoSuch("order");
});

me.MapPost("/payments/orders/{id}/submit", async (HttpContext context, string id) =>
{
    var reference = Str(await Read(context.Request), "reference");
    lock (db)
    {
        if (OrderOf(context, id) is not { } order)
            return NoSuch("order");
        if (reference.Length == 0)
            return Error(422, "reference_required", "Enter the reference of your transfer.");
        if (order.Status != "awaiting_payment")
            return Error(409, "not_awaiting_payment", "This order is not waiting for a payment.");
        (order.Status, order.Reference) = ("payment_submitted", reference);
        return Ok(new JsonObject { ["order"] = order.Json() });
    }
});

me.MapGet("/me/referral", (HttpContext context) =>
{
    var user = UserOf(context);
    lock (db)
    {
        return Ok(new JsonObject
        {
            ["referral"] = new JsonObject
            {
                ["enabled"] = true, ["code"] = user.Code, ["link"] = Base(context.Request) + "/register?code=" + user.Code,
                ["reward_percent"] = 10, ["new_user_percent"] = 0,
                ["joined"] = db.Users.Count(u => u.ReferredBy == user.Id), ["rewarded"] = 0, ["earned_credits"] = 0,
            },
        });
    }
});

// ---------------------------------------------------------------- AI settings

JsonObject AiConfig(User user)
{
    var month = DateTime.UtcNow.ToString("yyyy-MM");
    var spent = user.Usage.Where(u => u["at"]!.ToString().StartsWith(month)).Sum(u => decimal.Parse(u["charged"]!.ToString(), CultureInfo.InvariantCulture));
    return new JsonObject
    {
        ["config"] = new JsonObject
        {
            ["mode"] = user.AiMode, ["provider"] = user.AiProvider, ["model"] = user.AiModel, ["base_url"] = user.AiBaseUrl,
            ["key_hint"] = user.AiKeyHint, ["platform_provider"] = user.AiPlatformProvider,
            ["monthly_budget"] = user.MonthlyBudget is { } b ? Db.Money(b) : "", ["spent_this_month"] = Db.Money(spent),
        },
        ["providers"] = providers.DeepClone(),
        ["platform_models"] = platformModels.DeepClone(),
        ["billing"] = new JsonObject { ["byok_percent"] = 10, ["byok_fee_per_task"] = "0.01" },
    };
}

me.MapGet("/ai/config", (HttpContext context) => Ok(AiConfig(UserOf(context))));

me.MapPut("/ai/config", async (HttpContext context) =>
{
    var body = await Read(context.Request);
    var user = UserOf(context);
    var mode = Str(body, "mode");
    switch (mode)
    {
        case "none":
            break;
        case "byok":
            var provider = Str(body, "provider");
            var key = Str(body, "api_key");
            if (!providers.ContainsKey(provider) || Str(body, "model").Length == 0)
                return Error(422, "invalid", "Choose a provider and enter a model.");
            if (key.Length == 0 && user.AiKeyHint.Length == 0)
                return Error(422, "key_required", "Enter your API key.");
            (user.AiProvider, user.AiModel, user.AiBaseUrl) = (provider, Str(body, "model"), Str(body, "base_url"));
            if (key.Length > 0)
                user.AiKeyHint = key[Math.Max(0, key.Length - 4)..];
            break;
        case "platform":
            var model = platformModels.FirstOrDefault(m => m!["provider_id"]!.ToString() == Str(body, "platform_provider") && m["model"]!.ToString() == Str(body, "model"));
            if (model is null)
                return Error(422, "invalid", "Choose one of the platform models.");
            var budgetText = Str(body, "monthly_budget");
            if (budgetText.Length > 0 && (!decimal.TryParse(budgetText, NumberStyles.Number, CultureInfo.InvariantCulture, out var budget) || budget < 0))
                return Error(422, "invalid_budget", "The monthly limit must be an amount in USD, such as 5.00.");
            (user.AiPlatformProvider, user.AiModel) = (Str(body, "platform_provider"), Str(body, "model"));
            user.MonthlyBudget = budgetText.Length > 0 ? decimal.Parse(budgetText, CultureInfo.InvariantCulture) : null;
            break;
        default:
            return Error(422, "invalid", "Choose how AI tasks are paid.");
    }
    user.AiMode = mode;
    return Ok(AiConfig(user));
});

me.MapPost("/ai/config/test", (HttpContext context) =>
{
    var user = UserOf(context);
    return Ok(user.AiMode == "byok" && user.AiKeyHint.Length > 0
        ? new JsonObject { ["ok"] = true, ["message"] = $"Your key ({user.AiKeyHint}) is saved. This stand-in server contacts no AI provider, so the key itself was not tried." }
        : new JsonObject { ["ok"] = false, ["message"] = "No API key is saved." });
});

me.MapGet("/ai/usage", (HttpContext context) =>
{
    lock (db) return Ok(new JsonObject { ["usage"] = new JsonArray(UserOf(context).Usage.AsEnumerable().Reverse().Select(u => u.DeepClone()).ToArray()) });
});

// ---------------------------------------------------------------- support

SupportThread? ThreadOf(HttpContext context, string id) => db.Threads.FirstOrDefault(t => t.Id == id && t.UserId == UserOf(context).Id);

me.MapGet("/support/threads", (HttpContext context) =>
{
    lock (db)
    {
        return Ok(new JsonObject
        {
            ["threads"] = new JsonArray(db.Threads.Where(t => t.UserId == UserOf(context).Id).Reverse().Select(t => (JsonNode)t.Json(false)).ToArray()),
        });
    }
});

me.MapPost("/support/threads", async (HttpContext context) =>
{
    var question = Str(await Read(context.Request), "question");
    if (question.Length == 0)
        return Error(422, "question_required", "Write your question.");
    lock (db)
    {
        var thread = new SupportThread { Id = db.NewId(), UserId = UserOf(context).Id, Subject = question.Length > 60 ? question[..60] + "…" : question, Unread = true };
        thread.Messages.Add(("customer", question, Db.Now()));
        thread.Messages.Add(("assistant", "Thank you, your question is received. A person from our team will reply here.", Db.Now()));
        db.Threads.Add(thread);
        return Ok(new JsonObject { ["thread"] = thread.Json(true) });
    }
});

me.MapGet("/support/threads/{id}", (HttpContext context, string id) =>
{
    lock (db)
    {
        if (ThreadOf(context, id) is not { } thread)
            return NoSuch("question");
        thread.Unread = false;
        return Ok(new JsonObject { ["thread"] = thread.Json(true) });
    }
});

me.MapPost("/support/threads/{id}/messages", async (HttpContext context, string id) =>
{
    var message = Str(await Read(context.Request), "message");
    lock (db)
    {
        if (ThreadOf(context, id) is not { } thread)
            return NoSuch("question");
        if (message.Length == 0)
            return Error(422, "message_required", "Write your message.");
        thread.Messages.Add(("customer", message, Db.Now()));
        thread.Status = "waiting_admin";
        return Ok(new JsonObject { ["thread"] = thread.Json(true) });
    }
});

// ---------------------------------------------------------------- AI fixers: plain rules in place of the AI

IResult? StartFixer(HttpContext context, string id, string budgetText, out FixerSession session, out Audit audit)
{
    session = null!;
    audit = AuditOf(context, id)!;
    if (audit is null)
        return NoSuch("check");
    if (audit.Status != "completed")
        return Error(409, "not_finished", "This check has not finished.");
    if (!decimal.TryParse(budgetText, NumberStyles.Number, CultureInfo.InvariantCulture, out var budget) || budget <= 0)
        return Error(422, "invalid_budget", "The spending limit must be an amount in USD, such as 1.00.");
    session = new FixerSession { Id = Db.Token(), UserId = audit.UserId, AuditId = audit.Id, Budget = budget };
    db.Fixers.Add(session);
    return null;
}

// Charges one step to the session's budget, or says why it can't.
IResult? Charge(HttpContext context, string sessionId, int sent, out FixerSession session, out Audit audit)
{
    session = db.Fixers.FirstOrDefault(f => f.Id == sessionId && f.UserId == UserOf(context).Id)!;
    audit = null!;
    if (session is null)
        return Error(422, "invalid_session", "This fixing session has ended. Start again from the report.");
    if (session.Spent + StepCost > session.Budget)
        return Error(402, "fixer_budget", $"The spending limit of this session ({Db.Money(session.Budget)} USD) is reached.");
    session.Spent += StepCost;
    var auditId = session.AuditId;
    audit = db.Audits.First(a => a.Id == auditId);
    UserOf(context).Usage.Add(new JsonObject
    {
        ["at"] = Db.Now(), ["provider"] = "stand-in", ["model"] = "rules", ["status"] = "ok", ["charged"] = Db.Money(StepCost),
        ["input_tokens"] = sent / 4, ["output_tokens"] = 50,
    });
    return null;
}

string SiteName(Audit audit) => db.Websites.FirstOrDefault(w => w.Id == audit.WebsiteId)?.Name ?? new Uri(audit.Url).Host;

JsonObject Spent(JsonObject body, FixerSession session)
{
    body["spent"] = Db.Money(session.Spent);
    body["budget"] = Db.Money(session.Budget);
    return body;
}

me.MapPost("/audits/{id}/fixer", async (HttpContext context, string id) =>
{
    var body = await Read(context.Request);
    lock (db)
    {
        if (StartFixer(context, id, Str(body, "budget"), out var session, out var audit) is { } refused)
            return refused;
        var goals = Rules.Goals(audit.Page!);
        var missing = Rules.MissingLines(audit.Page!).ToList();
        return Ok(new JsonObject
        {
            ["session"] = session.Id,
            ["tasks"] = goals.Count == 0 ? new JsonArray() : new JsonArray(new JsonObject
            {
                ["page"] = audit.Page!.Url,
                ["goals"] = new JsonArray(goals.Select(g => (JsonNode)g).ToArray()),
                ["kinds"] = new JsonArray(goals.Select(g => (JsonNode)(g.StartsWith("Page title") ? "title" : "description")).ToArray()),
            }),
            ["manual"] = missing.Count == 0 ? new JsonArray() : new JsonArray(new JsonObject
            {
                ["kind"] = "server", ["title"] = "Security lines for .htaccess", ["text"] = string.Join("\n", missing),
            }),
            ["step"] = new JsonObject { ["max_charge"] = Db.Money(StepCost), ["model"] = "stand-in rules", ["wallet_available"] = "0.00" },
            ["budget"] = Db.Money(session.Budget),
        });
    }
});

me.MapPost("/fixer/step", async (HttpContext context) =>
{
    var body = await Read(context.Request);
    lock (db)
    {
        if (Charge(context, Str(body, "session"), body.ToJsonString().Length, out var session, out var audit) is { } refused)
            return refused;
        return Ok(Spent(new JsonObject { ["action"] = Rules.Step(body["task"], body["page"], body["history"], SiteName(audit)) }, session));
    }
});

me.MapPost("/audits/{id}/files-fixer", async (HttpContext context, string id) =>
{
    var body = await Read(context.Request);
    lock (db)
    {
        if (StartFixer(context, id, Str(body, "budget"), out var session, out var audit) is { } refused)
            return refused;
        var page = audit.Page!;
        var jobs = new JsonArray();
        var lines = Rules.MissingLines(page).ToList();
        if (lines.Count > 0)
            jobs.Add(new JsonObject { ["n"] = jobs.Count + 1, ["kind"] = "headers", ["title"] = "Security lines in .htaccess", ["lines"] = new JsonArray(lines.Select(l => (JsonNode)l).ToArray()) });
        var goals = Rules.Goals(page);
        if (goals.Count > 0)
        {
            var now = new[] { page.Title, page.Description }.Where(t => t.Length > 0).ToList();
            jobs.Add(new JsonObject
            {
                ["n"] = jobs.Count + 1, ["kind"] = "code", ["title"] = "Title / description of " + page.Url, ["goal"] = string.Join("\n", goals),
                ["search"] = new JsonArray(now.Prepend("<title").Select(t => (JsonNode)t).ToArray()),
                ["must_find"] = new JsonArray(now.Select(t => (JsonNode)t).ToArray()),
                ["pages"] = new JsonArray(page.Url),
            });
        }
        return Ok(new JsonObject { ["session"] = session.Id, ["budget"] = Db.Money(session.Budget), ["jobs"] = jobs });
    }
});

me.MapPost("/fixer/files-step", async (HttpContext context) =>
{
    var body = await Read(context.Request);
    lock (db)
    {
        if (Charge(context, Str(body, "session"), body.ToJsonString().Length, out var session, out var audit) is { } refused)
            return refused;
        var page = body["job"]?["pages"]?[0]?.ToString() ?? audit.Url;
        return Ok(Spent(Rules.FilesStep(body["job"]?["goal"]?.ToString() ?? "", body["excerpts"], page, SiteName(audit)), session));
    }
});

me.MapPost("/fixer/files-lint", async (HttpContext context) =>
{
    var body = await Read(context.Request);
    lock (db)
    {
        if (!db.Fixers.Any(f => f.Id == Str(body, "session") && f.UserId == UserOf(context).Id))
            return Error(422, "invalid_session", "This fixing session has ended. Start again from the report.");
    }
    return Rules.Unbalanced(body["code"]?.ToString() ?? "") is int line
        ? Ok(new JsonObject { ["ok"] = false, ["line"] = line, ["error"] = "the brackets stop balancing here" })
        : Ok(new JsonObject { ["ok"] = true });
});

me.MapGet("/websites/{id}/seo-layer", () => Ok(new JsonObject { ["available"] = false }));

// ---------------------------------------------------------------- web pages that the client opens in the browser

foreach (var (path, what) in new[]
{
    ("/forgot-password", "resetting a forgotten password"), ("/terms", "the terms of service"), ("/privacy", "the privacy policy"),
    ("/contact", "the contact page"), ("/download", "the download of a new version of Website Manager"), ("/register", "signing up with an invitation code"),
})
{
    app.MapGet(path, () => Results.Content(
        $"<!doctype html><title>NorvaZa stand-in</title><h1>NorvaZa stand-in server</h1><p>This page stands in for {what}. The real NorvaZa service shows it here.</p>",
        "text/html"));
}

app.Run();
