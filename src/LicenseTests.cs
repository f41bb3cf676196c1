/*
 * Runs a self-test of license keys against a temporary folder under the given runtime path. It
 * creates a fresh trusted signing key and an untrusted one, then takes LicenseService and
 * LicenseKeys through issuing, refusing, storing, reloading and removing keys, and reads fixed
 * sample keys against embedded public keys. Every assertion goes through Check, which counts
 * passes and throws on the first failure, naming it. The steps share the captured clock `now`, the
 * key file in the folder and the static Edition.EnforcedOverride. Order matters, because later
 * steps read or overwrite the file that earlier steps wrote.
 */
using System.Security.Cryptography;

namespace BrariVo;

/// <summary>
/// Called through Run. The test keeps no static state of its own, so repeated runs only depend on
/// the folder each run creates.
/// </summary>
public static class LicenseTests
{
    // A key signed by the server's signing code with a fixed test key, and the
    // public half of that test key. Neither unlocks anything in a shipped build.
    private const string ServerTestPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIUY9O56VThTVXjnJS+cqCz/8TuwAHbUd8LUdRTPAeUVk29kn54VBA9qQD3wxCNxKoN7mgaSDFyvHTLoSyhREvw==";
    /// <summary>
    /// The two literals are joined at compile time and the split falls inside the payload part, so
    /// only the joined text is a key.
    /// </summary>
    private const string ServerKey = "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0x" +
                                     "OSJ9.HD64Qs4YGM_i3LchxTLohvJcCG29xI-86mokiOuwXH_HsGUQcYBPWUOMHWtK48pBFM51_vAZo5GIYgWcuh7nAA";

    // The public half of the key that signed the format samples below.
    private const string VectorPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE712R2ezNnaBFhhLAsKgiF1396aYus1z5v5VZuw2BIdA6ekjkPwOp+4nG2PNmJ6tIgTT0z4or4QVKUBNIMfl4vg==";

