using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace BrariVo;


#pragma warning disable IDE1006 // Naming Styles


/// <summary>
/// An open NTFS volume used to read its USN change journal.
/// </summary>
public sealed class NtfsVolume : IDisposable
{
    public const uint
     ReasonCreate = 0x0100, ReasonDelete = 0x0200,
     ReasonRenameOld = 0x1000, ReasonRenameNew = 0x2000,
     ReasonClose = 0x8000_0000;

    const uint EnumUsnData = 0x000900B3, ReadUsnJournal = 0x000900BB,
     QueryUsnJournal = 0x000900F4, CreateUsnJournal = 0x000900E7;

    const uint QueryFileLayout = 0x0009009B;
    const uint LayoutRestart = 0x0001, LayoutNames = 0x0002,
     LayoutStreams = 0x0004, LayoutExtraInfo = 0x0010,
     LayoutEmptyStreams = 0x0020;

    const int HandleEof = 38;
    const int JournalNotActive = 1179;
    const int JournalDeleteInProgress = 1178;


    readonly SafeFileHandle handle;


    /// <summary>The drive this volume was opened with, such as "C:\".</summary>
    public string Root { get; }

    /// <summary>The file number of the volume root directory.</summary>
    public ulong RootFile { get; }

    /// <summary>Identifies the current journal; changes if it was recreated.</summary>
    public ulong JournalId { get; private set; }

    /// <summary>The usn the journal will write next.</summary>
    public long NextUsn { get; private set; }


    NtfsVolume(string root, SafeFileHandle handle, ulong rootFile)
    {
        Root = root;
        this.handle = handle;
        RootFile = rootFile;
    }


    /// <summary>Opens the given drive such as "C:\".</summary>
    /// <remarks>
    /// Needs administrator rights, and the drive must be NTFS with its change
    /// journal enabled. A usable journal is created if none exists.
    /// </remarks>
    public static NtfsVolume Open(string root)
    {
        // Only the first two characters, a letter and colon, are used from root.
        if (root.Length < 2 || root[1] != ':') {
            throw new ArgumentException("A drive root such as C:\\ is needed.");
        }

        // The "\\.\C:" form opens the volume device itself. The access value ReasonClose has the
        // same bit as generic read access.
        SafeFileHandle volume = CreateFile(@"\\.\" + root[..2], ReasonClose,
         3 /* read, write */, IntPtr.Zero, 3 /* open existing */,
         0, IntPtr.Zero);

        if (volume.IsInvalid) {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
             "Opening the volume needs administrator rights.");
        }

        ulong rootFile;
        try {
            rootFile = RootFileOf(root);
        } catch {
            // The handle is not yet owned by an instance, so it must be closed here when finding
            // the root fails.
            volume.Dispose();

            throw;
        }

        // Root is normalized to the drive letter, colon and backslash, whatever followed in the
        // input.
        NtfsVolume instance = new(root[..2] + "\\", volume, rootFile);

        // Reading the journal needs it active. This also remembers where it
        // currently ends, so the first read only returns new changes.
        instance.QueryJournal(create: true);

