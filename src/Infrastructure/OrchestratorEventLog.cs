using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using CyneRex.AI.Orchestrator.Configuration;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Append-only text log file per chat session.
///
/// <para>
/// Writes independently of any project's own log, so the trace of a chat session
/// survives regardless of which project is currently active.
/// </para>
///
/// One file per session keeps concurrent sessions from interleaving, and makes the
/// file itself a complete, self-contained trace of that session from start to finish.
/// Each record is a time header followed by indented key/value lines.
/// </summary>
public sealed class OrchestratorEventLog : IDisposable
{
    // Compact JSON for nested values (inline, not indented); null properties are omitted.
    private static readonly JsonSerializerOptions _jsonInline = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly EventLogOptions _options;
    private readonly string _logDirectory;
    private readonly bool _enabled;
    private readonly ILogger _logger;

    /// <summary>
    /// Keyed by sanitized file name, ordinal: session ids that differ only in case get separate
    /// writers and files.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionWriter> _writers = new(StringComparer.Ordinal);
    private int _disposed;

    public bool Enabled => _enabled;
    public string LogDirectory => _logDirectory;

    public OrchestratorEventLog(EventLogOptions? options = null, ILogger? logger = null)
    {
        _options = options ?? new EventLogOptions();
        _logger = logger ?? NullLogger.Instance;
        _logDirectory = string.IsNullOrWhiteSpace(_options.Directory)
            ? DefaultLogDirectory()
            : _options.Directory;

        if (!_options.Enabled)
        {
            _enabled = false;
            return;
        }

        try
        {
            Directory.CreateDirectory(_logDirectory);
            _enabled = true;
            _logger.LogInformation("OrchestratorEventLog enabled at {Dir}", _logDirectory);
            // Retention runs once, at construction; files are not swept again while the process
            // runs.
            TryRunRetention();
        }
        catch (Exception ex)
        {
            // Observability must never take the assistant down with it.
            _logger.LogWarning(ex, "OrchestratorEventLog disabled — cannot create directory {Dir}", _logDirectory);
            _enabled = false;
        }
    }

