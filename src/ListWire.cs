namespace BrariVo;

/// <summary>How far one listing gets before the client must stop.</summary>
/// <param name="Cursor">Where the next listing may start from.</param>
/// <param name="Folders">Folders listed.</param>
/// <param name="Files">Files listed.</param>
/// <param name="Denied">Folders skipped because the admin may not read them.</param>
/// <param name="Checks">Security lookups made this time.</param>
/// <param name="Seconds">How long the listing took.</param>
/// <param name="Error">Why the listing ended short, null when it reached its end.</param>
public sealed record ListSummary(
    string Cursor, int Folders, int Files, int Denied, int Checks, double Seconds, string? Error = null);

/// <summary>One folder of a listing, in the order it travels.</summary>
/// <param name="Parent">Index of the folder it is in, among the folders listed before it; -1 for the root.</param>
/// <param name="Name">Its name; the root's is its full path.</param>
/// <param name="Created">Creation time as a FILETIME.</param>
/// <param name="Modified">Last write time as a FILETIME.</param>
/// <param name="File">The volume's file reference for it.</param>
/// <param name="Listable">False when what is in it was not listed: access was denied, or it is a reparse point.</param>
public sealed record ListedFolder(
    int Parent, string Name, FileAttributes Attributes, long Created, long Modified, ulong File, bool Listable);

/// <summary>One file of a listing, in the order it travels.</summary>
/// <param name="Folder">Index of the folder it is in.</param>
/// <param name="Allocated">Bytes the volume gives it.</param>
/// <param name="File">The volume's file reference, shared by every name of a hard-linked file.</param>
/// <param name="Linked">True when the file has more than one name.</param>
public sealed record ListedFile(
    int Folder, string Name, FileAttributes Attributes, long Size, long Allocated, long Created, long Modified, ulong File, bool Linked);

/// <summary>
/// The listing's wire protocol, shared by the service and its viewers.
/// </summary>
/// <remarks>
/// Frames let the service stream records as it walks and the client lay them out while they arrive. An end frame
/// carries the summary.
///
/// Folders and files leave as binary records, and their strings go as length-prefixed UTF-8. The end frame stays
/// JSON: it is small and it travels once.
/// </remarks>
public sealed class ListFrame
{
    public ListSummary? Summary { get; set; }
    public List<ListedFolder> Folders { get; } = [];
    public List<ListedFile> Files { get; } = [];
}

/// <summary>Reads and writes the frames of one listing.</summary>
public static class ListWire
{
    /// <summary>The name this protocol goes by.</summary>
    public const string Feature = "list2";

    /// <summary>
    /// A frame longer than 4 MiB is refused when read.
    /// </summary>
    public const int FrameLimit = 4 << 20;

    /// <summary>Bytes of records gathered before a frame is sent.</summary>
    private const int FlushAt = 1 << 18;

    private const byte FolderFrame = 1, FileFrame = 2, EndFrame = 3;

    /// <summary>Reads the next frame, or null at the end of the pipe.</summary>
    public static async Task<ListFrame?> ReadAsync(Stream pipe, CancellationToken cancellation)
    {
        // One kind byte followed by a four-byte payload length, in the machine's byte order.
        var header = new byte[5];
        if (!await Fill(pipe, header, cancellation)) return null;
        var length = BitConverter.ToInt32(header, 1);
        if (length is < 0 or > FrameLimit) throw new InvalidDataException("A listing frame is out of bounds.");

        var payload = new byte[length];
        // A pipe that ends in the middle of a payload reads as the end, not as an error.
        if (!await Fill(pipe, payload, cancellation)) return null;

        var frame = new ListFrame();
        if (header[0] == EndFrame)
        {
            frame.Summary = System.Text.Json.JsonSerializer.Deserialize<ListSummary>(payload)
                ?? throw new InvalidDataException("A listing's end is empty.");
            return frame;
        }
        // Record frames need at least the four-byte count.
        if (header[0] is not (FolderFrame or FileFrame) || length < 4)
            throw new InvalidDataException("A listing frame is of an unknown kind.");

        using var records = new BinaryReader(new MemoryStream(payload, 4, length - 4), System.Text.Encoding.UTF8);
        var count = BitConverter.ToInt32(payload, 0);
        // Each record takes more than one byte, so a count above the payload length can never be
        // honest.
        if (count < 0 || count > length) throw new InvalidDataException("A listing frame's count is out of bounds.");
        for (var i = 0; i < count; i++)
        {
            // Fields must be read in exactly the order Writer.Folder and Writer.File write them.
            if (header[0] == FolderFrame)
                frame.Folders.Add(new(records.ReadInt32(), records.ReadString(),
                    (FileAttributes)records.ReadUInt32(), records.ReadInt64(), records.ReadInt64(),
                    records.ReadUInt64(), records.ReadBoolean()));
            else frame.Files.Add(new(records.ReadInt32(), records.ReadString(),
                (FileAttributes)records.ReadUInt32(), records.ReadInt64(), records.ReadInt64(),
                records.ReadInt64(), records.ReadInt64(), records.ReadUInt64(), records.ReadBoolean()));
        }
        return frame;
    }

