namespace BrariVo;

/// <summary>
/// Where a connection's peer is, as the IP places table says: its country (ISO 3166-1 code) and
/// the network that owns it (name and AS number). Empty strings and ASN 0 are unknown; IsLocal
/// marks an address on this PC or the local network, which has no place on the map.
/// </summary>
public sealed record PeerPlace(string Country, string Owner, int Asn, bool IsLocal)
{
    /// <summary>An address on this PC or the local network.</summary>
    public static PeerPlace Local { get; } = new("", "", 0, true);

    /// <summary>Whether the table placed the address at all.</summary>
    public bool Known => Country.Length > 0 || Owner.Length > 0;
}
