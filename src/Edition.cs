namespace BrariVo;

/// <summary>
/// Whether this build holds the Pro features back for a key, and what each of them is called.
/// During the open beta (versions before 1.0) every feature is unlocked for everyone; a Pro key
/// covers BrariVo Pro from 1.0 on.
/// </summary>
public static class Edition
{
    /// <summary>Set by the checks to try either edition; null follows the build.</summary>
    public static bool? EnforcedOverride { get; set; }

    /// <summary>
    /// True when the Pro features need a key: from version 1.0 on, and for a build whose version
    /// cannot be read.
    /// </summary>
    public static bool Enforced => EnforcedOverride
        ?? !(ReleaseSigning.TryParseVersion(AppVersion.Number, out var version) && version.Major < 1);

    /// <summary>The feature in words, to go before "is part of BrariVo Pro."</summary>
    public static string Describe(ProFeature feature) => feature switch
    {
        ProFeature.Tabs => "More than one workspace",
        ProFeature.FileIo => "File activity tracing",
        ProFeature.Network => "Network monitoring",
        ProFeature.World => "The World panel",
        _ => feature.ToString(),
    };
}