    // Format samples: those with an id and products are keys, the rest are refused.
    private static readonly (string Name, string Key, string? Id, string[]? Products)[] Vectors =
    [
        ("a key as the signer writes it", "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0xOSJ9.TBc-" +
                                          "B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ", "0123456789abcdef", ["brarivo", "imgcap"]),
        ("a product name of another family", "FX1.eyJpZCI6ImZlZGNiYTk4NzY1NDMyMTAiLCJwIjpbInpvbmVxLXdhbGxwYXBlci0xIl0sImQiOiIyMDI2LTEx" +
                                             "LTE5In0.j3oU2JUqOLiEcIm3kyDUo50MPyz5tMkMoImKpJq7HSHm-iu7PkkRAf0PaDTS7t-lXWKgDeYvvelnCXEAMWVupw", "fedcba9876543210", ["zoneq-wallpaper-1"]),
        ("fields the verifier does not know are ignored", "FX1.eyJpZCI6IjAwMDAwMDAwMDAwMDAwYWEiLCJwIjpbInN5c2NhcCJdLCJkIjoiMjAyNi0x" +
                                                          "MS0xOSIsInYiOjIsIm5vdGUiOnsiYW55IjoidGhpbmcifX0.d9RsPZ05qNOsOlRVgMGILupvkI-hvSQsR0bQnHdOvaqSwp0POrCHeK_ymnQUR4dpqcGdUGZvQOxgR5gqjuex1Q",
            "00000000000000aa", ["brarivo"]),
        ("the payload is read as JSON, not compared as text", "FX1.eyAiZCI6ICIyMDI2LTExLTE5IiwgInAiOiBbICJpbWdjYXAiIF0sICJpZCI6ICIwMDAw" +
                                                              "MDAwMDAwMDAwMGJiIiB9.8dB-6R5oKNfBQxb-VpT68ZK4bFSxz-7GcoTNZNaaBJmpiWsvn5XGNe4BKfkN-3G30Lr9XWAbhnhr4xthjnZj5w", "00000000000000bb", ["imgcap"]),

        ("pasted with line breaks and spaces", "  FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJw\r\nIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0xOS" +
                                               " \nJ9.TBc-B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ\n", "0123456789abcdef",
            ["brarivo", "imgcap"]),
        ("another format name", "FX2.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0xOSJ9.TBc-" +
                                "B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ", null, null),
        ("the format name in lower case", "fx1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0xOSJ9.TBc-" +
                                          "B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ", null, null),
        ("one character of the payload changed", "FX1.eyJpZCI6IjBxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0x" +
                                                 "OSJ9.TBc-B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ", null, null),
        ("one character of the signature changed", "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0x" +
                                                   "MS0xOSJ9.ABc-B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ", null, null),
        ("the signature of another key of ours on this payload", "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAy" +
                                                                 "Ni0xMS0xOSJ9.W2dogSMPPIbN0WP4gPUPGvGrult3gdwJVJNiTCu1TP0BhdH8o4WbTmnBMhoBnhH0td44xHr9wBLRS6TfOCY0mQ", null, null),
        ("signed by a key the verifier does not trust", "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0x" +
                                                        "MS0xOSJ9.a-8RMPJgfV-1CrylJLzIkHDvvxSJ3AAiPQ5Uq8BV05aBNIdWImharxGNruZUTjzo20e8Hg8kgyJPKNmIf3Icjg", null, null),
        ("a DER signature instead of r then s", "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0x" +
                                                "MS0xOSJ9.MEUCIEwXPgeiztwDHW3QhUUyVfs0u3MoI6fXEhXSZu7M7hlqAiEA6YLaiNSDIJjByJLnkff-2gPtqqhhQUJ1yC48jINKeyk", null, null),
        ("a signature one byte short", "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0xOSJ9.TBc-" +
                                       "B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7", null, null),
        ("base64 padding", "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0xOSJ9.TBc-" +
                           "B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ==", null, null),
        ("a fourth part", "FX1.eyJpZCI6IjAxMjM0NTY3ODlhYmNkZWYiLCJwIjpbInN5c2NhcCIsImltZ2NhcCJdLCJkIjoiMjAyNi0xMS0xOSJ9.TBc-B6" +
                          "LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ.more", null, null),
        ("no payload", "FX1..TBc-B6LO3AMdbdCFRTJV-zS7cygjp9cSFdJm7szuGWrpgtqI1IMgmMHIkueR9_7aA-2qqGFBQnXILjyMg0p7KQ", null, null),
        ("p is missing", "FX1.eyJpZCI6IjAwMDAwMDAwMDAwMDAwYzEiLCJkIjoiMjAyNi0xMS0xOSJ9.RF7RE-XYn10nk0iFF5G4WpUDFfpDNVtOdBxmWR" +
                         "9mKeMqbVRMbDvqW7h6iSOrnpM8iQqiEJsb92ds9hXksHIFVA", null, null),
        ("p is not a list", "FX1.eyJpZCI6IjAwMDAwMDAwMDAwMDAwYzIiLCJwIjoic3lzY2FwIiwiZCI6IjIwMjYtMTEtMTkifQ.GjNcGz4GaUAXXc_" +
                            "PoLsVp-NP7rqZ1ZC5Yhs2Kix3DQGWROoE8DSp8vzebrfX40l_VbhBG5tR3DkrnF9FxVBSJQ", null, null),
        ("d is missing", "FX1.eyJpZCI6IjAwMDAwMDAwMDAwMDAwYzMiLCJwIjpbInN5c2NhcCJdfQ.iDp8JBKEjCfZvxAWYcJwrrlIdIP6ZBvTbTZ281fkiAG" +
                         "ActAPsCGaG6IU4nqtLBeb9vZQDQQoikxi9etSrhabzg", null, null),
        ("d is not a day", "FX1.eyJpZCI6IjAwMDAwMDAwMDAwMDAwYzQiLCJwIjpbInN5c2NhcCJdLCJkIjoieWVzdGVyZGF5In0.jU5cJlsNzvVtjbaCQLUn_b" +
                           "cFahYnv-t9Sf6HlVDcPvHT1RuJaNxROdDL0Z2Eg-yE-CcHLXILEhddij9g115j6w", null, null),
        ("id is missing", "FX1.eyJwIjpbInN5c2NhcCJdLCJkIjoiMjAyNi0xMS0xOSJ9.azpiA1AzyWm0UhjCBJ8IKPJQV4QHIp5XtxgNNHEQ0_O0Pp37Y4gztVpZhFj" +
                          "kpzYbDHY-4nVUz_MKLhT1A5VNhw", null, null),
        ("id is not text", "FX1.eyJpZCI6NywicCI6WyJzeXNjYXAiXSwiZCI6IjIwMjYtMTEtMTkifQ.BepTpBolp632xRVb_kDjfS4wy7cJSrPBuB4J_ZTQ6SWvFr4Yfpf" +
                           "l93hRl6qNBQ0mQaF5g7GLyJ2q5vWV_1o2Ng", null, null),
        ("the payload is not an object", "FX1.WyJzeXNjYXAiXQ.LuXN0k1DRdDXSt6ltqp49EMrZC7PvX61ml3lzJsxxIa1AUBOcudlm99JWHecruaaLsQf" +
                                         "DAL1zX_ZY9e83Xew1Q", null, null),
        ("the payload is not JSON", "FX1.c3lzY2Fw.-0RbxqlFsqvk9IdiSYInSOKOHtTHs-HvwjX7dH5apX1um0JQrrVMSgO2233_4Z5_FvSn7SW_4lkzydHkngyIIg", null, null)
    ];

