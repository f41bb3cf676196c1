using System.Security.Cryptography;

namespace BrariVo;

/// <summary>
/// License key tooling compiled into the app. Key verification in
/// <see cref="LicenseKeys"/> stays in the shipped app; this file adds the private-key side.
/// </summary>
public static class LicenseTool
{
	// Dispatches the license commands; exit codes 0 done, 2 failure.
	public static int Run(string[] args)
	{
		try {
			// An empty args array throws IndexOutOfRangeException, which the filter below does not
			// catch.
			return args[0] switch {
				"--license-keygen" => args.Length > 1
					? KeyGen(args[1])
					: throw new ArgumentException("Give the folder for the new key."),
				"--license-issue" => Issue(args),
				_ => throw new ArgumentException("Unknown license command " + args[0]),
			};
		}
		catch (Exception error) when (error is ArgumentException or IOException or
			CryptographicException or InvalidOperationException or UnauthorizedAccessException) {
			Console.Error.WriteLine(error.Message);
			return 2;
		}
	}

	// Fixed-name private key, named public key and SubjectPublicKeyInfo appended to the registry,
	// which is printed for committing into LicenseKeys.Public.
	private static int KeyGen(string folder)
	{
		Directory.CreateDirectory(folder);
		// The file name carries only the UTC year, so a second key generated in the same year hits
		// the exists check.
		string name = $"license-key-{DateTime.UtcNow.Year}";
		string privatePath = Path.Combine(folder, name + ".pem");
		// A private key is never overwritten, because losing it means no more keys can be signed
		// for its public key.
		if (File.Exists(privatePath)) {
			throw new InvalidOperationException(name + ".pem already exists in " + folder + "; keys are never overwritten.");
		}
		using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		File.WriteAllText(privatePath, key.ExportPkcs8PrivateKeyPem());
		string public_ = name + " " + Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
		// The public key is appended, so the registry keeps every key generated in this folder.
		File.AppendAllText(Path.Combine(folder, "license-public-keys.txt"), public_ + Environment.NewLine);
		Console.WriteLine(public_);
		return 0;
	}

	private static int Issue(string[] args)
	{
		string Option(string name)
		{
			// The value is the argument that follows the first occurrence of the option name.
			int index = Array.IndexOf(args, name);
			if (index < 0 || index + 1 >= args.Length) {
				throw new ArgumentException("Missing " + name);
			}
			return args[index + 1];
		}
		var products = Option("--products").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		using var key = ECDsa.Create();
		key.ImportFromPem(File.ReadAllText(Option("--key")));
		string text = LicenseKeys.Issue(products, DateOnly.FromDateTime(DateTime.UtcNow), key);
		// The new key is read back against the built-in registry, so a private key whose public
		// key is not shipped fails here instead of reaching a customer.
		if (LicenseKeys.Read(text, LicenseKeys.Public, out var reason) is null) {
			throw new InvalidOperationException("The new key does not verify against the app's public keys: " + reason);
		}
		Console.WriteLine(text);
		return 0;
	}
}
