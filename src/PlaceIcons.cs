using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrariVo;

// The small icon that stands beside a navigator row, taken as is from the icons Windows itself ships.
internal static class PlaceIcons
{
	private const int SIID_DRIVEREMOVE = 7, SIID_DRIVEFIXED = 8, SIID_DRIVENET = 9, SIID_DRIVENETDISABLED = 10, SIID_DRIVECD = 11, SIID_DRIVERAM = 12;
	private const int SIID_DRIVEUNKNOWN = 58;
	private const uint SHGSI_ICONLOCATION = 0x000;

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct StockIconInfo
	{
		public uint Size;
		public nint Icon;
		public int SysImageIndex;
		public int Index;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path;
	}

	[DllImport("shell32.dll", EntryPoint = "SHGetStockIconInfo")]
	private static extern int SHGetStockIconInfo(int id, uint flags, ref StockIconInfo info);

	// Extracts one frame out of a file's icon group.
	[DllImport("user32.dll", EntryPoint = "PrivateExtractIconsW", CharSet = CharSet.Unicode)]
	private static extern uint PrivateExtractIconsW(string file, int index, int width, int height, nint[] icons, uint[] ids, uint count, uint flags);

	[DllImport("user32.dll", EntryPoint = "DestroyIcon")]
	private static extern bool DestroyIcon(nint icon);

	/// <summary>Stable per place.  A drive's kind decides which stock icon Windows offers, and
	/// whether its capacity is known picks between the ready and the unavailable variant.</summary>
	public static string IdOf(BrowseEntry entry)
	{
		if (!entry.Drive)
			return entry.Known is { } known ? "known:" + known : "stock:" + 3;
		var sized = entry.Capacity is not null;
		var stock = entry.DriveKind switch
		{
			DriveType.Removable => SIID_DRIVEREMOVE,
			DriveType.Fixed => sized ? SIID_DRIVEFIXED : SIID_DRIVEUNKNOWN,
			DriveType.Network => sized ? SIID_DRIVENET : SIID_DRIVENETDISABLED,
			DriveType.CDRom => SIID_DRIVECD,
			DriveType.Ram => SIID_DRIVERAM,
			_ => SIID_DRIVEUNKNOWN,
		};
		return "stock:" + stock;
	}

	public static VisualPixels? Read(string id, int side)
	{
		(string? File, int Index)? location = null;
		// Ids come from IdOf; an unknown prefix or unparsable suffix yields no icon rather than an
		// error.
		if (id.StartsWith("known:", StringComparison.Ordinal) && Enum.TryParse(id[6..], out KnownPlace place))
			location = KnownLocation(place);
		else if (id.StartsWith("stock:", StringComparison.Ordinal) && int.TryParse(id[6..], out var stock))
			location = StockLocation(stock);
		return location is { File: { } file, Index: var index } ? Extract(file, index, side) : null;
	}

	private static (string? File, int Index) KnownLocation(KnownPlace place)
	{
		// The ordinary folder keeps the well-known Documents icon Windows shows everywhere else.
		if (place == KnownPlace.Documents)
			return (Path.Combine(Environment.SystemDirectory, "imageres.dll"), -123);
		var known = ThisPc.KnownFolderId(place);
		// The folder description key holds the GUID in upper-case braced form; a missing key or
		// value gives no icon.
		var location = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FolderDescriptions\{" + known.ToString("D").ToUpperInvariant() + "}", "Icon", null) as string;
		return location is null ? (null, 0) : Split(location);
	}

	private static (string? File, int Index) StockLocation(int id)
	{
		// SHGetStockIconInfo rejects the call unless Size holds the marshalled struct size, which
		// includes the 260-character path.
		var info = new StockIconInfo { Size = (uint)Marshal.SizeOf<StockIconInfo>() };
		if (SHGetStockIconInfo(id, SHGSI_ICONLOCATION, ref info) != 0 || string.IsNullOrEmpty(info.Path))
			return (null, 0);
		// Only icons that live under the Windows folder are drawn.
		if (!InWindows(info.Path))
			return (null, 0);
		return (info.Path, info.Index);
	}

	/// <summary>Explorer's icon locations are written as <c>file,index</c>; only a file under the
	/// Windows folder is accepted.</summary>
	internal static (string? File, int Index) Split(string location)
	{
		// The last comma splits file from index, so a comma inside the file name stays with the
		// file; a missing or unparsable index becomes 0.
		var comma = location.LastIndexOf(',');
		var file = Environment.ExpandEnvironmentVariables((comma < 0 ? location : location[..comma]).Trim().Trim('"'));
		var index = comma >= 0 && int.TryParse(location[(comma + 1)..].Trim(), out var value) ? value : 0;
		return InWindows(file) ? (file, index) : (null, 0);
	}

	/// <summary>Anything that resolves outside the Windows folder is never drawn, and neither is
	/// a path that cannot be resolved at all.</summary>
	internal static bool InWindows(string file)
	{
		try
		{
			// A relative path would resolve against the current directory, so it is refused before
			// any comparison.
			if (!Path.IsPathFullyQualified(file))
				return false;
			// The trailing separator stops a sibling such as C:\WindowsApps from matching
			// C:\Windows.
			var root = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + '\\';
			// GetFullPath collapses ".." segments before the prefix test, so a path cannot climb
			// out of the Windows folder and still pass.
			return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}
	}

	/// <summary>Picks the nearest frame size of 16, 32, 48 or 256 pixels for the requested side.</summary>
	private static VisualPixels? Extract(string file, int index, int side)
	{
		// Side 20 maps to 16, 21 to 32, 41 to 48, and anything above 64 to 256.
		var size = side <= 20 ? 16 : side <= 40 ? 32 : side <= 64 ? 48 : 256;
		var icons = new nint[1];
		var ids = new uint[1];
		if (PrivateExtractIconsW(file, index, size, size, icons, ids, 1, 0) < 1 || icons[0] == 0)
			return null;
		try
		{
			using var icon = Icon.FromHandle(icons[0]);
			using var bitmap = icon.ToBitmap();
			return FileVisuals.Pixels(bitmap);
		}
		finally
		{
			// The handle came from PrivateExtractIconsW and is not owned by the Icon wrapper, so
			// it is destroyed here even when conversion throws.
			DestroyIcon(icons[0]);
		}
	}
}
