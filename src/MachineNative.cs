/*
 * Reads machine facts from Windows. Memory figures combine GlobalMemoryStatusEx with the
 * performance information call. Memory modules come from walking the raw SMBIOS table, and the
 * processor layout from walking variable-size logical processor records. Graphics adapters come
 * from a DXGI factory called through its COM function table, and each adapter's LUID parts are
 * then handed back to the D3DKMT calls for live readings. Disks answer storage property queries
 * sent with DeviceIoControl, and the Counters class owns one PDH query whose counters are valid
 * only while it is open: Collect must run before Read, and rate counters need two collects before
 * they give a value.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace BrariVo;

/// <summary>
/// What Windows says about the machine itself: memory figures, the processor's identity and
/// topology, the memory modules in the firmware's SMBIOS table, the graphics adapters DXGI
/// lists with the performance data their drivers report, each physical disk's model and
/// temperature, and the performance counters (PDH) the sampler reads every second.
/// </summary>
internal static class MachineNative
{
    /// <summary>An adapter's LUID as the GPU counters write it, high part first.</summary>
    public static string LuidKey(uint low, int high) => $"luid_0x{high:x8}_0x{low:x8}";

    // ========= Memory =========

    public static MemoryNow? Memory()
    {
        // Length must hold the struct's size before the call; a failure here makes the whole
        // reading null.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status)) return null;
        var performance = new PerformanceInformation { Size = (uint)Marshal.SizeOf<PerformanceInformation>() };
        // This call may fail without losing the result; every figure it supplies is then reported
        // as zero.
        bool counted = GetPerformanceInfo(ref performance, performance.Size);
        // Commit, cache and kernel figures come in pages, so each is multiplied by the page size,
        // e.g. 2,000,000 pages × 4096 = 8,192,000,000 bytes. Every product is guarded by counted,
        // so the 4096 fallback never reaches one.
        long page = counted ? (long)performance.PageSize : 4096;
        // The call reports kilobytes; ×1024 gives bytes, and a failed call gives zero.
        long installed = GetPhysicallyInstalledSystemMemory(out ulong kilobytes) ? (long)kilobytes * 1024 : 0;
        return new MemoryNow((long)status.TotalPhys, (long)status.AvailPhys,
            counted ? (long)performance.CommitTotal * page : 0, counted ? (long)performance.CommitLimit * page : 0,
            counted ? (long)performance.SystemCache * page : 0, counted ? (long)performance.KernelPaged * page : 0,
            counted ? (long)performance.KernelNonpaged * page : 0, installed,
            counted ? (int)performance.ProcessCount : 0, counted ? (int)performance.ThreadCount : 0,
            counted ? (int)performance.HandleCount : 0);
    }

    /// <summary>The firmware's memory devices, or null when it lists none.</summary>
    public static MemoryModules? Modules()
    {
        const uint Rsmb = 0x52534D42;
        // The first call, with no buffer, only asks for the size; zero means there is no table to
        // read.
        uint size = GetSystemFirmwareTable(Rsmb, 0, null, 0);
        if (size == 0) return null;
        var table = new byte[size];
        // If the second call fills a different number of bytes than the first one promised,
        // nothing is parsed.
        return GetSystemFirmwareTable(Rsmb, 0, table, size) == size ? ParseModules(table) : null;
    }

    /// <summary>
    /// Reads the SMBIOS Type 17 (memory device) structures from a raw table as
    /// GetSystemFirmwareTable hands it over: four header bytes and the table's length, then the
    /// structures, each a formatted area followed by its string set, up to the end structure.
    /// </summary>
    public static MemoryModules? ParseModules(byte[] raw)
    {
        // Eight bytes are the least that hold the four header bytes and the length after them.
        if (raw.Length < 8) return null;
        int length = BitConverter.ToInt32(raw, 4);
        // The declared length is clamped to the bytes actually present, and a negative length
        // counts as zero: with 100 bytes and a declared length of 500, end is 100.
        int end = Math.Min(raw.Length, 8 + Math.Max(0, length));
        int slots = 0, used = 0, speed = 0;
        string kind = "", form = "";
        // Each pass needs at least the four bytes that start a structure.
        for (int at = 8; at + 4 <= end;)
        {
            byte type = raw[at], formatted = raw[at + 1];
            // A formatted area shorter than four bytes, or one running past end, stops the walk.
            if (formatted < 4 || at + formatted > end) break;
            if (type == 17)
            {
                // Every memory device structure counts as a slot; a size of zero leaves it counted
                // as empty.
                slots++;
                // A field is read only when the formatted area covers both of its bytes: the size
                // at 0x0C needs formatted above 0x0D.
                ushort size = formatted > 0x0D ? BitConverter.ToUInt16(raw, at + 0x0C) : (ushort)0;
                if (size != 0)
                {
                    used++;
                    ushort rated = formatted > 0x16 ? BitConverter.ToUInt16(raw, at + 0x15) : (ushort)0;
                    ushort configured = formatted > 0x21 ? BitConverter.ToUInt16(raw, at + 0x20) : (ushort)0;
                    // The configured speed wins over the rated one, and across modules the highest
                    // speed is kept.
                    speed = Math.Max(speed, configured != 0 ? configured : rated);
                    // Kind and form are taken from the first populated module that maps to a name;
                    // a code with no name leaves "", so a later module may still fill it.
                    if (kind.Length == 0 && formatted > 0x12) kind = MemoryType(raw[at + 0x12]);
                    if (form.Length == 0 && formatted > 0x0E) form = FormFactor(raw[at + 0x0E]);
                }
            }
            // The end structure stops the walk once it has been looked at.
            if (type == 127) break;
            // The string set ends with two zero bytes.
            int next = at + formatted;
            while (next + 1 < end && (raw[next] != 0 || raw[next + 1] != 0)) next++;
            // This steps past the two zero bytes. When no pair is found, next stops at end - 1, so
            // at lands past end and the loop ends.
            at = next + 2;
        }
        // A table without any memory device structure gives null rather than a record of zeros.
        return slots == 0 ? null : new MemoryModules(slots, used, speed, kind, form);
    }

    /// <summary>
    /// Any code not listed gives "", which the caller treats as still unknown.
    /// </summary>
    private static string MemoryType(byte value) => value switch
    {
        0x0F => "SDRAM", 0x12 => "DDR", 0x13 => "DDR2", 0x18 => "DDR3", 0x1A => "DDR4",
        0x1B => "LPDDR", 0x1C => "LPDDR2", 0x1D => "LPDDR3", 0x1E => "LPDDR4", 0x22 => "DDR5", 0x23 => "LPDDR5",
        _ => "",
    };

    /// <summary>
    /// As with MemoryType, an unlisted code gives "" so that another module can supply the form.
    /// </summary>
    private static string FormFactor(byte value) => value switch
    {
        0x08 => "SIMM", 0x09 => "DIMM", 0x0C => "FB-DIMM", 0x0D => "SODIMM", 0x0F => "SO-DIMM", 0x10 => "Row of chips",
        _ => "",
    };

    // ========= Processor =========

    /// <summary>
    /// The processor's name, sockets, cores, caches and hybrid layout from the system's logical
    /// processor relations, and its core map; the topology is null when the map is inconsistent.
    /// </summary>
    public static (CpuFacts Facts, CpuTopology? Topology) Processor()
    {
        const int RelationAll = 0xFFFF, RelationProcessorCore = 0, RelationCache = 2, RelationProcessorPackage = 3;
        uint length = 0;
        // With no buffer this call only writes the needed size into length; the call that follows
        // does the real read.
        GetLogicalProcessorInformationEx(RelationAll, IntPtr.Zero, ref length);
        var buffer = Marshal.AllocHGlobal((int)length);
        var cores = new List<CpuCoreMask>();
        var efficiency = new List<byte>();
        long[] caches = new long[4];
        int sockets = 0;
        try
        {
            // A failed read throws, and the finally block still frees the buffer.
            if (!GetLogicalProcessorInformationEx(RelationAll, buffer, ref length)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Records differ in size: each starts with its relation and, at offset 4, its own
            // size, which moves the walk on. A size of zero or less stops it, since the walk would
            // otherwise never advance.
            for (int at = 0; at + 8 <= length;)
            {
                int relation = Marshal.ReadInt32(buffer, at), size = Marshal.ReadInt32(buffer, at + 4);
                if (size <= 0) break;
                switch (relation)
                {
                    case RelationProcessorCore:
                    {
                        byte flags = Marshal.ReadByte(buffer, at + 8);
                        // One efficiency byte is kept for each core record and is used below to
                        // count efficient cores.
                        efficiency.Add(Marshal.ReadByte(buffer, at + 9));
                        // The group count sits at offset 30 and the masks start at offset 32, one
                        // per group, so cores gains one entry per group mask.
                        int groups = Marshal.ReadInt16(buffer, at + 30);
                        int affinity = Marshal.SizeOf<GroupAffinity>();
                        for (int g = 0; g < groups; g++)
                        {
                            var mask = Marshal.PtrToStructure<GroupAffinity>(IntPtr.Add(buffer, at + 32 + g * affinity));
                            // Bit 0 of the core's flags becomes the third value of its mask.
                            cores.Add(new CpuCoreMask(mask.Group, (ulong)mask.Mask, (flags & 1) != 0));
                        }
                        break;
                    }
                    case RelationProcessorPackage:
                        // Each package record adds one socket.
                        sockets++;
                        break;
                    case RelationCache:
                    {
                        int level = Marshal.ReadByte(buffer, at + 8);
                        // Cache sizes are summed per level across all cache records, and levels
                        // outside 1 to 3 are ignored. Index 0 stays unused, and the cast reads
                        // each size as unsigned.
                        if (level is >= 1 and <= 3) caches[level] += (uint)Marshal.ReadInt32(buffer, at + 12);
                        break;
                    }
                }
                at += size;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        // 0xFFFF asks for the count across all processor groups.
        int logical = (int)GetActiveProcessorCount(0xFFFF);
        // The name and clock come from the first processor's registry key; a missing key gives ""
        // and 0.
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        string name = (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
        double mhz = key?.GetValue("~MHz") is int value ? value : 0;
        // A hybrid processor's efficient cores are those below its highest efficiency class.
        byte top = efficiency.Count == 0 ? (byte)0 : efficiency.Max();
        // With classes [1,1,0,0,0,0], top is 1 and efficient is 4. When every core has the same
        // class, efficient is 0.
        int efficient = top == 0 ? 0 : efficiency.Count(e => e < top);
        const int VirtualizationFirmwareEnabled = 21;
        var facts = new CpuFacts(name, sockets, cores.Count, logical, efficient, caches[1], caches[2], caches[3], mhz,
            IsProcessorFeaturePresent(VirtualizationFirmwareEnabled));
        // The topology is built from the group masks and the logical count, and it may be null.
        return (facts, CpuTopology.FromCores(cores, logical));
    }

    // ========= Graphics adapters =========

    /// <summary>The hardware adapters DXGI lists, keyed by their LUID; software renderers are left out.</summary>
    public static GpuAdapterInfo[] Adapters()
    {
        var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        // A failing HRESULT becomes a thrown exception.
        int hr = CreateDXGIFactory1(ref iid, out nint factory);
        if (hr < 0) throw Marshal.GetExceptionForHR(hr)!;
        var result = new List<GpuAdapterInfo>();
        try
        {
            // The loop ends at the first index the enumeration call rejects.
            var enumAdapters = Method<EnumAdapters1Call>(factory, 12);
            for (uint index = 0; enumAdapters(factory, index, out nint adapter) >= 0; index++)
            {
                try
                {
                    // The finally block releases the adapter even when continue skips it.
                    if (Method<GetDesc1Call>(adapter, 10)(adapter, out AdapterDesc1 desc) < 0) continue;
                    const uint Software = 2;
                    if ((desc.Flags & Software) != 0) continue;
                    // The description's fixed buffer is padded with NULs, so these are trimmed.
                    // The LUID parts are kept as well, because Perf needs them to open the
                    // adapter.
                    result.Add(new GpuAdapterInfo(LuidKey(desc.LuidLow, desc.LuidHigh), desc.Description.TrimEnd('\0').Trim(),
                        (long)desc.DedicatedVideoMemory, (long)desc.SharedSystemMemory, desc.LuidLow, desc.LuidHigh));
                }
                finally { Marshal.Release(adapter); }
            }
        }
        finally { Marshal.Release(factory); }
        return result.ToArray();
    }

    /// <summary>What the adapter's driver reports now: temperature, fan, power and its warning temperature.</summary>
    public static GpuPerf Perf(GpuAdapterInfo adapter)
    {
        var open = new OpenAdapterFromLuid { LuidLow = adapter.Low, LuidHigh = adapter.High };
        // When the open fails there is no handle to close, so the default reading is returned at
        // once.
        if (D3DKMTOpenAdapterFromLuid(ref open) != 0) return default;
        try
        {
            var data = new AdapterPerfData();
            var caps = new AdapterPerfDataCaps();
            // Both queries run even when the first fails, and each value is gated only by its own
            // query's flag. Temperatures and power are divided by 10, e.g. 653 becomes 65.3.
            bool read = Query(open.Adapter, 62, ref data), capable = Query(open.Adapter, 63, ref caps);
            // The driver writes zero for what it does not report.
            return new GpuPerf(read && data.Temperature > 0 ? data.Temperature / 10.0 : null,
                read && data.FanRpm > 0 ? data.FanRpm : null,
                read && data.Power > 0 ? data.Power / 10.0 : null,
                capable && caps.TemperatureWarning > 0 ? caps.TemperatureWarning / 10.0 : null);
        }
        finally
        {
            // The handle is closed whether the queries succeeded or not.
            var close = new CloseAdapter { Adapter = open.Adapter };
            D3DKMTCloseAdapter(ref close);
        }
    }

    /// <summary>
    /// The struct is copied out first so that fields set before the call reach the driver. It is
    /// copied back only on success, so a failure leaves value unchanged.
    /// </summary>
    private static bool Query<T>(uint adapter, int type, ref T value) where T : struct
    {
        int size = Marshal.SizeOf<T>();
        var data = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(value, data, false);
            var query = new QueryAdapterInfo { Adapter = adapter, Type = type, Data = data, Size = (uint)size };
            if (D3DKMTQueryAdapterInfo(ref query) != 0) return false;
            value = Marshal.PtrToStructure<T>(data);
            return true;
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// Reads the object's function table pointer, then the function pointer at the given slot, and
    /// wraps it as a delegate.
    /// </summary>
    private static T Method<T>(nint instance, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size));

    // ========= Disks =========

    /// <summary>
    /// A physical disk's product name, whether it spins, and - when asked - the temperature and
    /// warning temperature it reports. Opening the disk for its properties needs no access right.
    /// </summary>
    public static (string Model, bool Spinning, double? Celsius, double? Warning) Disk(int number, bool temperature)
    {
        // An invalid handle, such as a disk number that does not exist, yields an empty model, not
        // spinning and no temperatures.
        using var disk = CreateFileW(@"\\.\PhysicalDrive" + number, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (disk.IsInvalid) return ("", false, null, null);
        string model = "";
        // Twenty bytes cover the two offsets read at 12 and 16, each pointing to a string inside
        // the same buffer.
        if (Property(disk, 0, 1024) is { } device && device.Length >= 20)
        {
            int vendor = BitConverter.ToInt32(device, 12), product = BitConverter.ToInt32(device, 16);
            // Joining then trimming means a missing vendor or product leaves no stray space.
            model = (Text(device, vendor) + " " + Text(device, product)).Trim();
        }
        // Spinning is true only when the reply has at least 9 bytes and byte 8 is nonzero.
        bool spinning = Property(disk, 7, 12) is { Length: >= 9 } seek && seek[8] != 0;
        double? celsius = null, warning = null;
        // The temperature property is queried only when asked, and only a reply of at least 28
        // bytes with a nonzero value at offset 12 is read.
        if (temperature && Property(disk, 59, 256) is { Length: >= 28 } heat && BitConverter.ToUInt16(heat, 12) > 0)
        {
            // Zero or negative readings become null rather than a temperature.
            short now = BitConverter.ToInt16(heat, 26), warn = BitConverter.ToInt16(heat, 10);
            celsius = now > 0 ? now : null;
            warning = warn > 0 ? warn : null;
        }
        return (model, spinning, celsius, warning);
    }

    /// <summary>
    /// An offset of zero or one outside the buffer means no string. Otherwise the text runs to the
    /// first NUL or to the end of the buffer.
    /// </summary>
    private static string Text(byte[] data, int offset)
    {
        if (offset <= 0 || offset >= data.Length) return "";
        int end = Array.IndexOf(data, (byte)0, offset);
        return System.Text.Encoding.ASCII.GetString(data, offset, (end < 0 ? data.Length : end) - offset).Trim();
    }

    /// <summary>
    /// The 12-byte query carries the property id in its first four bytes, with the rest zero. On
    /// success the whole buffer of the requested size is returned, not cut to the bytes written.
    /// </summary>
    private static byte[]? Property(SafeFileHandle disk, int property, int size)
    {
        const uint QueryProperty = 0x002D1400;
        var query = new byte[12];
        BitConverter.GetBytes(property).CopyTo(query, 0);
        var output = new byte[size];
        return DeviceIoControl(disk, QueryProperty, query, query.Length, output, output.Length, out int returned, IntPtr.Zero) && returned > 0
            ? output : null;
    }

    // ========= Performance counters =========

    /// <summary>
    /// One wildcard PDH counter: every instance's value after each collect. Rate counters have
    /// no value until the second collect.
    /// </summary>
    internal sealed class Counter(nint handle)
    {
        private const uint MoreData = 0x800007d2;
        private const uint FormatDouble = 0x200;

        public (string Instance, double Value)[] Read()
        {
            // The instance list can grow between the sizing call and the filling call. A second
            // "more data" answer retries with the new size, up to four attempts, after which the
            // result is empty.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                uint bytes = 0;
                uint status = PdhGetFormattedCounterArrayW(handle, FormatDouble, ref bytes, out uint count, IntPtr.Zero);
                // The sizing call must answer "more data" with a nonzero size; no instances or any
                // error gives an empty result.
                if (status != MoreData || bytes == 0) return [];
                var buffer = Marshal.AllocHGlobal((int)bytes);
                try
                {
                    status = PdhGetFormattedCounterArrayW(handle, FormatDouble, ref bytes, out count, buffer);
                    if (status == MoreData) continue;
                    if (status != 0) return [];
                    int itemSize = Marshal.SizeOf<GpuSampler.FormattedItem>();
                    var values = new List<(string, double)>((int)count);
                    // Items are read only while they fit inside the bytes that were filled.
                    for (int i = 0; i < count && (i + 1) * itemSize <= bytes; i++)
                    {
                        var item = Marshal.PtrToStructure<GpuSampler.FormattedItem>(IntPtr.Add(buffer, i * itemSize));
                        // A status above 1 (PDH_CSTATUS_NEW_DATA) is no valid reading.
                        if (item.Value.Status <= 1 && double.IsFinite(item.Value.Value))
                            values.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value.Value));
                    }
                    return values.ToArray();
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            return [];
        }
    }

    /// <summary>A PDH query with its wildcard counters; a counter the machine lacks is left out.</summary>
    internal sealed class Counters : IDisposable
    {
        private nint query;
        private readonly Dictionary<string, Counter> counters = new(StringComparer.Ordinal);

        public Counters(IEnumerable<string> paths)
        {
            // A query that cannot be opened throws with the PDH status. A path that cannot be
            // added is skipped, and a repeated path keeps its last counter.
            uint status = PdhOpenQueryW(null, UIntPtr.Zero, out query);
            if (status != 0) throw new Win32Exception(unchecked((int)status), $"Opening performance counters (PDH 0x{status:X8}).");
            foreach (string path in paths)
                if (PdhAddEnglishCounterW(query, path, UIntPtr.Zero, out nint counter) == 0) counters[path] = new Counter(counter);
        }

        /// <summary>Takes one sample of every counter; false when the collect failed.</summary>
        public bool Collect() => query != IntPtr.Zero && PdhCollectQueryData(query) == 0;

        /// <summary>
        /// A path that was never added reads as empty.
        /// </summary>
        public (string Instance, double Value)[] Read(string path) => counters.TryGetValue(path, out Counter? counter) ? counter.Read() : [];

        /// <summary>
        /// Calling this twice is harmless, and Collect returns false afterwards. Closing the query
        /// also ends its counters, so their entries are cleared.
        /// </summary>
        public void Dispose()
        {
            if (query != IntPtr.Zero) PdhCloseQuery(query);
            query = IntPtr.Zero;
            counters.Clear();
        }
    }


    /// <summary>
    /// Field order and widths follow the native structure, and Memory sets Length from this
    /// struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInformation
    {
        /// <summary>
        /// Size must hold the struct's size, and the same value is passed to the call.
        /// </summary>
        public uint Size;
        public nuint CommitTotal;
        public nuint CommitLimit;
        public nuint CommitPeak;
        public nuint PhysicalTotal;
        public nuint PhysicalAvailable;
        public nuint SystemCache;
        public nuint KernelTotal;
        public nuint KernelPaged;
        public nuint KernelNonpaged;
        public nuint PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }

    /// <summary>
    /// This is read once per group at offset 32 plus its index times this struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GroupAffinity
    {
        public nuint Mask;
        public ushort Group;
        public ushort Reserved0, Reserved1, Reserved2;
    }

    /// <summary>
    /// The description has a fixed width of 128 characters; LuidLow and LuidHigh feed LuidKey and
    /// Perf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct OpenAdapterFromLuid
    {
        public uint LuidLow;
        public int LuidHigh;
        /// <summary>
        /// The open call fills in the handle that the query and close calls then use.
        /// </summary>
        public uint Adapter;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryAdapterInfo
    {
        public uint Adapter;
        public int Type;
        public nint Data;
        public uint Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CloseAdapter
    {
        public uint Adapter;
    }

    /// <summary>
    /// Only FanRpm, Power and Temperature are read from this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterPerfData
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOC, MemoryBandwidth, PcieBandwidth;
        public uint FanRpm;
        public uint Power;
        public uint Temperature;
        public byte PowerStateOverride;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterPerfDataCaps
    {
        public uint PhysicalAdapterIndex;
        public ulong MaxMemoryBandwidth, MaxPcieBandwidth;
        public uint MaxFanRpm;
        public uint TemperatureMax;
        public uint TemperatureWarning;
    }

    /// <summary>
    /// These signatures match the slots that Method looks up on the factory and the adapter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Call(nint factory, uint index, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Call(nint adapter, out AdapterDesc1 desc);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "K32GetPerformanceInfo")]
    private static extern bool GetPerformanceInfo(ref PerformanceInformation information, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong kilobytes);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[]? buffer, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relation, nint buffer, ref uint length);
    [DllImport("kernel32.dll")]
    private static extern uint GetActiveProcessorCount(ushort group);
    [DllImport("kernel32.dll")]
    private static extern bool IsProcessorFeaturePresent(int feature);
    /// <summary>
    /// The returned handle is disposed by the using in Disk.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize,
        out int returned, nint overlapped);
    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTOpenAdapterFromLuid(ref OpenAdapterFromLuid open);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo query);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTCloseAdapter(ref CloseAdapter close);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? dataSource, nuint data, out nint query);
    /// <summary>
    /// English counter paths are added whatever the display language of the system.
    /// </summary>
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(nint query, string path, nuint data, out nint counter);
    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint bytes, out uint count, nint items);
    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);
}
