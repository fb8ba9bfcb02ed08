/*
 * Captures a reduced, redacted HTML snapshot of a Playwright page when an interaction fails, and
 * keeps a small rolling set of these as gzip-compressed JSON files under the app's diagnostics
 * folder. CaptureAsync runs a browser-side script and passes the result to SaveLocked, which Save
 * also uses; Read returns the newest snapshots. One static semaphore serialises every capture,
 * save and read across all instances. Each of these calls Prepare first, so the directory exists
 * and week-old files are gone. A file name joins a 20-hex-character key from scope and reason with
 * a hash of the redacted HTML.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Playwright;
using DouyinInteraction.Core.Configuration;

namespace DouyinInteraction.Core.Diagnostics;

internal sealed class PageFailureEvidence
{
    /// <summary>
    /// Truncated is the script's flag that a node, depth or size budget cut the HTML short; Url has
    /// no query or fragment when it comes from CaptureAsync.
    /// </summary>
    internal sealed record Snapshot(DateTimeOffset CapturedAt, string Scope, string Reason, string Url, string Html, bool Truncated);

    /// <summary>
    /// After each save, the eviction in SaveLocked leaves at most this many files, and Read returns
    /// no more than this many.
    /// </summary>
    internal const int MaxSnapshots = 8;
    /// <summary>
    /// Limit on the uncompressed JSON of one snapshot, 524,288 bytes, checked both when writing and
    /// when reading back.
    /// </summary>
    internal const int MaxBytes = 512 * 1024;
    /// <summary>
    /// A scope and reason pair saved within this window is not captured or saved again.
    /// </summary>
    internal static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Static, so the one-holder limit applies across every instance in the process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly string _directory;

    /// <summary>
    /// Serialises the page to a stripped-down HTML string. Scripts, frames and similar tags are
    /// dropped, and only listed attributes with short plain values are kept. Text becomes a
    /// placeholder unless it exactly matches a known control label. Each element gets its rounded
    /// box plus its display, visibility and pointer-events. Up to six visible input, product or
    /// ordinal controls are written first in a priority section. The node counter and the
    /// 150,000-character budget are shared, so the full document walk afterwards gets only what is
    /// left. The leading CSP meta blocks loads when the output is opened.
    /// </summary>
    internal const string CaptureScript = """
() => {
  let count = 0, size = 0, truncated = false;
  const allowed = new Set(['class','id','role','type','contenteditable','disabled','readonly','aria-disabled','aria-hidden']);
  const ui = /^(?:发送|发布|讲解|取消讲解|讲解中|登录|扫码登录|需先登录，才能开始聊天|继续看播|发表评论|评论|聊天|直播已结束|你已被禁言)$/;
  const esc = s => s.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/"/g,'&quot;');
  const parts = ['<!doctype html><meta charset="utf-8"><meta http-equiv="Content-Security-Policy" content="default-src &apos;none&apos;; style-src &apos;none&apos;">'];
  const add = s => { if(size + s.length > 150000) { truncated = true; return false; } parts.push(s); size += s.length; return true; };
  const visit = (node, depth) => {
    if (++count > 4000 || depth > 50 || size > 149000) { truncated = true; return; }
    if (node.nodeType === 3) { const t = node.textContent.trim(); if(t) add(ui.test(t) ? esc(t) : '[text omitted]'); return; }
    if (node.nodeType !== 1) return;
    const tag = node.localName;
    if (['script','style','noscript','template','iframe','object','embed','link','base','meta'].includes(tag)) return;
    let opening = '<' + tag;
    for (const attr of node.attributes) {
      if (!allowed.has(attr.name)) continue;
      const value = attr.value;
      if (value.length <= 200 && /^[\w\s:.-]*$/.test(value)) opening += ' ' + attr.name + '="' + esc(value) + '"';
    }
    // Ordinals are structural; all other input values and contenteditable text are excluded.
    if (tag === 'input' && node.closest('[class*="indexWrapper"]') && /^[1-9]\d{0,3}$/.test(node.value)) opening += ' data-diagnostic-ordinal="' + node.value + '"';
    const r = node.getBoundingClientRect(), s = getComputedStyle(node);
    opening += ' data-diagnostic-layout="' + [r.x,r.y,r.width,r.height].map(Math.round).join(',') + ';' + s.display + ';' + s.visibility + ';' + s.pointerEvents + '"';
    if (!add(opening + '>')) return;
    if (node.isContentEditable || ['textarea','select'].includes(tag)) add('[editable content omitted]');
    else for (const child of node.childNodes) { if (count > 4000 || size > 149000) {truncated=true; break;} visit(child, depth+1); }
    add('</' + tag + '>');
  };
  // Preserve the problem controls first; a long chat/product list must not consume their budget.
  const priority = new Set();
  for (const el of document.querySelectorAll('.webcast-chatroom___input-container,[contenteditable],textarea,.rpa_lc__live-goods__goods-item,[class*="indexWrapper"]')) {
    const r = el.getBoundingClientRect();
    if (r.width > 0 && r.height > 0) priority.add(el.closest('.webcast-chatroom___input-container,.rpa_lc__live-goods__goods-item') || el.parentElement || el);
    if (priority.size >= 6) break;
  }
  add('<section data-diagnostic-priority="controls">');
  for (const el of priority) visit(el, 0);
  add('</section>');
  visit(document.documentElement, 0);
  return { html: parts.join(''), truncated };
}
""";

    public PageFailureEvidence(AppPaths paths)
    {
        // Snapshots live in diagnostics/page-evidence under the app's base directory.
        _directory = Path.Combine(paths.BaseDirectory, "diagnostics", "page-evidence");
    }

    internal async Task CaptureAsync(IPage page, string scope, string reason)
    {
        // File, evaluation and JSON failures of the kinds caught below are swallowed, so a capture
        // that fails for those reasons leaves the caller unaffected.
        try
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            Prepare();
            // For example, scope "chat" and reason "send" hash the string "chat|send", and the
            // first 20 lowercase hex characters become the file prefix.
            var key = Hash(scope + "|" + reason)[..20];
            // Checking the cooldown before running the script means a repeated failure costs no
            // page evaluation; SaveLocked checks it again against the capture time.
            if (Files().Any(f => f.Name.StartsWith(key + "-", StringComparison.Ordinal) && DateTime.UtcNow - f.LastWriteTimeUtc < Cooldown)) return;
            var result = await page.EvaluateAsync<JsonElement>(CaptureScript).ConfigureAwait(false);
            // The script returns an object with html and truncated; each is read back from its raw
            // JSON text, and a null html becomes an empty string.
            var html = JsonSerializer.Deserialize<string>(result.GetProperty("html").GetRawText()) ?? "";
            // The URL is cut at the first ? or #, so query strings and fragments are not stored.
            SaveLocked(new Snapshot(DateTimeOffset.UtcNow, scope, reason, page.Url.Split(['?', '#'])[0], html, JsonSerializer.Deserialize<bool>(result.GetProperty("truncated").GetRawText())), key);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException) { }
        finally { if (Gate.CurrentCount == 0) Gate.Release(); }
    }

    /// <summary>
    /// Stores an already built snapshot and returns false when SaveLocked skips it; unlike
    /// CaptureAsync, it lets exceptions reach the caller.
    /// </summary>
    internal bool Save(Snapshot snapshot)
    {
        Gate.Wait();
        try
        {
            Prepare();
            return SaveLocked(snapshot, Hash(snapshot.Scope + "|" + snapshot.Reason)[..20]);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Expects the gate to be held and Prepare to have run.
    /// </summary>
    private bool SaveLocked(Snapshot snapshot, string prefix)
    {
        var existing = Files();
        // The cooldown here is measured from the snapshot's CapturedAt, not from the current time.
        if (existing.Any(f => f.Name.StartsWith(prefix + "-", StringComparison.Ordinal) && snapshot.CapturedAt.UtcDateTime - f.LastWriteTimeUtc < Cooldown)) return false;
        // Redaction comes before hashing, so both the content hash and the stored HTML come from
        // redacted text.
        var redacted = DiagnosticRedactor.Redact(snapshot.Html);
        var hash = Hash(redacted);
        // Identical redacted content is stored only once, whatever its prefix.
        if (existing.Any(f => f.Name.Contains("-" + hash + ".json.gz", StringComparison.Ordinal))) return false;
        var redactedBytes = JsonSerializer.SerializeToUtf8Bytes(snapshot with { Html = redacted });
        if (redactedBytes.Length > MaxBytes) return false;
        // Keeps the newest seven existing files and deletes the rest, so after the write below at
        // most eight remain; with ten files, three are deleted.
        foreach (var old in existing.OrderByDescending(f => f.LastWriteTimeUtc).Skip(MaxSnapshots - 1)) old.Delete();
        var path = Path.Combine(_directory, prefix + "-" + hash + ".json.gz");
        // CreateNew throws IOException if the path already exists, rather than overwriting it.
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            gzip.Write(redactedBytes);
        // Stamping the file with the capture time lets the cooldown and age checks, which read
        // LastWriteTimeUtc, measure from when the snapshot was taken.
        File.SetLastWriteTimeUtc(path, snapshot.CapturedAt.UtcDateTime);
        return true;
    }

    internal IReadOnlyList<(string Name, Snapshot Snapshot)> Read()
    {
        Gate.Wait();
        try
        {
            Prepare();
            var values = new List<(string, Snapshot)>();
            // Newest first, at most MaxSnapshots files.
            foreach (var file in Files().OrderByDescending(f => f.LastWriteTimeUtc).Take(MaxSnapshots))
            {
                // A file that cannot be opened, decompressed or parsed is skipped, and the rest
                // are still returned.
                try
                {
                    using var stream = file.OpenRead();
                    using var gzip = new GZipStream(stream, CompressionMode.Decompress);
                    using var raw = new MemoryStream();
                    var buffer = new byte[8192];
                    int n;
                    while ((n = gzip.Read(buffer)) > 0)
                    {
                        raw.Write(buffer, 0, n);
                        // Decompression stops once the output passes MaxBytes, so an oversized
                        // file is read only a little past the limit and then skipped.
                        if (raw.Length > MaxBytes) break;
                    }
                    // Name[..^8] drops the ".json.gz" extension, leaving prefix-hash.
                    if (raw.Length <= MaxBytes && JsonSerializer.Deserialize<Snapshot>(raw.ToArray()) is { } s) values.Add((file.Name[..^8], s));
                }
                catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException) { }
            }
            return values;
        }
        finally { Gate.Release(); }
    }

    private void Prepare()
    {
        // Walks from the evidence directory up through every parent and throws if any existing one
        // is a reparse point, so files are not written or deleted through a link.
        for (var d = new DirectoryInfo(_directory); d is not null; d = d.Parent)
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Evidence directory must not be a link.");
        Directory.CreateDirectory(_directory);
        // Files older than seven days are deleted on every call, apart from the count limit.
        foreach (var old in Files().Where(static f => DateTime.UtcNow - f.LastWriteTimeUtc > TimeSpan.FromDays(7))) old.Delete();
    }

    /// <summary>
    /// Lists only *.json.gz files that are not reparse points, so deletes and reads skip links.
    /// </summary>
    private FileInfo[] Files() => new DirectoryInfo(_directory).GetFiles("*.json.gz").Where(static f => !f.Attributes.HasFlag(FileAttributes.ReparsePoint)).ToArray();
    /// <summary>
    /// Gives the 64-character lowercase hex SHA-256 of the string's UTF-8 bytes.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
