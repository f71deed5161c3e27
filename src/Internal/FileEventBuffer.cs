namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// The durable buffer: files of JSON lines in the shape of a batch, the context line first and then
/// the events, named "{keyId}-{ticks}-{number}.jsonl" so that they sort oldest first.
/// </summary>
/// <remarks>
/// A file is held open with <see cref="FileShare.None"/> while it is written or leased, which on
/// every platform keeps another sink or process from leasing it at the same time. What a sink leaves
/// behind, closed or crashed, is leased by the next sink with the same key and folder.
/// </remarks>
internal sealed class FileEventBuffer : IEventBuffer
{
    private const string Extension = ".jsonl";

    /// <summary>Per process, so that files a sink starts within one tick still sort in order.</summary>
    private static long s_fileNumber;

    private readonly string _keyId;
    private readonly byte[] _contextLine;
    private readonly long _sizeLimitBytes;
    private readonly TimeSpan _retention;
    private readonly long _fileLimit;
    private readonly Lock _sync = new();

    /// <summary>The file being written, if any.</summary>
    private FileStream? _current;

    /// <summary>Files started since the last <see cref="Seal"/>; the pass under way leaves them alone.</summary>
    private readonly HashSet<string> _unsealed = new(StringComparer.Ordinal);

    public FileEventBuffer(string folder, string keyId, BatchContext context, long sizeLimitBytes,
        TimeSpan retention, long fileLimit)
    {
        Folder = folder;
        _keyId = keyId;
        _contextLine = [.. AlteNorJson.Serialize(context), (byte)'\n'];
        _sizeLimitBytes = sizeLimitBytes;
        _retention = retention;
        _fileLimit = fileLimit;
    }

    public string Folder { get; }

