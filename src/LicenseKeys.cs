using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// A license key: a product list, the issue date and an ECDSA signature, rendered as a prefix
/// plus base64url. Stdlib only; the verification keys below are the app's whole trust store.
/// </summary>
public sealed record LicenseKey(
	string Id,
	IReadOnlyList<string> Products,
	DateOnly Issued);

/// <summary>
/// Verification and reading live in the shipped app. Signing is used by
/// <see cref="LicenseTool"/>, which also holds the private-key conventions.
/// </summary>
public static partial class LicenseKeys
{
	/// <summary>
	/// Key format version and the prefix of every key.
	/// </summary>
	public const string Format = "FX1";

	/// <summary>
	/// The product identifier this app accepts in keys.
	/// </summary>
	public const string Product = "brarivo";

	/// <summary>
	/// Longest accepted key text; longer input is rejected before decoding.
	/// </summary>
	public const int MaxLength = 600;

	/// <summary>
	/// The ECDSA P-256 public keys this app accepts, newest first, each a base64 X.509
	/// SubjectPublicKeyInfo. A key stays in the app for its useful lifetime — retiring or
	/// swapping it invalidates keys already in the field.
	/// </summary>
	public static readonly IReadOnlyList<string> Public = [
		"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0jQg22rJuNMljbzDknyH7jlG24MFY8Ry0xrggusHc0uYfbusRX14d8Gwo5oUg0cLjTRc7FFkUQ90CLFBaCZ5Vg=="
	];

	/// <summary>
	/// Signs a key body with the private key and returns the rendered key, e.g.
	/// "FX1.BASE64URL_BODY.BASE64URL_SIGNATURE". Keys for one customer share the body's id.
	/// </summary>
	public static string Issue(IReadOnlyList<string> products, DateOnly issued, ECDsa key, string? id = null)
	{
		// A missing id becomes 8 random bytes, i.e. 16 lowercase hex digits, so it passes the
		// check below.
		id ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
		if (id.Length != 16 || !id.All(char.IsAsciiHexDigitLower)) {
			throw new ArgumentException("A key id is 16 lowercase hex digits.");
		}
		// Names are restricted so they can be written into the JSON body without escaping; an
		// empty list is rejected.
		if (products.Count == 0 || products.Any(name => name.Length is 0 or > 32 ||
			name.Any(c => !char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-'))) {
			throw new ArgumentException("Product names are lowercase letters, digits and dashes.");
		}
		// The body is built by hand so its bytes are fixed, e.g.
		// {"id":"…","p":["brarivo"],"d":"2024-05-01"}.
		string body =
			$"{{\"id\":\"{id}\",\"p\":[{string.Join(",", products.Select(
				name => "\"" + name + "\""))}],\"d\":\"{issued:yyyy-MM-dd}\"}}";
		string text = Format + "." + ToBase64Url(System.Text.Encoding.UTF8.GetBytes(body));
		// The signature covers the prefix and the encoded body as ASCII text, so a key cannot be
		// moved to another format version.
		byte[] signature = key.SignData(System.Text.Encoding.ASCII.GetBytes(text), HashAlgorithmName.SHA256);
		return text + "." + ToBase64Url(signature);
	}

	private static bool Verifies(string publicKey, byte[] signed, byte[] signature)
	{
		using var key = ECDsa.Create();
		// The registry entries are plain base64, not base64url, so the standard decoder is used
		// here.
		key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
		return key.VerifyData(signed, signature, HashAlgorithmName.SHA256);
	}

	private static string ToBase64Url(byte[] bytes) =>
		Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	private static byte[] FromBase64Url(string text)
	{
		// Empty or non-base64url text is rejected before padding is added.
		if (text.Length == 0 || text.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) {
			throw new FormatException("Not base64url.");
		}
		// Padding is restored to a multiple of 4, e.g. a length of 22 gets two '=' and a length of
		// 24 gets none.
		return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/')
			+ new string('=', (4 - text.Length % 4) % 4));
	}

	/// <summary>
	/// Reads a key and checks its signature against <paramref name="publicKeys"/>. Returns null, with
	/// the reason in a sentence, when the text is not a key or none of the keys signed it. The
	/// products are returned as signed; which of them unlock something is the caller's choice.
	/// </summary>
	public static LicenseKey? Read(string? text, IReadOnlyList<string> publicKeys, out string reason)
	{
		// A key pasted from a mail or a ticket may be wrapped over lines; whitespace is never part of it.
		string key = new((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
		string[] parts = key.Split('.');
		reason = "This does not look like a BrariVo license key.";
		if (key.Length > MaxLength || parts.Length != 3 || parts[0] != Format) {
			return null;
		}
		byte[] payload, signature;
		try {
			payload = FromBase64Url(parts[1]);
			signature = FromBase64Url(parts[2]);
		}
		catch (FormatException) {
			return null;
		}
		// A P-256 signature is r then s, 32 bytes each; a DER signature is another format.
		if (signature.Length != 64) {
			return null;
		}
		byte[] signed = System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
		try {
			if (!publicKeys.Any(publicKey => Verifies(publicKey, signed, signature))) {
				reason = "This key was not issued by BrariVo.";
				return null;
			}
		}
		catch (Exception error) when (error is NotImplementedException or PlatformNotSupportedException) {
			// Without ECDSA on this system no signature can be checked, so no key is accepted.
			reason = "License keys cannot be checked on this system.";
			return null;
		}
		// Only a signed payload is read. Fields the app does not know are ignored.
		try {
			using var document = JsonDocument.Parse(payload);
			JsonElement body = document.RootElement;
			if (body.ValueKind == JsonValueKind.Object
				&& body.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
				&& body.TryGetProperty("p", out var products) && products.ValueKind == JsonValueKind.Array
				&& products.EnumerateArray().All(name => name.ValueKind == JsonValueKind.String)
				&& body.TryGetProperty("d", out var day) && day.ValueKind == JsonValueKind.String
				&& DateOnly.TryParseExact(day.GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.None, out var issued)) {
				reason = "";
				return new LicenseKey(id.GetString()!, [.. products.EnumerateArray().Select(name => name.GetString()!)], issued);
			}
		}
		catch (JsonException) {
			// A payload that is not JSON is no key, whoever signed it.
			return null;
		}
		return null;
	}
}
