/*
 * Keeps indexed modified times current: a USN entry's reason bits decide whether repair is needed,
 * and Repair stores the file's modified time, or 0 when the path or the read fails.
 */
namespace BrariVo;

public static class SearchDateMetadata {
	public static bool NeedsRepair ( UsnEntry entry ) => (entry.Reason & 0x200) == 0 && (entry.Reason & 0x8000A107) != 0;

	public static long? Read ( string path ) {
		try { return SearchItemAccess.Modified(path); }
		catch ( Exception x ) when ( x is IOException or UnauthorizedAccessException or ArgumentException ) { return null; }
	}

	public static void Repair ( VolumeIndex index, ulong file, Func<string, long?> read ) {
		var path = index.PathOfFile(file);
		index.RepairModified(file, path == null ? 0 : read(path) ?? 0);
	}

	/// <summary>
	/// Non-positive or out-of-range FILETIME values become 0.
	/// </summary>
	public static long FileTimeTicks ( long value ) { try { return value <= 0 ? 0 : DateTime.FromFileTimeUtc( value).Ticks;} catch (ArgumentOutOfRangeException) { return 0; } }
}
