using System.Security.Cryptography;

namespace BrariVo;

/// <summary>
/// Release tooling compiled into the app: the keys that sign releases, and the signed description
/// of a release archive that a channel publishes as its latest.json. Verification in
/// <see cref="ReleaseSigning"/> stays in the shipped app; this file adds the private-key side. The
/// keys belong in %USERPROFILE%\.brarivo\release-keys, which BrariVo keeps from MCP clients.
/// </summary>
public static class ReleaseTool
{
	// Dispatches the release commands; exit codes 0 done, 2 failure.
	public static int Run(string[] args)
	{
		try {
			return args[0] switch {
				"--release-keygen" => args.Length > 1
					? KeyGen(args[1], args.Length > 2 ? args[2] : "primary")
					: throw new ArgumentException("Give the folder for the new key."),
				"--release-sign" => Sign(args),
				_ => throw new ArgumentException("Unknown release command " + args[0]),
			};
		}
		catch (Exception error) when (error is ArgumentException or IOException or
			CryptographicException or InvalidOperationException or UnauthorizedAccessException) {
			Console.Error.WriteLine(error.Message);
			return 2;
		}
	}

	// A private key named by its role and the UTC year, as releases sign under it ("primary-2026"),
	// and its SubjectPublicKeyInfo appended to the registry and printed for ReleaseKeys.Public.
	private static int KeyGen(string folder, string role)
	{
		if (role.Length == 0 || !role.All(char.IsAsciiLetterLower)) {
			throw new ArgumentException("A key's role is lowercase letters, such as primary or backup.");
		}
		Directory.CreateDirectory(folder);
		string name = $"{role}-{DateTime.UtcNow.Year}";
		string privatePath = Path.Combine(folder, name + ".pem");
		// A private key is never overwritten: builds in the field trust only the keys they carry.
		if (File.Exists(privatePath)) {
			throw new InvalidOperationException(name + ".pem already exists in " + folder + "; keys are never overwritten.");
		}
		using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		File.WriteAllText(privatePath, key.ExportPkcs8PrivateKeyPem());
		string public_ = name + " " + Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
		File.AppendAllText(Path.Combine(folder, "release-public-keys.txt"), public_ + Environment.NewLine);
		Console.WriteLine(public_);
		return 0;
	}

	// Signs the description of BrariVo-<version>-win-x64.zip for a channel with a key made by
	// --release-keygen, whose file name is the name the release signs under, and writes latest.json.
	private static int Sign(string[] args)
	{
		string Option(string name, string? fallback = null)
		{
			// The value is the argument that follows the first occurrence of the option name.
			int index = Array.IndexOf(args, name);
			if (index < 0 || index + 1 >= args.Length) {
				return fallback ?? throw new ArgumentException("Missing " + name);
			}
			return args[index + 1];
		}
		string zip = Path.GetFullPath(Option("--zip"));
		string channel = Option("--channel");
		if (!UpdateService.Channels.Contains(channel)) {
			throw new ArgumentException("The channel is one of " + string.Join(", ", UpdateService.Channels) + ".");
		}
		// The version is the one in the archive's name, which is how the update service names and
		// cleans up its downloads.
		string file = Path.GetFileName(zip);
		string[] name = file.Split('-');
		if (name.Length != 4 || file != "BrariVo-" + name[1] + "-win-x64.zip" || !ReleaseSigning.TryParseVersion(name[1], out _)) {
			throw new ArgumentException("The archive is named BrariVo-<version>-win-x64.zip, with a version of three numbers.");
		}
		string keyFile = Option("--key");
		using var key = ECDsa.Create();
		key.ImportFromPem(File.ReadAllText(keyFile));
		var release = new ReleaseManifest(1, "BrariVo", channel, name[1], Option("--commit", ""), DateTime.UtcNow,
			Option("--notes", ""), file, new FileInfo(zip).Length, ReleaseSigning.Sha256OfFile(zip));
		string text = ReleaseSigning.Sign(release, Path.GetFileNameWithoutExtension(keyFile), key);
		// The description is read back against the built-in keys, so a key this app does not carry
		// fails here instead of on every installed copy.
		if (ReleaseSigning.Verify(text, channel, ReleaseKeys.Public, out var reason) is null) {
			throw new InvalidOperationException("The new description does not verify against the app's release keys: " + reason);
		}
		string output = Option("--out", Path.Combine(Path.GetDirectoryName(zip)!, "latest.json"));
		File.WriteAllText(output, text);
		Console.WriteLine(output);
		return 0;
	}
}
