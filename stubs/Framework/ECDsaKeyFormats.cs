// Stand-in for ECDsa's key-file members (.NET Core 3.0+ and .NET 5+) that net48 lacks:
// ImportSubjectPublicKeyInfo, ExportSubjectPublicKeyInfo, ExportPkcs8PrivateKeyPem and ImportFromPem.
// They write and read the same DER as their .NET namesakes (an X.509 SubjectPublicKeyInfo, and PKCS#8
// around an RFC 5915 ECPrivateKey, as PEM text) through ExportParameters and ImportParameters, for the
// one curve the code uses: NIST P-256. Other input throws CryptographicException, as .NET does.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

static class ECDsaKeyFormatShims
{
    // The contents of the two object identifiers: id-ecPublicKey and prime256v1 (secp256r1).
    static readonly byte[] EcPublicKey = [0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01];
    static readonly byte[] P256 = [0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07];
    const int Size = 32;

    public static void ImportSubjectPublicKeyInfo(this ECDsa key, ReadOnlySpan<byte> source, out int bytesRead)
    {
        int read = 0, at = 0;
        var info = Next(source, ref read, 0x30);
        ReadAlgorithm(Next(info, ref at, 0x30));
        var point = Point(Next(info, ref at, 0x03));
        End(info, at);
        key.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = point });
        bytesRead = read;
    }

    public static byte[] ExportSubjectPublicKeyInfo(this ECDsa key) =>
        Element(0x30, Algorithm(), PublicKey(Checked(key.ExportParameters(false))));

    public static string ExportPkcs8PrivateKeyPem(this ECDsa key)
    {
        var parameters = Checked(key.ExportParameters(true));
        var ecPrivateKey = Element(0x30, [0x02, 0x01, 0x01], Element(0x04, parameters.D!), Element(0xA1, PublicKey(parameters)));
        var der = Element(0x30, [0x02, 0x01, 0x00], Algorithm(), Element(0x04, ecPrivateKey));
        // PEM as .NET writes it: 64 base64 characters a line, '\n' between lines, none after the end.
        var base64 = Convert.ToBase64String(der);
        var text = new StringBuilder("-----BEGIN PRIVATE KEY-----\n");
        for (int i = 0; i < base64.Length; i += 64) text.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
        return text.Append("-----END PRIVATE KEY-----").ToString();
    }

    // The first key in the text that an ECDsa reads: PKCS#8, an RFC 5915 EC private key, or a public key.
    public static void ImportFromPem(this ECDsa key, string input)
    {
        var pem = Regex.Match(input, @"-----BEGIN (PRIVATE KEY|EC PRIVATE KEY|PUBLIC KEY)-----([A-Za-z0-9+/=\s]*)-----END \1-----");
        if (!pem.Success)
            throw new ArgumentException("No supported key formats were found. Check that the input represents the contents of a PEM-encoded key file, not the path to such a file.", nameof(input));
        byte[] der = Convert.FromBase64String(Regex.Replace(pem.Groups[2].Value, @"\s", ""));
        int at = 0;
        switch (pem.Groups[1].Value)
        {
            case "PUBLIC KEY":
                key.ImportSubjectPublicKeyInfo(der, out _);
                return;
            case "EC PRIVATE KEY":
                ImportEcPrivateKey(key, Next(der, ref at, 0x30));
                return;
        }
        var info = Next(der, ref at, 0x30);
        at = 0;
        if (!Next(info, ref at, 0x02).SequenceEqual(new byte[] { 0 })) throw Malformed();
        ReadAlgorithm(Next(info, ref at, 0x30));
        var inner = Next(info, ref at, 0x04);
        int innerAt = 0;
        var ecPrivateKey = Next(inner, ref innerAt, 0x30);
        End(inner, innerAt);
        // PKCS#8 attributes, [0], may follow; they say nothing about the key.
        ImportEcPrivateKey(key, ecPrivateKey);
    }

    // ECPrivateKey: version 1, the private value, then the curve [0] and the public point [1], each optional.
    static void ImportEcPrivateKey(ECDsa key, ReadOnlySpan<byte> ecPrivateKey)
    {
        int at = 0;
        if (!Next(ecPrivateKey, ref at, 0x02).SequenceEqual(new byte[] { 1 })) throw Malformed();
        var d = Next(ecPrivateKey, ref at, 0x04);
        if (d.Length != Size) throw Malformed();
        if (at < ecPrivateKey.Length && ecPrivateKey[at] == 0xA0)
        {
            int curveAt = 0;
            var curve = Next(ecPrivateKey, ref at, 0xA0);
            if (!Next(curve, ref curveAt, 0x06).SequenceEqual(P256)) throw Unsupported();
        }
        // .NET Framework imports a private key only together with its public point.
        if (at >= ecPrivateKey.Length || ecPrivateKey[at] != 0xA1) throw Malformed();
        var publicKey = Next(ecPrivateKey, ref at, 0xA1);
        int pointAt = 0;
        var point = Point(Next(publicKey, ref pointAt, 0x03));
        End(publicKey, pointAt);
        End(ecPrivateKey, at);
        key.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = d.ToArray(), Q = point });
    }

    static void ReadAlgorithm(ReadOnlySpan<byte> algorithm)
    {
        int at = 0;
        if (!Next(algorithm, ref at, 0x06).SequenceEqual(EcPublicKey)) throw Malformed();
        if (!Next(algorithm, ref at, 0x06).SequenceEqual(P256)) throw Unsupported();
        End(algorithm, at);
    }

    // A BIT STRING holding an uncompressed point: no unused bits, 0x04, then X and Y.
    static ECPoint Point(ReadOnlySpan<byte> bits)
    {
        if (bits.Length != 2 + 2 * Size || bits[0] != 0 || bits[1] != 0x04) throw Malformed();
        return new ECPoint { X = bits.Slice(2, Size).ToArray(), Y = bits.Slice(2 + Size, Size).ToArray() };
    }

    static ECParameters Checked(ECParameters parameters)
    {
        var oid = parameters.Curve.Oid;
        if (!parameters.Curve.IsNamed || !(oid?.Value == "1.2.840.10045.3.1.7"
            || oid?.FriendlyName is "nistP256" or "ECDSA_P256" or "secp256r1" or "prime256v1"))
            throw Unsupported();
        return parameters;
    }

    static byte[] Algorithm() => Element(0x30, Element(0x06, EcPublicKey), Element(0x06, P256));

    static byte[] PublicKey(ECParameters parameters) => Element(0x03, [0x00, 0x04, .. parameters.Q.X!, .. parameters.Q.Y!]);

    // One DER element: the tag, the length (short form, or long form in one or two bytes), the contents.
    static byte[] Element(byte tag, params byte[][] contents)
    {
        int length = contents.Sum(c => c.Length);
        byte[] head = length < 0x80 ? [tag, (byte)length]
            : length < 0x100 ? [tag, 0x81, (byte)length]
            : [tag, 0x82, (byte)(length >> 8), (byte)length];
        return [.. head, .. contents.SelectMany(c => c)];
    }

    // The contents of the element at `at`, which must carry the tag; `at` moves past the element.
    static ReadOnlySpan<byte> Next(ReadOnlySpan<byte> data, ref int at, byte tag)
    {
        if (at + 2 > data.Length || data[at] != tag) throw Malformed();
        int length = data[at + 1], start = at + 2;
        if (length >= 0x80)
        {
            int count = length - 0x80;
            if (count is < 1 or > 3 || start + count > data.Length) throw Malformed();
            length = 0;
            for (int i = 0; i < count; i++) length = length << 8 | data[start + i];
            start += count;
        }
        if (length > data.Length - start) throw Malformed();
        at = start + length;
        return data.Slice(start, length);
    }

    static void End(ReadOnlySpan<byte> data, int at)
    {
        if (at != data.Length) throw Malformed();
    }

    static CryptographicException Malformed() => new("ASN1 corrupted data.");

    static CryptographicException Unsupported() => new("The specified curve is not supported; only NIST P-256 keys are read and written here.");
}