    /// <summary>
    /// The count is passed by reference and grows only for passed checks, so the final total is the
    /// number of checks reached before any failure.
    /// </summary>
    private static void Check(bool value, string name, ref int checks)
    {
        if (!value)
        {
            // Throwing stops Run at the first failing check; the finally block still restores the
            // override and deletes the folder.
            throw new InvalidOperationException($"License: {name}");
        }
        checks++;
    }

    /// <summary>
    /// The runtime argument must be a folder where a subfolder can be created; everything written
    /// goes under that subfolder.
    /// </summary>
    public static void Run(string runtime)
    {
        var checks = 0;
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder and
        // never meets a key file left by another run.
        var folder = Path.Combine(runtime, "license-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The test relies on the service storing its key under this name in the folder it was
        // given; the existence and content checks below read this path.
        var file = Path.Combine(folder, "license.json");
        // Saved because the test sets the override to false and then true; finally puts the
        // earlier value back.
        var overrideBefore = Edition.EnforcedOverride;
        try
        {
            // The clock is a captured local, so reassigning `now` later changes the time seen by
            // every service that Open creates afterwards.
            var now = new DateTime(2026, 11, 20, 12, 0, 0, DateTimeKind.Utc);
            var issued = new DateOnly(2026, 11, 19);

            // Only this key's public half goes into `trusted`; the intruder key is never trusted,
            // so anything it signs must be refused.
            using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var intruder = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Base64 of the SubjectPublicKeyInfo, the same form as the public key constants above.
            var trusted = new[] { Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()) };

            // Each call builds a new service over the same folder, which stands in for a restart:
            // a new instance only knows what it reads from the file.
            LicenseService Open() => new(folder, () => now, trusted);

            var service = Open();
            // The folder is new, so there is no file and the service must report no key at all.
            Check(!service.IsPro && service.Record is null && service.Details is null,
                "no key means the free edition", ref checks);

            Edition.EnforcedOverride = false;
            // Enum.GetValues covers every ProFeature member, so a feature added later is included
            // in both the beta check and the enforced check.
            Check(Enum.GetValues<ProFeature>().All(service.Allows),
                "during the beta every feature is allowed without a key", ref checks);

            Edition.EnforcedOverride = true;
            Check(!Enum.GetValues<ProFeature>().Any(service.Allows),
                "once enforced, Pro features need a key", ref checks);

            // This is the only Issue call with an explicit id; the checks at 148 and 115 compare
            // against it.
            var key = LicenseKeys.Issue(["brarivo", "imgcap"], issued, signer, "0123456789abcdef");
            var parts = key.Split('.');
            // The 600-character limit matches the 601-character junk entry below, which must be
            // refused on length.
            Check(parts.Length == 3 && parts[0] == "FX1" && !key.Contains('=') && key.Length <= 600,
                "a key is FX1, a payload and a signature, without padding, and fits the key box", ref checks);
            // Decodes base64url by mapping '-' to '+' and '_' to '/', then padding to a multiple
            // of four. For example, a part of length 86 gets (4 - 2) % 4 = 2 '=' characters, and
            // one of length 88 gets none.
            var payload = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/') + new string('=', (4 - parts[1].Length % 4) % 4)));
            // The payload is compared as exact text, so the field order id, p, d and the lack of
            // spaces are part of what Issue must produce.
            Check(payload == "{\"id\":\"0123456789abcdef\",\"p\":[\"brarivo\",\"imgcap\"],\"d\":\"2026-11-19\"}",
                "the payload is the id, the products and the day, and nothing about a buyer", ref checks);

            // Text that is not a key at all.
            foreach (var junk in new[] { "", "short", "AAAA-BBBB-CCCC-DDDD", "FX1.e30.AAAA", "FX2." + parts[1] + "." + parts[2], key + ".more", new string('A', 601) })
            {
                // Each piece of junk must be refused with a "does not look like" message and leave
                // Record null. The label shortens long junk to 24 characters.
                Check(!service.Add(junk) && service.Record is null && service.Message.Contains("does not look like"),
                    $"'{(junk.Length > 24 ? junk[..24] + "…" : junk)}' is not a key", ref checks);
            }

            // A key signed by anyone but us.
            Check(!service.Add(LicenseKeys.Issue(["brarivo"], issued, intruder)) && service.Message.Contains("not issued by BrariVo"),
                "a key signed by someone else is refused", ref checks);

            // Another product only.
            Check(!service.Add(LicenseKeys.Issue(["imgcap"], issued, signer)) && service.Message.Contains("another product"),
                "a key for another product only is refused", ref checks);

            // A payload edited after signing, and a mixed signature.
            var other = LicenseKeys.Issue(["imgcap"], issued, signer);
            // Both signatures come from the trusted signer, so this passes only if verification
            // ties the signature to this exact payload.
            Check(!service.Add(parts[0] + "." + parts[1] + "." + other.Split('.')[2]) && service.Message.Contains("not issued"),
                "a payload with another key's signature is refused", ref checks);
            // Picks 'A' or 'B', whichever differs from the character at index 10, so the payload
            // is always actually changed.
            var flipped = parts[1][10] == 'A' ? 'B' : 'A';
            Check(!service.Add(parts[0] + "." + parts[1][..10] + flipped + parts[1][11..] + "." + parts[2]), "a changed payload is refused", ref checks);
            // The same trick on the first character of the signature.
            flipped = parts[2][0] == 'A' ? 'B' : 'A';
            Check(!service.Add(parts[0] + "." + parts[1] + "." + flipped + parts[2][1..]), "a changed signature is refused", ref checks);
            // None of the refused Add calls above may create the key file.
            Check(!File.Exists(file), "a refused key is not stored", ref checks);

            // A valid key, wrapped the way it arrives in a ticket, and trimmed.
            var wrapped = "  " + key[..40] + "\r\n" + key[40..90] + " \n" + key[90..] + "\n";
            // Leading spaces, CRLF, a trailing space and a final newline are inserted at offsets
            // 40 and 90, so Add must remove the whitespace before it checks the format.
            Check(service.Add(wrapped) && service.IsPro && Enum.GetValues<ProFeature>().All(service.Allows),
                "a BrariVo key unlocks Pro, also when it was wrapped over lines", ref checks);
            var details = service.Details;
            // AddedUtc must equal the fixed `now`, which shows that the service takes its time
            // from the injected clock.
            Check(details is not null && details.Id == "0123456789abcdef" && details.Issued == issued
                && details.Products.SequenceEqual(["brarivo", "imgcap"]) && service.Record!.AddedUtc == now,
                "the key's id, day and products are read", ref checks);
            var contents = File.ReadAllText(file);
            // The match is case-insensitive, so the machine name and user name may not appear in
            // any casing.
            Check(contents.Contains(key) && !contents.Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                && !contents.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase),
                "only the key and the day it was added are stored", ref checks);
            // A new instance must read the stored key from the file alone.
            Check(Open().IsPro, "the key survives a restart", ref checks);

            // A key does not expire: five years later it still unlocks.
            now = now.AddYears(5);
            // This Open sees the clock five years later because `now` was reassigned.
            Check(Open().IsPro, "a key does not expire and needs no connection", ref checks);

            // A key file edited to carry another key's signature unlocks nothing.
            File.WriteAllText(file, contents.Replace(parts[2], other.Split('.')[2]));
            // The file is rewritten with a signature from the same trusted signer over another
            // payload, so only a check that binds the signature to this payload rejects it.
            var edited = Open();
            Check(!edited.IsPro && edited.Record is null && edited.Message.Contains("Add your key again"),
                "an edited key file unlocks nothing", ref checks);

            // A record from the earlier shop leaves nothing behind.
            File.WriteAllText(file, "{\"Key\":\"AAAA-BBBB-CCCC-DDDD\",\"InstanceId\":\"inst-1\",\"Product\":\"BrariVo Pro\",\"ActivatedUtc\":\"2026-10-10T12:00:00Z\",\"CheckedUtc\":\"2026-10-10T12:00:00Z\",\"Valid\":true}");
            // The record uses fields unknown to the key format; loading it must not turn on Pro.
            Check(!Open().IsPro, "a record from the earlier shop no longer unlocks Pro", ref checks);

            // A file that is not JSON at all.
            File.WriteAllText(file, "{ not json");
            // If Open threw on bad JSON, the exception would leave Run instead of failing this
            // named check.
            Check(!Open().IsPro, "a damaged key file means no key, not a crash", ref checks);

            // Remove, and the key can be added again.
            service = Open();
            // Add on a fresh instance stores the key again over the damaged file.
            Check(service.Add(key) && service.IsPro, "the key can be added again", ref checks);
            service.Remove();
            // Remove must clear Record and delete the file; a new instance confirms nothing
            // remains.
            Check(!service.IsPro && service.Record is null && !File.Exists(file) && !Open().IsPro,
                "removing the key forgets it, also after a restart", ref checks);
            Check(service.Add(key) && Open().IsPro, "and it can be added again later", ref checks);

            // A product name that would have to be escaped is never part of a signed key.
            var quoted = false;
            // Only ArgumentException counts. If Issue returned normally, `quoted` stays false and
            // the check fails; any other exception type would leave Run.
            try { LicenseKeys.Issue(["BrariVo Pro\""], issued, signer); }
            catch (ArgumentException) { quoted = true; }
            Check(quoted, "a product name that would need escaping is never issued", ref checks);

            // A key signed by the server's code with its test key is read here:
            // the two ends agree.
            var scripted = LicenseKeys.Read(ServerKey, [ServerTestPublicKey], out _);
            // Read verifies against the public keys it is given; the out value is not needed here.
            Check(scripted is not null && scripted.Id == "0123456789abcdef" && scripted.Products.SequenceEqual(["brarivo", "imgcap"])
                && scripted.Issued == issued, "a key signed by the server's code is read by the app", ref checks);
            // LicenseKeys.Public is the shipped trust list. Neither the server's test key nor the
            // signer made in this run may verify against it.
            Check(LicenseKeys.Read(ServerKey, LicenseKeys.Public, out _) is null && LicenseKeys.Read(key, LicenseKeys.Public, out _) is null,
                "test keys unlock nothing in the shipped app", ref checks);

            // The format samples are checked against the key that signed them.
            foreach (var vector in Vectors)
            {
                var parsed = LicenseKeys.Read(vector.Key, [VectorPublicKey], out _);
                // Samples with null Products must fail to read. The others must match their id and
                // products, and every sample was issued on the same day as `issued`.
                var ok = vector.Products is null
                    ? parsed is null
                    : parsed is not null && parsed.Id == vector.Id && parsed.Issued == issued && parsed.Products.SequenceEqual(vector.Products);
                Check(ok, $"format sample: {vector.Name}", ref checks);
            }
            // Count > 0 makes an empty list fail. Every entry must import as SubjectPublicKeyInfo
            // with a 256-bit key, and malformed base64 or key data would throw out of Run.
            Check(LicenseKeys.Public.Count > 0 && LicenseKeys.Public.All(p =>
            {
                using var publicKey = ECDsa.Create();
                publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(p), out _);
                return publicKey.KeySize == 256;
            }), "the app carries its license public keys", ref checks);
        }
        finally
        {
            // This runs even when a check threw, so a failed run does not leave the override set
            // for later code.
            Edition.EnforcedOverride = overrideBefore;
            // Only IOException is swallowed, so an I/O failure during cleanup does not hide the
            // result of the checks.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }

        // This sits outside the try block, so it sees the restored override rather than the value
        // the test set.
        Check(!Edition.Enforced, "the beta build does not enforce the edition", ref checks);
        // Reached only when every check passed; the count shows how many ran.
        Console.WriteLine($"PASS {checks} license checks.");
    }
}
