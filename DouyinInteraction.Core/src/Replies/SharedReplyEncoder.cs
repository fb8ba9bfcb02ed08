/*
 * Keeps one shared encoder alive while any lease holds it, and caches vectors and match decisions
 * per scope in a bounded JSON file. Acquire creates the encoder on first use and counts leases;
 * disposing the last lease disposes the encoder, and process exit disposes it regardless.
 * VectorReplyCache serves lookups from an in-memory dictionary that LoadAsync fills from disk.
 * Every get and put stamps UTC ticks for least-recently-used eviction, and FlushAsync writes the
 * dictionary back only after a change. Read or write failures fall back to memory-only use and are
 * reported once.
 */
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;

namespace DouyinInteraction.Core.Replies;

/// <summary>按引用计数共享唯一 ONNX 会话。</summary>
public static class SharedReplyEncoder
{
    private static readonly object Sync = new();
    private static BgeReplyEncoder? _encoder;
    private static int _leases;

    static SharedReplyEncoder()
    {
        // Disposes the encoder at process exit even while leases are still outstanding, under the
        // same lock that Acquire and Dispose use.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            lock (Sync)
            {
                _encoder?.Dispose();
                _encoder = null;
            }
        };
    }

    public static Lease Acquire()
    {
        lock (Sync)
        {
            // Creates an encoder only when none exists, so the next Acquire after the last lease
            // is released builds a fresh one.
            _encoder ??= new BgeReplyEncoder();
            _leases++;
            return new(_encoder);
        }
    }

    public sealed class Lease : IDisposable
    {
        private int _released;
        internal Lease(IReplyEncoder encoder) => Encoder = encoder;
        public IReplyEncoder Encoder { get; }

        public void Dispose()
        {
            // Marks this lease released atomically, so a second Dispose returns without lowering
            // the shared count again.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }
            lock (Sync)
            {
                // Only the release that brings the count to zero disposes the encoder; with two
                // leases, the first Dispose leaves the count at 1 and the encoder alive.
                if (--_leases != 0)
                {
                    return;
                }
                _encoder?.Dispose();
                _encoder = null;
            }
        }
    }
}

/// <summary>按 scope 区分的有界 LRU 本地缓存。</summary>
internal sealed class VectorReplyCache
{
    /// <summary>
    /// Capacity caps the number of entries, and MaximumBytes caps the file at 8,388,608 bytes on
    /// both read and write.
    /// </summary>
    internal const int Capacity = 512;
    internal const int MaximumBytes = 8 * 1024 * 1024;
    private readonly string? _path;
    private readonly Action<string>? _diagnostic;
    private readonly Dictionary<string, Entry> _entries;
    private bool _loaded;
    private bool _dirty;
    private bool _reportedError;

    public VectorReplyCache(string? directory, string scope, Action<string>? diagnostic)
    {
        _diagnostic = diagnostic;
        // A null directory turns off file persistence; otherwise the file name is the lowercase
        // hex SHA-256 of the scope, 64 characters, so the scope text never reaches the path
        // directly.
        _path = directory is null ? null : Path.Combine(directory, Hash(scope) + ".json");
        _entries = new(StringComparer.Ordinal);
    }

