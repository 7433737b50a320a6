/*
 * Keeps an ordered list of pinned folders and a capped most-recent-first list of folders in
 * memory, loaded once from a JSON file by the constructor. Each public mutation runs under one
 * lock, changes the lists, then rewrites the whole file through Save. LocatePinned takes an entry
 * under the lock, does filesystem and resolver I/O outside it, then finds the same entry again by
 * object identity before writing back. Load tolerates bad entries, records LastError and sets a
 * flag. Because of that flag, the next Save first copies the old file aside to ".corrupt".
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvobex.Core.Data;

/// <summary>置顶文件夹条目：路径 + 可选文件引用。位置即顺序，index 0 是第一位。</summary>
public sealed record PinnedFolder(string Path, byte[]? Reference);

/// <summary>置顶文件夹定位结果。</summary>
public enum PinnedLookupStatus
{
    /// <summary>未置顶；<see cref="PinnedLookup.Path"/> 是传入的原路径。</summary>
    NotPinned,
    /// <summary>
    /// The stored path still exists; Path is that stored path.
    /// </summary>
    Found,
    /// <summary>
    /// The stored path was gone, but the saved reference resolved to a live folder; Path is the new
    /// normalized location.
    /// </summary>
    Moved,
    /// <summary>
    /// Neither the stored path nor the reference led to a live folder; Path is the stored path and
    /// the entry is left unchanged.
    /// </summary>
    NotFound,
}

/// <summary>
/// Pairs a lookup status with a path; the path's meaning depends on the status.
/// </summary>
public readonly record struct PinnedLookup(PinnedLookupStatus Status, string Path);

/// <summary>
/// 快速访问状态仓库（置顶文件夹 + 最近文件夹），持久化到 JSON 文件。
/// </summary>
/// <remarks>
/// <para>
/// 路径规整（<see cref="NormalizeFolder"/>）在仓库内部完成，调用
/// <see cref="RecordRecent"/> 等方法时不用再规整。
/// </para>
/// <para>
/// 锁保护整个读改写序列。
/// </para>
/// <para>
/// 文件损坏时下次写入前先整体备份为 <c>.corrupt</c> 再从空重建，
/// <see cref="LastError"/> 供外壳弹一次性提示。
/// </para>
/// </remarks>
public sealed class BrowsingStateStore
{
    /// <summary>把路径规整为完整路径并去掉尾部分隔符；根目录保留完整的根前缀。</summary>
    public static string NormalizeFolder(string path)
    {
        // Relative input is resolved against the current directory, and empty input makes
        // GetFullPath throw. For example, "C:\Photos\" becomes "C:\Photos". "C:\" would trim to
        // "C:", which is shorter than its root "C:\", so the root is returned instead.
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        var trimmed = full.TrimEnd('\\', '/');
        return root is not null && trimmed.Length < root.Length ? root : trimmed;
    }

    /// <summary>路径比较不区分大小写。</summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Both sides are normalized on every call, so raw caller input matches stored paths; each
    /// comparison costs two GetFullPath calls.
    /// </summary>
    private static bool SamePath(string a, string b)
        => PathComparer.Equals(NormalizeFolder(a), NormalizeFolder(b));

    /// <summary>
    /// Written as the "version" field on every save.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// Cap applied both by RecordRecent and while loading.
    /// </summary>
    public const int MaxRecentFolders = 10;
    private readonly string filePath;
    /// <summary>
    /// Set by Load when it skips or fails to read data. Cleared by the first Save after it copies
    /// the old file to ".corrupt", so the backup happens at most once per load.
    /// </summary>
    private bool backupBeforeWrite;

    /// <summary>最近一次加载/保存失败原因（null = 正常）。外壳据此弹一次性警告。</summary>
    public string? LastError { get; private set; }

    private readonly object gate = new();
    private readonly List<PinnedFolder> pinned = new();
    private readonly List<string> recent = new();

    /// <summary>
    /// Load runs before the instance is returned. A missing file leaves both lists empty with no
    /// error.
    /// </summary>
    public BrowsingStateStore(string filePath)
    {
        this.filePath = filePath;
        Load();
    }

    public IReadOnlyList<PinnedFolder> PinnedFolders
    {
        get { lock (gate) return pinned.ToList(); }  // 快照：调用方枚举时锁已释放
    }

    public IReadOnlyList<string> RecentFolders
    {
        get { lock (gate) return recent.ToList(); }
    }

    public bool IsPinned(string folder)
    {
        lock (gate) return IndexOfPinned(folder) >= 0;
    }

    /// <summary>
    /// Linear scan using normalized comparison; callers must already hold gate.
    /// </summary>
    private int IndexOfPinned(string folder)
        => pinned.FindIndex(p => SamePath(p.Path, folder));

    /// <summary>尾部追加，返回 false 表示已存在。</summary>
    public bool Pin(string folder, byte[]? reference = null)
    {
        lock (gate)
        {
            // The duplicate test is normalized and case-insensitive. The path is stored
            // normalized, and the reference is kept exactly as passed.
            if (IndexOfPinned(folder) >= 0) return false;
            pinned.Add(new PinnedFolder(NormalizeFolder(folder), reference));
            Save();
            return true;
        }
    }

    public bool Unpin(string folder)
    {
        lock (gate)
        {
            var i = IndexOfPinned(folder);
            if (i < 0) return false;
            pinned.RemoveAt(i);
            Save();
            return true;
        }
    }

    /// <summary>与相隔 <paramref name="offset"/> 位的条目交换位置，顺序即存储顺序。</summary>
    public bool MovePinned(string folder, int offset)
    {
        lock (gate)
        {
            var i = IndexOfPinned(folder);
            // This is a swap, not a shift. With [A, B, C], MovePinned(A, 2) gives [C, B, A].
            // Out-of-range targets, unknown folders and offset 0 return false without saving.
            var j = i + offset;
            if (i < 0 || j < 0 || j >= pinned.Count || offset == 0) return false;
            (pinned[i], pinned[j]) = (pinned[j], pinned[i]);
            Save();
            return true;
        }
    }

    /// <summary>拖放重排：把 <paramref name="folder"/> 从原位置摘下，再插到
    /// <paramref name="target"/> 原来所在的 index。</summary>
    public bool MovePinnedOnto(string folder, string target)
    {
        lock (gate)
        {
            var i = IndexOfPinned(folder);
            var onto = IndexOfPinned(target);
            if (i < 0 || onto < 0 || i == onto) return false;
            var item = pinned[i];
            pinned.RemoveAt(i);
            // Moving down lands after the target, and moving up lands before it. With [A, B, C,
            // D], moving A onto C removes A, then inserts it at 2, giving [B, C, A, D]. Moving D
            // onto B gives [A, D, B, C].
            pinned.Insert(Math.Min(onto, pinned.Count), item);
            Save();
            return true;
        }
    }

    /// <summary>整体重排：新顺序必须恰好是当前集合的一个排列
    /// （不能加项、减项或重复）。</summary>
    public bool SetPinnedOrder(IReadOnlyList<string> newOrder)
    {
        lock (gate)
        {
            // Equal counts plus one distinct match per name make the result a permutation. Two
            // names that normalize to the same folder hit the same index and fail. The list is
            // untouched until every name has matched, so any failure leaves order and references
            // as they were.
            if (newOrder.Count != pinned.Count) return false;
            var reordered = new List<PinnedFolder>(pinned.Count);
            var used = new HashSet<int>();
            foreach (var p in newOrder)
            {
                var i = IndexOfPinned(p);
                if (i < 0 || !used.Add(i)) return false;
                reordered.Add(pinned[i]);
            }
            pinned.Clear();
            pinned.AddRange(reordered);
            Save();
            return true;
        }
    }

    /// <summary>定位置顶文件夹：原路径可达即直接返回（缺引用时顺便补上）；否则用保存的
    /// 文件引用解析；解析成功就把新路径和新引用写回去——下次直接命中。</summary>
    /// <param name="directoryExists">可注入的存在性检查，默认
    /// <see cref="Directory.Exists(string?)"/>。</param>
    public PinnedLookup LocatePinned(
        string folder,
        IFileReferenceResolver? resolver,
        Func<string, bool>? directoryExists = null)
    {
        directoryExists ??= Directory.Exists;
        PinnedFolder entry;
        lock (gate)
        {
            var i = IndexOfPinned(folder);
            // Returns the caller's path as given, without normalizing it.
            if (i < 0) return new(PinnedLookupStatus.NotPinned, folder);
            entry = pinned[i];
        }                                                 // 锁外做 I/O，保存时重查
        if (SafeExists(directoryExists, entry.Path))
        {
            // A missing reference is filled in through ReplacePinned, which skips the write if the
            // entry was replaced or removed while the lock was released.
            if (entry.Reference is null && resolver is not null
                && SafeCreate(resolver, entry.Path) is { } created)
                ReplacePinned(entry, entry with { Reference = created });
            return new(PinnedLookupStatus.Found, entry.Path);
        }
        // 查引用：解析出的路径若在回收站里，视为已删除。
        string? located = null;
        if (entry.Reference is { } reference && resolver is not null)
        {
            // A resolver that throws is treated the same as one that finds nothing.
            try { located = resolver.Resolve(reference); } catch { located = null; }
            if (located is not null
                && (AlbumLoader.IsInRecycleBin(located) || !SafeExists(directoryExists, located)))
                located = null;
        }
        // NotFound keeps the old entry, so a folder that comes back later is found again by its
        // path.
        if (located is null) return new(PinnedLookupStatus.NotFound, entry.Path);

        located = NormalizeFolder(located);
        lock (gate)
        {
            var i = pinned.FindIndex(p => ReferenceEquals(p, entry));  // 让出锁期间可能变过
            // If the entry disappeared meanwhile, nothing is saved, but Moved with the located
            // path is still returned. When no fresh reference can be made, the old one is kept.
            if (i >= 0)
            {
                // 目标已另外置顶时摘旧行，而非覆盖目标行。
                if (IndexOfPinned(located) >= 0)
                    pinned.RemoveAt(i);
                else
                    pinned[i] = new(located,
                        (resolver is not null ? SafeCreate(resolver, located) : null) ?? entry.Reference);
                Save();
            }
        }
        return new(PinnedLookupStatus.Moved, located);
    }

    /// <summary>把置顶表里所有指向 <paramref name="from"/> 的条目改指 <paramref name="to"/>
    /// （它自己与其下各级子孙，路径前缀对齐）。</summary>
    public int UpdatePinnedPath(string from, string to)
    {
        // Example: with from "D:\Pics" and to "E:\Art", "D:\Pics" becomes "E:\Art" and
        // "D:\Pics\Trips" becomes "E:\Art\Trips". "D:\Pictures" is untouched, because the prefix
        // ends in a separator.
        var oldRoot = NormalizeFolder(from);
        var newRoot = NormalizeFolder(to);
        // The comparison is ordinal, so a rename that only changes case still proceeds and
        // rewrites the stored casing.
        if (oldRoot == newRoot) return 0;  // 同一路径，无需改动
        // A drive root such as "C:\" already ends in a separator and must not get a second one.
        var oldPrefix = oldRoot.EndsWith('\\')
            ? oldRoot : oldRoot + "\\";

        lock (gate)
        {
            var updated = 0;
            // Walking backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (var i = pinned.Count - 1; i >= 0; i--)
            {
                var p = pinned[i].Path;
                string? next;
                if (PathComparer.Equals(p, oldRoot))
                    next = newRoot;
                else if (p.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase))
                    next = Path.Combine(newRoot, p[oldPrefix.Length..]);
                else
                    next = null;
                if (next is null) continue;
                // 新目标路径已有其它置顶条目时删旧而非覆盖。
                if (pinned.Where((q, j) => j != i)
                        .Any(q => PathComparer.Equals(q.Path, next)))
                    pinned.RemoveAt(i);
                else
                    pinned[i] = pinned[i] with { Path = next };
                // Counts removed entries as well as rewritten ones; any nonzero count triggers a
                // save.
                updated++;
            }
            if (updated > 0) Save();
            return updated;
        }
    }

    /// <summary>
    /// Locates the entry by object identity, so it does nothing if another call already replaced or
    /// removed it.
    /// </summary>
    private void ReplacePinned(PinnedFolder old, PinnedFolder updated)
    {
        lock (gate)
        {
            var i = pinned.FindIndex(p => ReferenceEquals(p, old));
            if (i < 0) return;
            pinned[i] = updated;
            Save();
        }
    }

    /// <summary>
    /// An injected check that throws counts as "does not exist".
    /// </summary>
    private static bool SafeExists(Func<string, bool> exists, string path)
    { try { return exists(path); } catch { return false; } }

    /// <summary>取新引用，失败返回 null——定位本身不能因为无法取新引用而失败。</summary>
    private static byte[]? SafeCreate(IFileReferenceResolver resolver, string path)
    { try { return resolver.CreateReference(path); } catch { return null; } }

    /// <summary>把文件夹提到最近文件夹列表头部（去重，截断到 <see cref="MaxRecentFolders"/>）。</summary>
    public void RecordRecent(string folder)
    {
        // 先规整，再判重：`/tmp` 与 `/tmp/` 是同一文件夹。
        var path = NormalizeFolder(folder);
        // Example: with [A, B, C], recording B gives [B, A, C]. An eleventh distinct folder pushes
        // the last one out. The file is saved even when the folder was already first.
        lock (gate)
        {
            recent.RemoveAll(p => PathComparer.Equals(p, path));
            recent.Insert(0, path);
            if (recent.Count > MaxRecentFolders)
                recent.RemoveRange(MaxRecentFolders, recent.Count - MaxRecentFolders);
            Save();
        }
    }

    /// <summary>从最近文件夹列表移除一项（"从最近列表移除"）。</summary>
    public bool RemoveRecent(string folder)
    {
        lock (gate)
        {
            // Normalizes the stored side as well, so any spelling of the same folder removes it.
            if (recent.RemoveAll(p => SamePath(p, folder)) == 0) return false;
            Save();
            return true;
        }
    }

    public void ClearRecent()
    {
        lock (gate)
        {
            // An already-empty list causes no file write.
            if (recent.Count == 0) return;
            recent.Clear();
            Save();
        }
    }

    /// <summary>
    /// Called only from the constructor, before other threads can reach the instance, so it takes
    /// no lock.
    /// </summary>
    private void Load()
    {
        JsonObject? root;
        try
        {
            if (!File.Exists(filePath)) return;
            root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
        }
        catch (Exception e)
        {
            LastError = $"read: {e.Message}";
            backupBeforeWrite = true;
            return;
        }
        // Valid JSON that is not an object, such as an array, is treated like unreadable content.
        if (root is null) { LastError = "read: not a JSON object"; backupBeforeWrite = true; return; }
        var skipped = 0;
        if (root["pinned"] is JsonArray pins)
            foreach (var node in pins)
            {
                try
                {
                    // A missing or empty path counts as skipped. Invalid base64 in "ref" throws
                    // FormatException and is also counted as skipped.
                    if (node is not JsonObject o || Str(o, "path") is not { Length: > 0 } p) { skipped++; continue; }
                    var r = Str(o, "ref");
                    var bytes = r is { Length: > 0 } ? Convert.FromBase64String(r) : null;
                    var normalized = NormalizeFolder(p);
                    // A duplicate after normalization is dropped silently; it is not counted as a
                    // bad entry.
                    if (pinned.Any(x => PathComparer.Equals(x.Path, normalized))) continue;
                    pinned.Add(new PinnedFolder(normalized, bytes));
                }
                catch { skipped++; }
            }
        if (root["recent"] is JsonArray rs)
            foreach (var node in rs)
            {
                try
                {
                    if (node is not JsonValue v || !v.TryGetValue<string>(out var p) || p.Length == 0) { skipped++; continue; }
                    // 规整后按规整键去重（`/tmp` 与 `/tmp/` 只留一份），再按上限截断
                    var normalized = NormalizeFolder(p);
                    // Duplicates and entries past the cap are ignored without being counted as
                    // skipped.
                    if (recent.Count < MaxRecentFolders
                        && !recent.Any(x => PathComparer.Equals(x, normalized)))
                        recent.Add(normalized);
                }
                catch { skipped++; }
            }
        // Any skipped entry also schedules the ".corrupt" backup, so the original file is
        // preserved before the cleaned lists overwrite it.
        if (skipped > 0) { LastError = $"read: skipped {skipped} bad entries"; backupBeforeWrite = true; }
    }

    /// <summary>
    /// Yields null for a missing property or a non-string value.
    /// </summary>
    private static string? Str(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Callers hold gate. The whole state is serialized each time, so file order always matches
    /// list order.
    /// </summary>
    private void Save()
    {
        var pins = new JsonArray();
        foreach (var p in pinned)
        {
            var o = new JsonObject { ["path"] = p.Path };
            if (p.Reference is not null) o["ref"] = Convert.ToBase64String(p.Reference);
            pins.Add(o);
        }
        var rs = new JsonArray();
        foreach (var p in recent) rs.Add(p);
        var root = new JsonObject { ["version"] = CurrentVersion, ["pinned"] = pins, ["recent"] = rs };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            if (backupBeforeWrite)
            {
                // The flag is cleared even when no file existed to copy.
                if (File.Exists(filePath)) File.Copy(filePath, filePath + ".corrupt", overwrite: true);
                backupBeforeWrite = false;
            }
            var tmp = filePath + ".tmp";
            // Writing to ".tmp" and then moving it over the target means a failed write leaves the
            // previous file in place.
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, filePath, overwrite: true);
            // A successful save also clears any error left by Load, so the shell must read
            // LastError before the first mutation.
            LastError = null;
        }
        catch (Exception e) { LastError = $"write: {e.Message}"; }
    }
}
