using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// The public keys that verify release signatures. They are not secrets.
/// </summary>
public static class ReleaseKeys
{
    /// <summary>
    /// The keys this build hard-codes, by the name its releases sign under.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Public =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["primary-2026"] =
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKWu4FyxD1URIiqwc089DdK6mU+S74J+R5bNS8dSW55RHZ4X1qsoYi7B5ge8XITaJ6PhzYTjKrZt3b6luwbMtNw==",
            ["backup-2026"] =
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8y788ZVWYjNteLv878feuvjMfqxBpFpx1aTeDgIDPqX4Tzj21i5kvGEop3uqOgGgzfV2RB3zFtsX8kOEmS/cdA==",
        };
}