    internal static string Hash(string value) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    internal async Task LoadAsync(CancellationToken token)
    {
        // Loading runs once per instance, and with no path there is nothing to read, so the cache
        // simply starts empty.
        if (_loaded || _path is null)
        {
            _loaded = true;
            return;
        }
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }
            await using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read,
                16 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The size is checked before parsing, so an oversized file is rejected without being
            // deserialized.
            if (file.Length > MaximumBytes)
            {
                throw new InvalidDataException("缓存超过8MB上限");
            }
            var stored = await JsonSerializer.DeserializeAsync<Entry[]>(file, cancellationToken: token).ConfigureAwait(false) ?? [];
            var retained = new List<Entry>(Math.Min(Capacity, stored.Length));
            // Walks backwards from the end of the stored array and stops at Capacity, so the last
            // entries in the file are kept; a file with 600 entries keeps entries 88 through 599.
            for (var index = stored.Length - 1; index >= 0 && retained.Count < Capacity; index--)
            {
                var entry = stored[index];
                // One bad entry rejects the whole file. Each entry holds either a vector or a match
                // decision. Vectors must have unit length within 1e-3; for example, [0.6, 0.8] has
                // norm 1.
                if (entry.Key is null || (entry.Vector is null) == (entry.Match is null)
                    || entry.Vector is not null && (entry.Vector.Length == 0 || entry.Vector.Any(value => !float.IsFinite(value))
                    || Math.Abs(Math.Sqrt(entry.Vector.Sum(value => (double)value * value)) - 1) > 1e-3))
                {
                    throw new InvalidDataException("缓存条目版本、形状或范数无效");
                }
                retained.Add(entry with { Vector = (float[]?)entry.Vector?.Clone() });
            }
            // Reversing restores file order, so when a key appears twice the later entry
            // overwrites the earlier one.
            foreach (var entry in ((IEnumerable<Entry>)retained).Reverse())
            {
                _entries[entry.Key] = entry;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Any read or validation failure empties the cache and marks it dirty, so the next
            // flush replaces the rejected file.
            _entries.Clear();
            _dirty = true;
            Report(ex);
        }
        _loaded = true;
    }

    internal float[]? GetVector(string key) => Get(key)?.Vector;
    internal Decision? GetMatch(string key) => Get(key)?.Match;

    private Entry? Get(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            return null;
        }
        // Reading refreshes the entry's Used ticks, which makes eviction least-recently-used
        // rather than oldest-inserted.
        _entries[key] = entry with { Used = DateTime.UtcNow.Ticks };
        return entry;
    }

    internal void PutVector(string key, float[] vector) =>
        Put(new Entry(key, vector, null, DateTime.UtcNow.Ticks));
    internal void PutMatch(string key, Decision match) =>
        Put(new Entry(key, null, match, DateTime.UtcNow.Ticks));

    private void Put(Entry entry)
    {
        _entries[entry.Key] = entry;
        // Removes the entry with the smallest Used value, scanning all entries on each pass;
        // adding a new key to a full 512-entry cache removes one entry.
        while (_entries.Count > Capacity)
        {
            _entries.Remove(_entries.MinBy(pair => pair.Value.Used).Key);
        }
        _dirty = true;
    }

    internal async Task FlushAsync(CancellationToken token)
    {
        if (!_dirty || _path is null)
        {
            return;
        }
        string? temporary = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writes to a uniquely named temporary file beside the target and then moves it over
            // the target, so the target is replaced in one step instead of being left
            // half-written.
            temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(_entries.Values.ToArray());
            // An oversized snapshot is not written, _dirty stays true, and the error is reported.
            if (bytes.Length > MaximumBytes)
            {
                throw new InvalidDataException("缓存序列化超过8MB上限");
            }
            await File.WriteAllBytesAsync(temporary, bytes, token).ConfigureAwait(false);
            File.Move(temporary, _path, overwrite: true);
            // Cleared only after a successful move, so a failed flush is retried on the next call.
            _dirty = false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Report(ex);
        }
        finally
        {
            // After a successful move the temporary name no longer exists; deletion errors are
            // swallowed so cleanup cannot replace the flush outcome.
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    private void Report(Exception ex)
    {
        // Only the first failure of each instance reaches the diagnostic callback.
        if (_reportedError)
        {
            return;
        }
        _reportedError = true;
        _diagnostic?.Invoke("本地语义缓存不可用，改用有界内存缓存：" + ex.Message);
    }

    /// <summary>
    /// Decision records the chosen rule index, score, intent and reason; Entry carries exactly one
    /// of Vector or Match, as LoadAsync enforces, plus its last-used UTC ticks.
    /// </summary>
    internal sealed record Decision(int RuleIndex, double Score, string? Intent, string Reason);
    internal sealed record Entry(string Key, float[]? Vector, Decision? Match, long Used);
}
