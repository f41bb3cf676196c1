namespace BrariVo;

using System;

/// <summary>
/// One folder's usage record: its score, open count and last use.
/// </summary>
public sealed class FolderUseEntry
{
  public double Score { get; set; }
  public int Opens { get; set; }
  public DateTime LastUtc { get; set; }

  /// <summary>
  /// A shallow copy is enough since every field is a value type or an immutable string.
  /// </summary>
  public FolderUseEntry Copy() => (FolderUseEntry)MemberwiseClone();

  public string Folder { get; set; } = "";
}
