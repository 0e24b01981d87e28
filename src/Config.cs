/*
 * Holds the agent's saved settings: the approved web origins with hashes of their access tokens,
 * plus printer and update preferences. AgentConfig loads one shared instance from the config file
 * on first use. The methods here change it through Update, which applies the change under a lock,
 * rewrites the file through a temporary copy and then raises Changed. Approve issues a random
 * token per origin and keeps only its SHA-256 hash, which Verify later compares in constant time.
 * Origins match by exact string, so lookups succeed only for values written in the same form, such
 * as NormalizeOrigin output.
 */
namespace CalvoNex.Agent;

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class Json {
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and null properties are left
    /// out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web) {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Don't \u-escape & < > etc. — origins like https://erp-test.example/x?a=1&b=2 read as noise.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

public sealed class AllowedOrigin {
    public string Origin { get; set; } = "";
    public string TokenHash { get; set; } = ""; // SHA256 hex; the token itself lives only in the browser
    public DateTimeOffset AddedAt { get; set; }
    public DateTimeOffset? LastUsed { get; set; }
}

public sealed class AgentConfig {
    private static readonly object Gate = new();
    public static AgentConfig Current { get; private set; } = Load();
    public static event Action? Changed;

    /// <summary>
    /// Only the filtered I/O, access and JSON errors fall back to defaults; any other exception
    /// propagates out of the type initializer.
    /// </summary>
    private static AgentConfig Load() {
        try {
            if (File.Exists(AppPaths.Config)) {
                // A file holding just JSON null deserializes to null, which also yields defaults.
                return JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(AppPaths.Config), Json.Opts) ?? new AgentConfig();
            }
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            // Corrupt/unreadable config → start fresh rather than refusing to run.
        }
        return new AgentConfig();
    }

    // Write atomically.
    public static void Update(Action<AgentConfig> change) {
        lock (Gate) {
            // The change edits the live instance in place before anything is saved.
            change(Current);
            Directory.CreateDirectory(AppPaths.Dir);
            var tmp = AppPaths.Config + ".tmp";
            // The full file goes to the temporary copy first and is then moved over the old one,
            // so a crash mid-write leaves the previous config whole.
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, new JsonSerializerOptions(Json.Opts) { WriteIndented = true }));
            File.Move(tmp, AppPaths.Config, overwrite: true);
        }
        // Raised after the lock is released, so handlers run without holding Gate.
        Changed?.Invoke();
    }

    public static AllowedOrigin? Find(string origin) {
        lock (Gate) return Current.Origins.FirstOrDefault(o => o.Origin == origin);
    }

    // Returns the token once (the UI shows it right away); only its hash lives in the file.
    public static string Approve(string origin) {
        // 32 random bytes become a 64-character lowercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Update(c => {
            // Re-approving an origin replaces its entry, so any earlier token stops verifying.
            c.Origins.RemoveAll(o => o.Origin == origin);
            c.Origins.Add(new AllowedOrigin { Origin = origin, TokenHash = Hash(token), AddedAt = DateTimeOffset.Now });
        });
        return token;
    }

    public static void Remove(string origin) =>
        Update(c => c.Origins.RemoveAll(o => o.Origin == origin));

    public static bool Verify(string origin, string token) {
        if (string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(token)) {
            return false;
        }
        var entry = Find(origin);
        if (entry is null) {
            return false;
        }
        // Hash emits uppercase hex, matching stored hashes made by Hash. FixedTimeEquals returns
        // false at once if the lengths differ.
        var provided = Encoding.ASCII.GetBytes(Hash(token));
        var expected = Encoding.ASCII.GetBytes(entry.TokenHash);
        return CryptographicOperations.FixedTimeEquals(provided, expected);
    }

    // Updates LastUsed at most once every 10 minutes (not every print).
    public static void Touch(string origin) {
        // Update takes the lock again separately, so it looks the entry up afresh in case it was
        // removed in between.
        lock (Gate) {
            var e = Current.Origins.FirstOrDefault(o => o.Origin == origin);
            if (e is null) {
                return;
            }
            // Example: if the entry was last used 5 minutes ago, the call returns early; at 10
            // minutes or more, a new time is saved.
            if (e.LastUsed is { } last && DateTimeOffset.Now - last < TimeSpan.FromMinutes(10)) {
                return;
            }
        }
        Update(c => {
            var e = c.Origins.FirstOrDefault(o => o.Origin == origin);
            if (e is not null) {
                e.LastUsed = DateTimeOffset.Now;
            }
        });
    }

    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    // Origin = scheme://host[:port]; scheme/host lowercase, default ports stripped. null if invalid.
    public static string? NormalizeOrigin(string? origin) {
        // Surrounding whitespace is trimmed, and relative or unparsable strings give null.
        if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var u)) {
            return null;
        }
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) {
            return null;
        }
        if (string.IsNullOrEmpty(u.Host)) {
            return null;
        }
        // IdnHost gives international names in their ASCII punycode form.
        var host = u.IdnHost.ToLowerInvariant();
        if (u.HostNameType == UriHostNameType.IPv6) {
            // Brackets are stripped and re-added so an IPv6 host ends up with exactly one pair.
            host = "[" + host.Trim('[', ']') + "]";
        }
        return u.IsDefaultPort ? $"{u.Scheme}://{host}" : $"{u.Scheme}://{host}:{u.Port}";
    }

    public List<AllowedOrigin> Origins { get; set; } = new();
    public string? DefaultPrinter { get; set; }
    public bool AlwaysBlockVirtual { get; set; }
    /// <summary>
    /// Stays true when the file omits it, since the initializer runs before deserialization sets
    /// properties.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;
}