    private static async Task<bool> Fill(Stream pipe, byte[] target, CancellationToken cancellation)
    {
        var at = 0;
        while (at < target.Length)
        {
            var read = await pipe.ReadAsync(target.AsMemory(at), cancellation).ConfigureAwait(false);
            // Zero bytes means the other end closed; a partly filled buffer is thrown away.
            if (read == 0) return false;
            at += read;
        }
        return true;
    }

    /// <summary>Collects records into frames as the walk produces them, and decides when a frame is worth sending.</summary>
    public sealed class Writer : IDisposable
    {
        private Stream pipe;
        private readonly BinaryWriter records;
        private byte kind;
        private int count;

        public Writer(Stream pipe)
        {
            this.pipe = pipe;
            // Room for one flush threshold plus slack, so the usual frame fits without the stream
            // growing.
            records = new(new MemoryStream(FlushAt + (1 << 12)), System.Text.Encoding.UTF8);
        }

        public void Folder(ListedFolder f) { Start(FolderFrame);
            records.Write(f.Parent); records.Write(f.Name); records.Write((uint)f.Attributes);
            records.Write(f.Created); records.Write(f.Modified); records.Write(f.File); records.Write(f.Listable); Next(); }

        public void File(ListedFile f) { Start(FileFrame);
            records.Write(f.Folder); records.Write(f.Name); records.Write((uint)f.Attributes);
            records.Write(f.Size); records.Write(f.Allocated); records.Write(f.Created); records.Write(f.Modified);
            records.Write(f.File); records.Write(f.Linked); Next(); }

        /// <summary>Sends what is waiting, then the summary that marks the listing as finished.</summary>
        public void End(ListSummary summary)
        {
            // Records still waiting must go before the end frame, or the reader would stop before
            // seeing them.
            Flush();
            Write(EndFrame, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(summary));
            pipe.Flush();
        }

        private void Start(byte frame)
        {
            // A frame holds one kind only, so switching between folders and files sends what is
            // waiting first.
            if (kind != frame) Flush();
            kind = frame;
        }

        /// <summary>
        /// The size is checked after a whole record, so a frame may exceed FlushAt by up to one
        /// record.
        /// </summary>
        private void Next() { count++; if (records.BaseStream.Length >= FlushAt) Flush(); }

        /// <summary>
        /// Sends the records waiting as one frame, led by their count.
        /// </summary>
        private void Flush()
        {
            if (count == 0) return;
            var body = (MemoryStream)records.BaseStream;
            var payload = new byte[4 + body.Length];
            BitConverter.TryWriteBytes(payload, count);
            // GetBuffer avoids copying the stream twice; only its used length is taken, since the
            // buffer can be larger.
            body.GetBuffer().AsSpan(0, (int)body.Length).CopyTo(payload.AsSpan(4));
            Write(kind, payload);
            // The stream is reused for the next frame, keeping its capacity.
            body.SetLength(0);
            count = 0;
        }

        private void Write(byte frame, byte[] payload)
        {
            Span<byte> head = stackalloc byte[5];
            head[0] = frame;
            BitConverter.TryWriteBytes(head[1..], payload.Length);
            pipe.Write(head);
            pipe.Write(payload);
        }

        public void Dispose() => records.Dispose();
    }
}
