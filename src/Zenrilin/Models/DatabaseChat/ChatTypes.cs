using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenrilin.Specification;

namespace Zenrilin.Models.DatabaseChat;

/// <summary>
/// One earlier turn of the chat: "user" or "assistant", and its text.
/// </summary>
public class ChatHistoryMessage
{
    public string Role { get; set; } = null!;
    public string Text { get; set; } = null!;
}

public class ChatRequest
{
    public string UserMessage { get; set; } = null!;
    public List<ChatHistoryMessage> History { get; set; } = new();
}

[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter), typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public enum BubbleType
{
    Text,
    Table,
    Chart
}

/// <summary>
/// What the chat shows: the model's text, the rows of a query it ran, or a chart of them.
/// </summary>
public class ChatBubble
{
    public BubbleType Type { get; set; }
    public string? Content { get; set; }
    public string? Title { get; set; }
    public string? Sql { get; set; }
    public Field[]? Fields { get; set; }
    public List<object[]>? Data { get; set; }
    public bool HasMoreRows { get; set; }
    /// <summary>For a chart: its type, axes and series, as the model asked for them.</summary>
    public JObject? Chart { get; set; }
}

/// <summary>
/// Where a provider puts its bubbles; the chat route writes each as one line of its answer.
/// </summary>
public class ChatBubbleSink(Func<ChatBubble, Task> write)
{
    public Task AddAsync(ChatBubble bubble) => write(bubble);
}

/// <summary>
/// What the tables of a statement are: the database's own, values written in the statement, or both.
/// </summary>
public enum SqlQueryClassification
{
    Unknown,
    TablesOnly,
    InlineOnly,
    Mixed
}

/// <summary>
/// A statement explained: a summary and its steps in order.
/// </summary>
public class SqlExplanation
{
    public string Summary { get; set; } = "";
    public List<string> Steps { get; set; } = new();
}

/// <summary>
/// A chat kept for sharing. The server sets its format version, author and time; the rest is the
/// client's and is kept as sent.
/// </summary>
public class ChatSnapshot
{
    public int FormatVersion { get; set; }
    public string? CreatedBy { get; set; }
    public string? Timestamp { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? Content { get; set; }
}

public class ChatSnapshotRetrieval
{
    public bool PasswordNeeded { get; set; }
    public ChatSnapshot? Snapshot { get; set; }
}

public class ChatArchive
{
    public ChatSnapshot Snapshot { get; set; } = null!;
    public PasswordHash? PasswordHash { get; set; }
}

public class PasswordHash
{
    public string Salt { get; set; } = null!;
    public string Hash { get; set; } = null!;
    public int Iterations { get; set; }
}

/// <summary>
/// Passwords of shared chats, kept as salted PBKDF2-SHA256 hashes.
/// </summary>
public static class PasswordHasher
{
    private const int Iterations = 100_000;

    public static PasswordHash Create(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return new PasswordHash
        {
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32)),
            Iterations = Iterations
        };
    }

    public static bool Verify(string password, PasswordHash hash)
    {
        byte[] expected = Convert.FromBase64String(hash.Hash);
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(hash.Salt), hash.Iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }
}