    /// <summary>Logs one event to the session's file. Never throws.</summary>
    public void Log(string sessionId, object record)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(sessionId))
            return;
        try
        {
            SessionWriter writer;
            // Taken with Dispose, so the factory runs once per file and never after Dispose.
            lock (_writers)
            {
            // The disposed flag is checked under the lock, so no writer is added after Dispose.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0)
                return;

            // Keyed by file name: two ids differing only in invalid characters, such as "a/b" and
            // "a:b", sanitize to the same file name "a_b.log" and share its writer.
            writer = _writers.GetOrAdd(Sanitize(sessionId), name =>
            {
                var path = Path.Combine(_logDirectory, name + ".log");
                return new SessionWriter(
                    path,
                    maxFileSizeBytes: _options.MaxFileSizeMB > 0 ? _options.MaxFileSizeMB * 1024L * 1024L : 0,
                    maxFileCount: Math.Max(0, _options.MaxFileCount));
            });
            }

            writer.Write(FormatEvent(record));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "OrchestratorEventLog write failed for session {SessionId}", sessionId);
        }
    }

    public void Dispose()
    {
        lock (_writers)
        {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        foreach (var writer in _writers.Values)
        {
            try { writer.Dispose(); } catch { }
        }
        _writers.Clear();
        }
    }

    /// <summary>
    /// Formats one event as a line prefixed by a time header, followed by indented
    /// <c>key: value</c> lines. Long or multi-line values follow the key on their own
    /// lines, indented two more spaces so continuation lines can't be mistaken for the
    /// next key. Dependency-free.
    /// </summary>
    private static string FormatEvent(object record)
    {
        // Properties are matched by exact, case-sensitive name, so only lowercase "timestamp",
        // "type" and "sessionId" become header parts; PascalCase names such as those on
        // ProgressEvent fall through as ordinary fields.
        var props = record.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

        DateTimeOffset? timestamp = null;
        string? type = null;
        string? sessionId = null;
        var fields = new List<(string Name, object Value)>();

        foreach (var p in props)
        {
            var value = p.GetValue(record);
            // Null properties are left out entirely rather than written as empty.
            if (value is null) continue;

            if (p.Name == "timestamp" && value is DateTimeOffset ts) { timestamp = ts; }
            else if (p.Name == "type" && value is string t) { type = t; }
            else if (p.Name == "sessionId" && value is string sid) { sessionId = sid; }
            else { fields.Add((p.Name, value)); }
        }

        var sb = new StringBuilder(256);
        sb.Append('[');
        // A record without a timestamp is stamped with the time it is formatted; the header is
        // always in UTC with invariant culture, e.g. "[2024-01-02 03:04:05.678 UTC] event".
        sb.Append((timestamp ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        sb.Append(" UTC] ");
        sb.Append(type ?? "event");
        if (sessionId is not null)
        {
            sb.Append("  session=");
            sb.Append(sessionId);
        }
        sb.Append('\n');

        foreach (var (name, value) in fields)
            AppendField(sb, name, value);

        // A blank line ends each record so that records are separated in the file.
        sb.Append('\n');
        return sb.ToString();
    }

    private static void AppendField(StringBuilder sb, string name, object value)
    {
        // Short single-line values read best inline after the key.
        if (value is string s)
        {
            AppendStringField(sb, name, s);
            return;
        }
        if (IsScalar(value))
        {
            sb.Append("  ").Append(name).Append(": ")
              .Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append('\n');
            return;
        }

        // Nested object: compact JSON on one line when it fits, otherwise
        // its lines one level deeper.
        string json;
        // If serialization fails, for example on a reference cycle, ToString is used instead so
        // the field still appears in the log.
        try { json = JsonSerializer.Serialize(value, _jsonInline); }
        catch { json = value.ToString() ?? string.Empty; }

        // The 200-character limit matches AppendStringField, so strings and JSON wrap at the same
        // width.
        if (json.Length <= 200 && json.IndexOf('\n') < 0)
        {
            sb.Append("  ").Append(name).Append(": ").Append(json).Append('\n');
            return;
        }

        sb.Append("  ").Append(name).Append(": |\n");
        foreach (var line in json.Replace("\r\n", "\n").Split('\n'))
            sb.Append("    ").Append(line).Append('\n');
    }

    private static void AppendStringField(StringBuilder sb, string name, string value)
    {
        if (value.IndexOf('\n') < 0 && value.Length <= 200)
        {
            sb.Append("  ").Append(name).Append(": ").Append(value).Append('\n');
            return;
        }

        sb.Append("  ").Append(name).Append(": |\n");
        foreach (var line in value.Replace("\r\n", "\n").Split('\n'))
            sb.Append("    ").Append(line).Append('\n');
    }

    /// <summary>
    /// Scalars are written with the invariant culture, so 1.5 never appears as "1,5".
    /// </summary>
    private static bool IsScalar(object v) =>
        v is bool or sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
          or DateTime or DateTimeOffset or TimeSpan or Guid || v.GetType().IsEnum;

    // ---------------------------------------------------------------- files

    private void TryRunRetention()
    {
        try
        {
            var dir = new DirectoryInfo(_logDirectory);
            if (!dir.Exists) return;

            // "*.log*" also matches archives such as "x.1.log", but only in the top directory.
            var files = dir.EnumerateFiles("*.log*", SearchOption.TopDirectoryOnly).ToList();

            // Age first.
            if (_options.RetentionDays > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-_options.RetentionDays);
                foreach (var f in files.Where(f => f.LastWriteTimeUtc < cutoff).ToList())
                {
                    // Deleted files are removed from the list so the size cap below does not count
                    // them again.
                    try { f.Delete(); files.Remove(f); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Cannot delete old log {File}", f.FullName); }
                }
            }

            // Then the total size cap, oldest first.
            if (_options.MaxTotalMB > 0)
            {
                // For example, MaxTotalMB = 100 gives a cap of 104,857,600 bytes; files are
                // deleted oldest-first until the total is at or under it.
                var cap = _options.MaxTotalMB * 1024L * 1024L;
                long total = files.Sum(f => f.Length);
                if (total > cap)
                {
                    foreach (var f in files.OrderBy(f => f.LastWriteTimeUtc))
                    {
                        if (total <= cap) break;
                        var len = f.Length;
                        // Length is captured before Delete; a file that cannot be deleted still
                        // counts toward the total.
                        try { f.Delete(); total -= len; }
                        catch (Exception ex) { _logger.LogDebug(ex, "Cannot delete log {File}", f.FullName); }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Log retention sweep failed");
        }
    }

    private static string DefaultLogDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenviRex", "AILogs");

    private static string Sanitize(string sessionId)
    {
        var chars = Path.GetInvalidFileNameChars();
        var c = sessionId.ToCharArray();
        for (int i = 0; i < c.Length; i++)
            if (Array.IndexOf(chars, c[i]) >= 0) c[i] = '_';
        return new string(c);
    }

    /// <summary>
    /// One session's log file. Serializes appends and owns size-based rotation.
    /// </summary>
    private sealed class SessionWriter : IDisposable
    {
        private readonly string _path;
        private readonly long _maxFileSizeBytes;
        private readonly int _maxFileCount;
        private readonly object _lock = new();
        private StreamWriter _writer;
        private bool _disposed;

        public SessionWriter(string path, long maxFileSizeBytes, int maxFileCount)
        {
            _path = path;
            _maxFileSizeBytes = maxFileSizeBytes;
            _maxFileCount = maxFileCount;
            _writer = OpenAppend(_path);
        }

        public void Write(string text)
        {
            lock (_lock)
            {
                if (_disposed) return;

                _writer.Write(text);

                // The check runs after the write, so a file can exceed the limit by up to one
                // record before it rotates.
                if (_maxFileSizeBytes > 0 && _writer.BaseStream.Position >= _maxFileSizeBytes)
                    TryRotate();
            }
        }

        /// <summary>
        /// Called with _lock held; it must not take the lock again or be called from anywhere else.
        /// </summary>
        private void TryRotate()
        {
            try
            {
                _writer.Flush();
                _writer.Dispose();

                // With no archives allowed, rotation just truncates: the full file is deleted and
                // a new one is started.
                if (_maxFileCount <= 0)
                {
                    File.Delete(_path);
                }
                else
                {
                    // The oldest archive is removed first so that shifting each archive up one
                    // slot never targets an existing file, which File.Move would reject.
                    var oldest = ArchivePath(_path, _maxFileCount);
                    if (File.Exists(oldest)) File.Delete(oldest);

                    // Shifting runs from the highest index down, e.g. with a count of 3: x.2.log
                    // becomes x.3.log, then x.1.log becomes x.2.log, then x.log becomes x.1.log.
                    for (int i = _maxFileCount - 1; i >= 1; i--)
                    {
                        var from = ArchivePath(_path, i);
                        var to = ArchivePath(_path, i + 1);
                        if (File.Exists(from)) File.Move(from, to);
                    }
                    File.Move(_path, ArchivePath(_path, 1));
                }

                _writer = OpenAppend(_path);
            }
            catch
            {
                // Rotation failed (file still open elsewhere, full disk, etc.).
                // Reopen in append mode and keep going rather than losing the stream.
                try { _writer = OpenAppend(_path); } catch { }
            }
        }

        private static string ArchivePath(string primaryPath, int index)
        {
            var dir = Path.GetDirectoryName(primaryPath) ?? string.Empty;
            var name = Path.GetFileNameWithoutExtension(primaryPath);
            var ext = Path.GetExtension(primaryPath);
            // For example, "C:\\logs\\abc.log" with index 2 becomes "C:\\logs\\abc.2.log".
            return Path.Combine(dir, $"{name}.{index}{ext}");
        }

        /// <summary>
        /// FileShare.Read lets viewers tail the file while it is open; AutoFlush makes each record
        /// reach disk as soon as it is written.
        /// </summary>
        private static StreamWriter OpenAppend(string path) => new(
            new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read),
            System.Text.Encoding.UTF8)
        { AutoFlush = true };

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                try { _writer.Dispose(); } catch { }
            }
        }
    }
}
