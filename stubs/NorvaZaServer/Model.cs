// Stand-in for the NorvaZa server (see Program.cs): what it holds in memory, and how each thing is sent.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace NorvaZaServer;

public sealed class Db
{
    public readonly List<User> Users = [];
    public readonly List<Session> Sessions = [];
    public readonly List<Website> Websites = [];
    public readonly List<Audit> Audits = [];
    public readonly List<Order> Orders = [];
    public readonly List<SupportThread> Threads = [];
    public readonly List<FixerSession> Fixers = [];
    private int next;

    public string NewId() => (++next).ToString();

    public static string Now() => DateTime.UtcNow.ToString("o");

    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string Money(decimal d) => d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class User
{
    public required string Id, Name, Email, Code;
    public required byte[] Salt, Hash;
    public string? ReferredBy;
    public string Created = Db.Now();
    public string AiMode = "none", AiProvider = "", AiModel = "", AiBaseUrl = "", AiKeyHint = "", AiPlatformProvider = "";
    public decimal? MonthlyBudget;
    public readonly List<JsonObject> Usage = [];

    public static byte[] HashOf(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    public bool PasswordIs(string password) => CryptographicOperations.FixedTimeEquals(HashOf(password, Salt), Hash);

    public JsonObject Json() => new() { ["id"] = Id, ["name"] = Name, ["email"] = Email, ["created_at"] = Created };
}

public sealed class Session
{
    public required string Id, Token, UserId, DeviceName, Client;
    public string Created = Db.Now(), LastUsed = Db.Now();
}

public sealed class Website
{
    public required string Id, UserId, Name, Url;
    public string Created = Db.Now();
    public string? LastAuditAt;

    public JsonObject Json() => new()
    {
        ["id"] = Id, ["name"] = Name, ["url"] = Url, ["platform"] = "unknown",
        ["connection"] = new JsonObject { ["status"] = "public" },
        ["created_at"] = Created, ["last_audit_at"] = LastAuditAt,
    };
}

public sealed class Audit
{
    public required string Id, WebsiteId, UserId, Type, TypeName, Url;
    public required Task<HomePage> Fetch;
    public string Status = "running", Phase = "site", Error = "", Created = Db.Now();
    public string? Finished;
    public int Progress = 5, Crawled;
    public HomePage? Page;
    public JsonArray Findings = [];
    public int? Score;

    public int Count(string severity) => Findings.Count(f => f!["severity"]!.GetValue<string>() == severity);

    public JsonObject Json() => new()
    {
        ["id"] = Id, ["website_id"] = WebsiteId, ["type"] = Type, ["type_name"] = TypeName, ["url"] = Url,
        ["status"] = Status, ["phase"] = Phase, ["progress"] = Progress, ["error"] = Error, ["score"] = Score,
        ["pages"] = new JsonObject { ["crawled"] = Crawled }, ["links"] = new JsonObject { ["checked"] = 0 },
        ["created_at"] = Created, ["finished_at"] = Finished,
        ["summary"] = new JsonObject
        {
            ["counts"] = new JsonObject
            {
                ["critical"] = Count("critical"), ["warning"] = Count("warning"),
                ["notice"] = Count("notice"), ["pass"] = Count("pass"),
            },
            ["pages_crawled"] = Crawled, ["links_checked"] = 0,
        },
    };
}

/// <summary>What the check read off the website's home page.</summary>
public sealed record HomePage(string Url, string Title, string Description, bool Https, string[] MissingHeaders, string? Error);

public sealed class Order
{
    public required string Id, UserId, Number, MethodName, Instructions;
    public required decimal Amount;
    public required int Credits;
    public string Status = "awaiting_payment", Reference = "", Created = Db.Now();

    public JsonObject Json() => new()
    {
        ["id"] = Id, ["number"] = Number, ["status"] = Status, ["amount"] = Db.Money(Amount), ["credits"] = Credits,
        ["method_name"] = MethodName, ["created_at"] = Created, ["instructions"] = Instructions, ["reference"] = Reference,
    };
}

public sealed class SupportThread
{
    public required string Id, UserId, Subject;
    public string Status = "waiting_admin";
    public bool Unread;
    public readonly List<(string From, string Text, string At)> Messages = [];

    public JsonObject Json(bool withMessages)
    {
        var json = new JsonObject
        {
            ["id"] = Id, ["subject"] = Subject, ["status"] = Status, ["unread"] = Unread,
            ["last_message_at"] = Messages[^1].At,
        };
        if (withMessages)
        {
            json["messages"] = new JsonArray(Messages.Select(m => (JsonNode)new JsonObject { ["from"] = m.From, ["text"] = m.Text, ["at"] = m.At }).ToArray());
        }
        return json;
    }
}

public sealed class FixerSession
{
    public required string Id, UserId, AuditId;
    public required decimal Budget;
    public decimal Spent;
}