    /// <summary>Throws when the folder cannot be written; FallbackEventBuffer then keeps the event.</summary>
    public void Append(BufferedEvent item, DateTimeOffset now)
    {
        using (_sync.EnterScope())
        {
            try
            {
                if (_current is not null && _current.Length >= _fileLimit) CloseCurrent();
                if (_current is null)
                {
                    var name = $"{_keyId}-{now.UtcTicks:D19}-{Interlocked.Increment(ref s_fileNumber):D10}{Extension}";
                    _current = new FileStream(Path.Combine(Folder, name), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    _unsealed.Add(_current.Name);
                    _current.Write(_contextLine);
                }

                _current.Write(item.Json);
                _current.WriteByte((byte)'\n');
                // Into the operating system at once, so that a crash of the process loses nothing.
                _current.Flush();
            }
            catch (Exception)
            {
                // The next append starts a new file; a half-written line is skipped when read.
                CloseCurrent();
                throw;
            }
        }
    }

    /// <summary>Proves the folder can be written, or throws.</summary>
    public void Probe(DateTimeOffset now) => BufferFolder.Probe(Folder, _keyId);

    public void Seal()
    {
        using (_sync.EnterScope())
        {
            CloseCurrent();
            _unsealed.Clear();
        }
    }

    public IBufferLease? TryLease(DateTimeOffset now, ISet<string> skip)
    {
        foreach (var path in Files())
        {
            var name = Path.GetFileName(path);
            if (skip.Contains(name) || IsUnsealed(path)) continue;

            var lease = TryOpen(path, now);
            if (lease is null)
            {
                // Held by another sink or process.
                skip.Add(name);
                continue;
            }
            if (lease.Events.Count > 0) return lease;
            // Nothing left in it to send: disposing deletes the file.
            lease.Dispose();
        }
        return null;
    }

    public void Maintain(DateTimeOffset now)
    {
        // Temporary files of a rewrite or a probe that a crash cut short; one still held is in use.
        foreach (var temp in Directory.GetFiles(Folder, _keyId + "-*.tmp"))
        {
            using var held = TryHold(temp);
            if (held is not null) File.Delete(temp);
        }

        var files = Files().Where(path => !IsCurrent(path)).ToList();
        var total = files.Sum(path => new FileInfo(path).Length);
        using (_sync.EnterScope()) total += _current?.Length ?? 0;

        foreach (var path in files)
        {
            // Opening drops what is past retention; past the size limit the oldest files go whole.
            using var lease = TryOpen(path, now);
            if (lease is null || total <= _sizeLimitBytes) continue;
            total -= new FileInfo(path).Length;
            lease.MarkDone(lease.Events);
        }
    }

    /// <summary>Lets go of the file as a crash would: every line written is already on disk.</summary>
    public void Abandon() => Seal();

    public void Dispose() => Seal();

    private string[] Files()
    {
        var files = Directory.GetFiles(Folder, _keyId + "-*" + Extension);
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }

    private bool IsUnsealed(string path)
    {
        using (_sync.EnterScope()) return _unsealed.Contains(path);
    }

    private bool IsCurrent(string path)
    {
        using (_sync.EnterScope()) return _current?.Name == path;
    }

    private void CloseCurrent()
    {
        try
        {
            _current?.Dispose();
        }
        catch (IOException)
        {
        }
        _current = null;
    }

    private static FileStream? TryHold(string path)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Held elsewhere, or gone since the folder was listed.
            return null;
        }
    }

    /// <summary>The file's events, held until the lease is disposed; null when it is held elsewhere.</summary>
    private FileLease? TryOpen(string path, DateTimeOffset now)
    {
        var stream = TryHold(path);
        if (stream is null) return null;
        try
        {
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            // In ticks, as in MemoryEventBuffer, so that a retention longer than the calendar keeps everything.
            return new FileLease(path, stream, bytes, new DateTime(Math.Max(0, now.UtcTicks - _retention.Ticks), DateTimeKind.Utc));
        }
        catch (Exception)
        {
            stream.Dispose();
            throw;
        }
    }

    private sealed class FileLease : IBufferLease
    {
        private readonly string _path;
        private readonly FileStream _stream;
        private readonly byte[]? _contextLine;
        private readonly List<BufferedEvent> _events = [];
        private readonly HashSet<Guid> _done = [];
        /// <summary>Lines past retention or that do not parse: the file is rewritten without them.</summary>
        private readonly bool _dropped;

        public FileLease(string path, FileStream stream, byte[] bytes, DateTime oldest)
        {
            _path = path;
            _stream = stream;
            var rest = bytes.AsMemory();
            for (var first = true; !rest.IsEmpty; first = false)
            {
                var end = rest.Span.IndexOf((byte)'\n');
                var line = end < 0 ? rest : rest[..end];
                rest = end < 0 ? Memory<byte>.Empty : rest[(end + 1)..];

                // The context record must come first; a file without one is sent under the sink's.
                if (first && AlteNorJson.TryReadContext(line.Span) is { } context)
                {
                    Context = context;
                    _contextLine = [.. line.Span, (byte)'\n'];
                    continue;
                }

                var evt = AlteNorJson.TryReadEvent(line.Span);
                if (evt is null || evt.TimestampUtc < oldest)
                {
                    _dropped |= !line.Span.Trim((byte)'\r').IsEmpty;
                    continue;
                }
                _events.Add(new BufferedEvent(evt.Id, evt.TimestampUtc, line.ToArray()));
            }
        }

        public BatchContext? Context { get; }

        public IReadOnlyList<BufferedEvent> Events => _events;

        public void MarkDone(IReadOnlyList<BufferedEvent> events)
        {
            foreach (var item in events) _done.Add(item.Id);
        }

        /// <summary>
        /// Deletes the file when nothing is left in it, or rewrites it with what is; a new file is
        /// written beside it first and then moved over it, so a crash leaves one or the other whole.
        /// </summary>
        public void Dispose()
        {
            var left = _events.Where(e => !_done.Contains(e.Id)).ToList();
            if (left.Count == _events.Count && !_dropped && left.Count > 0)
            {
                _stream.Dispose();
                return;
            }

            string? temp = null;
            try
            {
                if (left.Count > 0)
                {
                    temp = _path[..^Extension.Length] + "-" + Guid.NewGuid().ToString("N") + ".tmp";
                    using var writer = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    if (_contextLine is not null) writer.Write(_contextLine);
                    foreach (var item in left)
                    {
                        writer.Write(item.Json);
                        writer.WriteByte((byte)'\n');
                    }
                }
            }
            finally
            {
                _stream.Dispose();
            }

            if (temp is null) File.Delete(_path);
            else File.Move(temp, _path, overwrite: true);
        }
    }
}
