using System.Text.Json;

namespace BrariVo;

/// <summary>
/// The Pro key on this PC. It is kept in license.json in the runtime folder, as the key and the day
/// it was added and nothing else, and checked against the app's public keys at every start. Nothing
/// is sent anywhere, and a key does not expire.
/// </summary>
public sealed class LicenseService
{
    /// <summary>What license.json holds.</summary>
    public sealed record LicenseRecord(string Key, DateTime AddedUtc);

    // Record, key and message change together, so a reader never sees one without the others.
    private sealed record State(LicenseRecord? Record, LicenseKey? Details, string Message);

    private readonly string file;
    private readonly Func<DateTime> clock;
    private readonly IReadOnlyList<string> publicKeys;
    private readonly object gate = new();
    private State state;

    public LicenseService(string runtime, Func<DateTime>? clock = null, IReadOnlyList<string>? publicKeys = null)
    {
        file = Path.Combine(runtime, "license.json");
        this.clock = clock ?? (() => DateTime.UtcNow);
        this.publicKeys = publicKeys ?? LicenseKeys.Public;
        state = Load();
    }

    /// <summary>The stored key, when it is a valid BrariVo key; null otherwise.</summary>
    public LicenseRecord? Record => Volatile.Read(ref state).Record;

    /// <summary>What the stored key says: its id, products and the day it was issued.</summary>
    public LicenseKey? Details => Volatile.Read(ref state).Details;

    /// <summary>The outcome of the last add, remove or start, in a sentence; "" when there is nothing to say.</summary>
    public string Message => Volatile.Read(ref state).Message;

    public bool IsPro => Record is not null;

    /// <summary>Every feature is allowed while the edition is not enforced; once it is, Pro features need a key.</summary>
    public bool Allows(ProFeature feature) => !Edition.Enforced || IsPro;

    /// <summary>Checks a key and keeps it when it is a BrariVo key. False, with the reason in <see cref="Message"/>, otherwise.</summary>
    public bool Add(string text)
    {
        lock (gate)
        {
            string key = new(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            var details = LicenseKeys.Read(key, publicKeys, out string reason);
            if (details is null)
            {
                Say(reason);
                return false;
            }
            if (!details.Products.Contains(LicenseKeys.Product))
            {
                Say("This key is for another product, not for BrariVo.");
                return false;
            }
            var record = new LicenseRecord(key, clock());
            try
            {
                File.WriteAllText(file, JsonSerializer.Serialize(record));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Say("The key is valid but could not be kept on this PC: " + error.Message);
                return false;
            }
            Volatile.Write(ref state, new State(record, details, "BrariVo Pro is unlocked on this PC. Thank you."));
            return true;
        }
    }

    /// <summary>Forgets the key on this PC.</summary>
    public void Remove()
    {
        lock (gate)
        {
            try
            {
                File.Delete(file);
                Volatile.Write(ref state, new State(null, null, "The key was removed from this PC."));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Say("The key could not be removed: " + error.Message);
            }
        }
    }

    private void Say(string message) => Volatile.Write(ref state, Volatile.Read(ref state) with { Message = message });

    // The stored key counts only when it still verifies, so an edited file unlocks nothing.
    private State Load()
    {
        if (!File.Exists(file)) return new State(null, null, "");
        try
        {
            var record = JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(file));
            var details = record?.Key is { } key ? LicenseKeys.Read(key, publicKeys, out _) : null;
            if (details is not null && details.Products.Contains(LicenseKeys.Product))
                return new State(record, details, "");
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable file holds no key.
        }
        return new State(null, null, "The key kept on this PC is not valid. Add your key again.");
    }
}