        return instance;
    }


    /// <summary>
    /// Gets the file number of the root folder of the given drive.
    /// </summary>
    public static ulong RootFileOf(string root)
    {
        using SafeFileHandle folder = CreateFile(root[..2] + "\\",
         0x80 /* read attributes */,
         7 /* read, write, delete */,
         IntPtr.Zero,
         3 /* open existing */,
         0x0200_0000 /* backup semantics */, IntPtr.Zero);

        if (folder.IsInvalid || !GetFileInformationByHandle(folder, out var information)) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The file number is the two 32-bit halves joined. High 1 and low 5 give 0x1_0000_0005.
        return ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow;
    }


    unsafe void QueryJournal(bool create)
    {
        JournalData data;
        if (!DeviceIoControl(handle, QueryUsnJournal, null, 0,
         &data, (uint)sizeof(JournalData), out _, IntPtr.Zero)) {
            int error = Marshal.GetLastWin32Error();
            // A journal is created only when the query says it is inactive or being deleted. Any
            // other failure, or any failure when create is false, is thrown.
            if (!create || (error != JournalNotActive
             && error != JournalDeleteInProgress)) {
                throw new Win32Exception(error);
            }

            // The journal is created with a 32 MiB maximum size (32 << 20 bytes) and grows in 8
            // MiB steps.
            CreateJournalData options = new() {
                MaximumSize = 32 << 20,
                AllocationDelta = 8 << 20
            };

            if (!DeviceIoControl(handle, CreateUsnJournal, &options, (uint)sizeof(CreateJournalData),
             null, 0, out _, IntPtr.Zero)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (!DeviceIoControl(handle, QueryUsnJournal, null, 0,
             &data, (uint)sizeof(JournalData), out _, IntPtr.Zero)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        JournalId = data.UsnJournalId;
        NextUsn = data.NextUsn;
    }


    /// <summary>Moves to the end of the journal without returning any changes.</summary>
    public void ResetJournalPosition() => QueryJournal(create: false);


    /// <summary>
    /// Returns the changes recorded since the given usn, oldest first.
    /// The result is null when the journal was deleted or recreated.
    /// </summary>
    public (long Next, bool More)? ReadFrom(ulong journalId, long startUsn,
     int maxRecords, Action<UsnEntry> each)
    {
        // Every reason bit is requested, and a zero timeout and byte count make the read return at
        // once instead of waiting for new changes.
        ReadJournalData read = new() {
            StartUsn = startUsn,
            ReasonMask = 0xFFFF_FFFF,
            ReturnOnlyOnClose = 0,
            Timeout = 0,
            BytesToWaitFor = 0,
            UsnJournalId = journalId
        };

        // A 64 KiB buffer is used for each read.
        byte[] buffer = new byte[1 << 16];

        int read_ = 0;
        unsafe {
            while (true) {
                fixed (byte* pointer = buffer) {
                    if (!DeviceIoControl(handle, ReadUsnJournal,
                     &read, (uint)sizeof(ReadJournalData),
                     pointer, (uint)buffer.Length, out var returned, IntPtr.Zero)) {
                        int error = Marshal.GetLastWin32Error();
                        // These errors mean the journal was deleted or replaced, or that startUsn
                        // is no longer in it. Null tells the caller its position is unusable and
                        // it should read from the current end again.
                        if (error == 87 /* invalid parameter */
                         || error == JournalDeleteInProgress
                         || error == JournalNotActive
                         || error == 1181 /* journal entry deleted */) {
                            return null;
                        }

                        throw new Win32Exception(error);
                    }

                    // The output buffer begins with the usn to continue from, and the change
                    // records follow it.
                    long next = *(long*)pointer;
                    if (returned > sizeof(long)) {
                        Parse(buffer.AsSpan(sizeof(long), (int)returned - sizeof(long)), (UsnEntry e) => {
                            read_++;
                            each(e);
                        });
                    }

                    // Nothing else was written, so the journal has been caught up with.
                    if (next == read.StartUsn || returned <= sizeof(long)) {
                        // The returned usn is where the next call should start.
                        return (next, false);
                    }

                    // This continues from where the journal said this batch ended.
                    read.StartUsn = next;
                }

                // This is checked only after a whole buffer has been parsed, so one call can
                // return up to one buffer's worth of records beyond maxRecords.
                if (read_ >= maxRecords) {
                    return (read.StartUsn, true);
                }
            }
        }
    }


    /// <summary>
    /// Reads the changes since the last read, or since the volume was opened or its position reset, and
    /// moves the position past them. False when the journal was deleted or recreated, or could not be read.
    /// </summary>
    public bool ReadChanges(Action<UsnEntry> each)
    {
        try {
            while (true) {
                var page = ReadFrom(JournalId, NextUsn, 1 << 16, each);
                if (page is not { } read) {
                    return false;
                }

                NextUsn = read.Next;
                if (!read.More) {
                    return true;
                }
            }
        } catch (Win32Exception) {
            return false;
        }
    }


    /// <summary>
    /// Lists every entry of the file table, each as a record of its file, folder and name, in file
    /// number order.
    /// </summary>
    public void Enumerate(Action<UsnEntry> each, CancellationToken cancellation)
    {
        // The whole usn range is asked for, so every entry comes back whatever its last change.
        EnumData enumeration = new() {
            StartFileReferenceNumber = 0,
            LowUsn = 0,
            HighUsn = long.MaxValue
        };

        // A 1 MiB buffer holds a few thousand records per call.
        byte[] buffer = new byte[1 << 20];
        unsafe {
            while (true) {
                cancellation.ThrowIfCancellationRequested();
                fixed (byte* pointer = buffer) {
                    if (!DeviceIoControl(handle, EnumUsnData,
                     &enumeration, (uint)sizeof(EnumData),
                     pointer, (uint)buffer.Length, out var returned, IntPtr.Zero)) {
                        int error = Marshal.GetLastWin32Error();
                        // The end of the file table is reported as an end-of-file error.
                        if (error == HandleEof) {
                            return;
                        }

                        throw new Win32Exception(error);
                    }

                    if (returned <= sizeof(ulong)) {
                        return;
                    }

                    // The output starts with the file number to continue from, then the records.
                    Parse(buffer.AsSpan(sizeof(ulong), (int)returned - sizeof(ulong)), each);
                    enumeration.StartFileReferenceNumber = *(ulong*)pointer;
                }
            }
        }
    }


    /// <summary>
    /// Lists the file table's layout: each entry with its names, its data's size, its times and its
    /// security id. With <paramref name="foldersOnly"/> only folders are given.
    /// </summary>
    public void Layout(bool foldersOnly, Action<LayoutEntry> each, CancellationToken cancellation)
    {
        LayoutInput input = new() {
            Flags = LayoutRestart | LayoutNames | LayoutStreams | LayoutExtraInfo | LayoutEmptyStreams,
            FilterType = 0 /* the whole volume */
        };

        // A 4 MiB buffer; the volume fills it with whole records and says how many it wrote.
        byte[] buffer = new byte[4 << 20];
        unsafe {
            while (true) {
                cancellation.ThrowIfCancellationRequested();
                fixed (byte* pointer = buffer) {
                    if (!DeviceIoControl(handle, QueryFileLayout,
                     &input, (uint)sizeof(LayoutInput),
                     pointer, (uint)buffer.Length, out var returned, IntPtr.Zero)) {
                        int error = Marshal.GetLastWin32Error();
                        // Every record has been returned once the volume answers end of file.
                        if (error == HandleEof) {
                            return;
                        }

                        throw new Win32Exception(error);
                    }

                    ParseLayout(buffer.AsSpan(0, (int)returned), foldersOnly, each);
                }

                // Later calls go on from where the last one stopped.
                input.Flags &= ~LayoutRestart;
            }
        }
    }


    /// <summary>Extracts the file layout data recorded in one buffer.</summary>
    public static void ParseLayout(ReadOnlySpan<byte> output, bool foldersOnly,
     Action<LayoutEntry> each)
    {
        // The buffer starts with a 16-byte header holding the entry count and the offset of the
        // first entry.
        if (output.Length < 16) {
            return;
        }

        uint count = BitConverter.ToUInt32(output);
        int position = (int)BitConverter.ToUInt32(output[4..]);

        // The position must stay past the header and leave at least 40 bytes, which covers the
        // fixed fields read below.
        for (uint i = 0; i < count && position >= 16 && position + 40 <= output.Length; i++) {
            int length = (int)BitConverter.ToUInt32(output[(position + 4)..]);
            // A zero length or one that runs past the buffer makes this record take the rest of
            // the buffer.
            ReadOnlySpan<byte> record = output.Slice(position,
             length > 0 && position + length <= output.Length ? length
             : output.Length - position);
            var attributes = (FileAttributes)BitConverter.ToUInt32(record[12..]);

            if (!foldersOnly || (attributes & FileAttributes.Directory) != 0) {
                // File names, one linked list per parent folder.
                var names = new List<LayoutName>(1);

                if (true) {
                    int offset = (int)BitConverter.ToUInt32(record[24..]);
                    // The j limit bounds the walk if the next offsets form a cycle. A name whose
                    // characters do not fit inside the record ends the list.
                    for (int j = 0; offset > 0 && offset + 24 <= record.Length
                     && j < 1024; j++) {
                        uint flags = BitConverter.ToUInt32(record[(offset + 4)..]);
                        int chars = (int)BitConverter.ToUInt32(record[(offset + 16)..]);
                        if (offset + 24 + chars > record.Length) {
                            break;
                        }

                        // Short DOS names are skipped so that a file with both a long and a short
                        // name gets one entry per link.
                        if (flags != 2 /* DOS name */) {
                            names.Add(new LayoutName(
                             BitConverter.ToUInt64(record[(offset + 8)..]),
                             MemoryMarshal.Cast<byte, char>(record.Slice(offset + 24, chars)).ToString()));
                        }

                        int next = (int)BitConverter.ToUInt32(record[offset..]);
                        if (next <= 0) {
                            break;
                        }

                        offset += next;
                    }
                }

                // The first data stream, which is where a file's size lives.
                long size = 0, allocated = 0;
                if (true) {
                    int offset = (int)BitConverter.ToUInt32(record[28..]);
                    // The same 1024 limit guards the stream list against cycles.
                    for (int j = 0; offset > 0 && offset + 48 <= record.Length
                     && j < 1024; j++) {
                        uint streamType = BitConverter.ToUInt32(record[(offset + 36)..]);
                        int nameLength = (int)BitConverter.ToUInt32(record[(offset + 44)..]);

                        if (streamType == 0x80) {
                            // Only the unnamed data stream gives the file's size. Named streams
                            // are passed over.
                            bool unnamed = nameLength == 0
                             // The unnamed data stream may also be reported by its full name.
                             || offset + 48 + nameLength <= record.Length
                             && MemoryMarshal.Cast<byte, char>(record.Slice(offset + 48, nameLength))
                             .SequenceEqual("::$DATA");

                            if (unnamed) {
                                allocated = BitConverter.ToInt64(record[(offset + 16)..]);
                                size = BitConverter.ToInt64(record[(offset + 24)..]);
                            }
                        }

                        int next = (int)BitConverter.ToUInt32(record[(offset + 4)..]);
                        if (next <= 0) {
                            break;
                        }

                        offset += next;
                    }
                }

                long created = 0, modified = 0;
                uint securityId = 0;

                int basic = (int)BitConverter.ToUInt32(record[32..]);
                // Times and the security id stay zero when the basic information block is absent
                // or does not fit inside the record.
                if (basic > 0 && basic + 48 <= record.Length) {
                    created = BitConverter.ToInt64(record[basic..]);
                    modified = BitConverter.ToInt64(record[(basic + 16)..]);
                    securityId = BitConverter.ToUInt32(record[(basic + 44)..]);
                }

                // Entries without any non-DOS name are not reported.
                if (names.Count > 0) {
                    each(new LayoutEntry(
                     File: BitConverter.ToUInt64(record[16..]),
                     Attributes: attributes,
                     Created: created, Modified: modified,
                     Size: size, Allocated: allocated,
                     SecurityId: securityId,

                     Names: [..names]));
                }
            }

            // A zero length would never advance the position, so parsing stops here.
            if (length <= 0) {
                break;
            }
            position += length;
        }
    }


    /// <summary>Breaks a buffer of change records into entries.</summary>
    public static void Parse(ReadOnlySpan<byte> records, Action<UsnEntry> each)
    {
        int position = 0;
        while (position + 8 <= records.Length) {
            int length = BitConverter.ToInt32(records[position..]);
            // A zero or overrunning length ends parsing, since the rest of the buffer cannot be
            // trusted to line up.
            if (length <= 0 || position + length > records.Length) {
                break;
            }

            var record = records.Slice(position, length);
            ushort version = BitConverter.ToUInt16(record[4..]);

            ulong file, parent;
            int fields;
            if (version == 2) {
                file = BitConverter.ToUInt64(record[8..]);
                parent = BitConverter.ToUInt64(record[16..]);
                fields = 24;
            } else if (version == 3) {
                // Version 3 records hold 128-bit file numbers, and only their low 64 bits are kept
                // here.
                file = BitConverter.ToUInt64(record[8..]); // 128-bit file number
                parent = BitConverter.ToUInt64(record[24..]);
                fields = 40;
            } else {
                // Unknown record versions are stepped over by their length.
                position += length;
                continue;
            }

            long usn = BitConverter.ToInt64(record[fields..]);
            long seconds = BitConverter.ToInt64(record[(fields + 8)..]);
            uint reason = BitConverter.ToUInt32(record[(fields + 16)..]);
            uint attributes = BitConverter.ToUInt32(record[(fields + 28)..]);

            int nameLength = BitConverter.ToUInt16(record[(fields + 32)..]);
            int nameOffset = BitConverter.ToUInt16(record[(fields + 34)..]);
            // A record whose name would fall outside it is skipped without being reported.
            if (nameOffset + nameLength <= length) {
                each(new UsnEntry(
                    File: file,
                    Parent: parent,
                    Name: MemoryMarshal.Cast<byte, char>(record.Slice(nameOffset, nameLength)).ToString(),
                    Directory: (attributes & 0x10) != 0,
                    Reason: reason,
                    Usn: usn,

                    TimeStamp: seconds,
                    ModifiedTicks: 0));
            }

            // Records start on 8-byte boundaries, so the step is rounded up. A record of length 90
            // moves the position by 96.
            position += (length + 7) & ~7;
        }
    }


    /// <inheritdoc />
    public void Dispose() => handle.Dispose();


    //// Interop

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share,
     IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    static unsafe extern bool DeviceIoControl(SafeFileHandle device, uint code,
     void* input, uint inputSize, void* output, uint outputSize, out uint returned,
     IntPtr overlapped);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);




    /// <summary>
    /// Pack 4 keeps the 64-bit time fields at 4-byte offsets, matching the native layout without
    /// padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct FileInformation
    {
        public uint Attributes;
        public long Created, Accessed, Written;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, FileIndexHigh, FileIndexLow;
    }


    [StructLayout(LayoutKind.Sequential)]
    struct JournalData
    {
        public ulong UsnJournalId;
        public long FirstUsn, NextUsn, LowestValidUsn, MaxUsn;
        public ulong MaximumSize, AllocationDelta;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CreateJournalData { public ulong MaximumSize, AllocationDelta; }

    [StructLayout(LayoutKind.Sequential)]
    struct ReadJournalData
    {
        public long StartUsn;
        public uint ReasonMask, ReturnOnlyOnClose;
        public ulong Timeout, BytesToWaitFor, UsnJournalId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct EnumData
    {
        public ulong StartFileReferenceNumber;
        public long LowUsn, HighUsn;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LayoutInput
    {
        public uint FilterEntryCount;
        public uint Flags;
        public uint FilterType;
        public uint Reserved;
        public long FilterStart, FilterCount;
    }
}
#pragma warning restore IDE1006 // Naming Styles
