namespace BrariVo;

/// <summary>
/// One release as a channel publishes it: which build it is, and the archive it is pinned to by
/// name, size and lowercase hex SHA-256.
/// </summary>
public sealed record ReleaseManifest(
    int Schema,
    string Product,
    string Channel,
    string Version,
    string Commit,
    DateTime PublishedUtc,
    string Notes,
    string File,
    long Size,
    string Sha256);

/// <summary>
/// What a channel's latest.json holds: the manifest's JSON as base64, and the base64 ECDSA P-256
/// signature over those bytes by the release key named <see cref="Key"/>.
/// </summary>
public sealed record SignedManifest(string Key, string Payload, string Signature);
