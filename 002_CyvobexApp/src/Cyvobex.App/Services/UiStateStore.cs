/*
 * Holds machine-written UI state as a key to JSON value map in memory, loaded once from a file and
 * written back whole. Load copies the file's top-level properties, and the typed getters return
 * null when a key is missing or holds another type. Each Set updates the map and re-arms one
 * shared 500 ms one-shot timer, so a burst of writes becomes a single Flush. Flush snapshots the
 * map in key order and writes it through a temporary file; errors go only to LastError and the
 * log.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvobex.App.Services;

/// <summary>
/// 运行时窗口/会话状态（窗口原生态/保活恢复等）,独立于面向用户的 settings.json。
/// 这份文件机器自动写回,不存在「用户一次性配置、程序只读」的不变量:
/// 它持久化什么形状,下次启动就读到什么形状。
/// </summary>
public sealed class UiStateStore
{
    private readonly string filePath;
    private readonly Dictionary<string, JsonNode?> values = new(StringComparer.Ordinal);
    /// <summary>
    /// gate guards values and saveTimer; writeGate serializes whole Flush calls, and Flush takes
    /// gate inside writeGate, never the reverse.
    /// </summary>
    private readonly object gate = new();
    private readonly object writeGate = new();
    private System.Threading.Timer? saveTimer;

    private UiStateStore(string filePath)
    {
        this.filePath = filePath;
    }

    /// <summary>读状态文件。损坏/缺失时视为空状态: 窗口状态丢了下次重建,影响范围止于该文件。</summary>
    public static UiStateStore Load(string filePath)
    {
        var store = new UiStateStore(filePath);
        try
        {
            // A root that parses but is not an object leaves the store empty without setting
            // LastError.
            if (File.Exists(filePath) && JsonNode.Parse(File.ReadAllText(filePath)) is JsonObject root)
            {
                foreach (var prop in root)
                    store.values[prop.Key] = prop.Value?.DeepClone();
            }
        }
        catch (Exception e)
        {
            store.LastError = "read: " + e.Message;
            AppLog.Warn("ui-state", $"{filePath}: {store.LastError}");
        }
        return store;
    }

    public string? LastError { get; private set; }

    /// <summary>读字符串状态值。类型不符或键缺失均当作缺失处理。</summary>
    public string? GetString(string key)
    {
        lock (gate)
            return values.TryGetValue(key, out var node)
                && node is JsonValue json
                && json.TryGetValue<string>(out var value)
                    ? value
                    : null;
    }

    /// <summary>读浮点状态值。非有限值（NaN/Infinity）按缺失处理。</summary>
    public double? GetDouble(string key)
    {
        lock (gate)
            return values.TryGetValue(key, out var node)
                && node is JsonValue json
                && json.TryGetValue<double>(out var value)
                && double.IsFinite(value)
                    ? value
                    : null;
    }

    /// <summary>读布尔状态值。类型不符或键缺失均当作缺失处理。</summary>
    public bool? GetBool(string key)
    {
        lock (gate)
            return values.TryGetValue(key, out var node)
                && node is JsonValue json
                && json.TryGetValue<bool>(out var value)
                    ? value
                    : null;
    }

    /// <summary>写字符串,触发一次异步刷盘;null 删除该键。</summary>
    public void Set(string key, string? value)
    {
        // A null string removes the key instead of storing a JSON null, so GetString then reports
        // it missing.
        SetNode(key, value is null ? null : JsonValue.Create(value));
    }

    /// <summary>写浮点,触发一次异步刷盘。</summary>
    public void Set(string key, double value)
    {
        SetNode(key, JsonValue.Create(value));
    }

    /// <summary>写布尔,触发一次异步刷盘。</summary>
    public void Set(string key, bool value)
    {
        SetNode(key, JsonValue.Create(value));
    }

    private void SetNode(string key, JsonNode? node)
    {
        lock (gate)
        {
            if (node is null)
                values.Remove(key);
            else
                values[key] = node;
            // Created without a due time, so it stays idle until the Change below.
            saveTimer ??= new System.Threading.Timer(_ => Flush());
            // Each call restarts the countdown: three Sets 200 ms apart give one Flush about 500
            // ms after the last, and the infinite period keeps it one-shot.
            saveTimer.Change(dueTime: 500, period: System.Threading.Timeout.Infinite);
        }
    }

    /// <summary>立即写盘。失败写入日志并记录 LastError,进程不受影响。</summary>
    public void Flush()
    {
        // 取快照与写盘同在 writeGate 内:两次刷盘并发时,后取的快照必定后写。
        lock (writeGate)
        {
            string json;
            lock (gate)
            {
                // 按键排序写出,便于人工查看与编辑;"version" 由写出方自己维护。
                var root = new JsonObject { ["version"] = 1 };
                foreach (var pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (pair.Key != "version")
                        root[pair.Key] = pair.Value?.DeepClone();
                }

                json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                var temporaryPath = filePath + ".tmp";
                // Writing the temporary file first and moving it over the target means a failed
                // write leaves the previous file rather than a truncated one.
                File.WriteAllText(temporaryPath, json);
                File.Move(temporaryPath, filePath, overwrite: true);
                // A successful write clears any earlier read or write error.
                LastError = null;
            }
            catch (Exception e)
            {
                LastError = "write: " + e.Message;
                AppLog.Warn("ui-state", $"{filePath}: {LastError}");
            }
        }
    }
}
