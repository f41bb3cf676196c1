namespace BrariVo;

/// <summary>Where an update check or install stands.</summary>
public sealed record UpdateStatus(
    UpdatePhase Phase, string Detail, ReleaseManifest? Release, double Progress = 0, DateTime? CheckedUtc = null, bool CanInstall = false);
