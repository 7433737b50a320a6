/*
 * Holds the current license and Pro trial state and decides whether Pro features are on. The
 * constructor loads the JSON file, then verifies the stored code. Activate, Remove and
 * RunCheckAsync change state under gate and persist it with Save, and Changed is raised after the
 * lock is released. A code revoked online is remembered in revokedCode even after it is removed;
 * this keeps the trial restricted and makes a later activation of the same code start out revoked
 * until an online check clears it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvobex.Core.Licensing;

/// <summary>
/// 当前的授权，以及它是不是还算数。
/// </summary>
public sealed class LicenseManager
{
    // 内置的停用序列号名单：名单里的码不会被激活，也不发起在线校验。
    public static readonly IReadOnlySet<uint> RevokedSerials = new HashSet<uint>();

    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(7);

    /// <summary>当前已保存的授权；没有授权时为 null。</summary>
    public LicenseCode? License { get; private set; }

    /// <summary>本机持有一枚验签通过且未被停用的授权码。</summary>
    public bool IsLicensedPro => License != null && !IsRevoked;

    /// <summary>当前是否允许使用 Pro 功能：已激活，或试用中且未受限。</summary>
    public bool IsPro => IsLicensedPro || (!IsTrialRestricted && (trial?.Phase(clock()) is ProTrialPhase.Active));

    /// <summary>
    /// Stays true after a revoked code is removed, because revokedCode outlives the license, so
    /// removing a revoked code does not reopen the trial.
    /// </summary>
    public bool IsTrialRestricted => IsRevoked || revokedCode != null;

    public ProTrialPhase TrialPhase => trial?.Phase(clock()) ?? ProTrialPhase.Expired;

    public TimeSpan TrialRemaining => trial?.Remaining(clock()) ?? TimeSpan.Zero;

    public DateTimeOffset? TrialEndsAt => trial?.EndsAt;

    /// <summary>
    /// Requires no license at all, not just no valid one: a stored license that is revoked still
    /// blocks the trial.
    /// </summary>
    public bool CanStartTrial => trial != null
        && License == null
        && !IsTrialRestricted
        && trial.Phase(clock()) == ProTrialPhase.NotStarted;

    public bool IsTrialActive => !IsLicensedPro
        && !IsTrialRestricted
        && TrialPhase == ProTrialPhase.Active;

    /// <summary>本机持有的激活码被发行停用了。码本身没坏，降回免费版。</summary>
    public bool IsRevoked { get; private set; }

    /// <summary>上一次确认它还算数的时间。</summary>
    public DateTimeOffset? LastCheck => lastCheck;

    public string? LastError { get; private set; }

    /// <summary>授权状态变了；UI 据此刷新。可能来自任意线程。</summary>
    public event Action? Changed;

    private readonly object gate = new();
    private readonly string file;
    private readonly Func<string, CancellationToken, Task<(LicenseCheckResult, string)>> check;
    private readonly Func<DateTimeOffset> clock;
    private readonly IReadOnlyDictionary<byte, string> publicKeys;
    private readonly Action<string> log;
    private readonly ProTrial? trial;
    /// <summary>
    /// Holds the last phase published through Changed; RefreshTrial compares against it so the
    /// event fires only when the phase really changes.
    /// </summary>
    private ProTrialPhase lastTrialPhase;

    /// <summary>
    /// storedCode keeps the saved text even when it fails verification at launch, so the next Save
    /// writes it back unchanged.
    /// </summary>
    private string? storedCode;
    private string? revokedCode;
    private DateTimeOffset? lastCheck;

    /// <param name="file">授权文件；不存在时即免费版。</param>
    /// <param name="check">发行端校验，传入码面原文，返回 (结果, 说明)。</param>
    public LicenseManager(
        string file,
        Func<string, CancellationToken, Task<(LicenseCheckResult, string)>> check,
        Func<DateTimeOffset>? clock = null,
        IReadOnlyDictionary<byte, string>? publicKeys = null,
        Action<string>? log = null,
        ProTrial? trial = null)
    {
        this.trial = trial;
        this.file = file;
        this.check = check;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.publicKeys = publicKeys ?? LicenseCode.ProductionPublicKeys;
        this.log = log ?? (_ => { });

        Load();
        lastTrialPhase = trial?.Phase(this.clock()) ?? ProTrialPhase.NotStarted;
        if (storedCode != null)
        {
            if (LicenseCode.TryParse(storedCode, this.publicKeys, out var code, out var error))
            {
                License = code;
                // Revoked if its serial is on the built-in list or it equals the code remembered
                // as revoked online.
                IsRevoked = RevokedSerials.Contains(code!.Serial) || revokedCode == code.Canonical;
                this.log($"launch: license serial {code.SerialText}, revoked={IsRevoked}");
            }
            else
            {
                // A stored code that fails verification, for example one signed by a key missing
                // from publicKeys, leaves License null, so the app runs as free.
                this.log($"launch: stored license failed verification: {error}");
            }
        }
    }

    /// <summary>
    /// 接收一枚授权码：本地验签、查内置停用名单，落盘，然后在后台发起一次在线复核。
    /// </summary>
    /// <returns>码不对或已停用时返回原因；成功时为 null（但仍可能随后被在线复核判定撤销）。</returns>
    public ActivationError? Activate(string raw)
    {
        if (!LicenseCode.TryParse(raw, publicKeys, out var code, out var error))
        {
            var e = error switch
            {
                LicenseCodeError.Unsupported => ActivationError.Unsupported,
                LicenseCodeError.BadSignature => ActivationError.BadSignature,
                _ => ActivationError.Malformed,
            };
            return e;
        }

        // Blacklisted serials are refused before anything is stored, and no online check is
        // started for them.
        if (RevokedSerials.Contains(code!.Serial))
        {
            log("activation rejected: serial " + code.SerialText + " is in the built-in blacklist");
            return ActivationError.Revoked;
        }

        lock (gate)
        {
            storedCode = code.Canonical;
            License = code;
            // Matching on Canonical means the same code typed with other spacing or case is still
            // recognised as the revoked one.
            if (revokedCode == code.Canonical)
            {
                // 曾被撤销的同一枚码：先记成撤销，等在线复核再说。
                IsRevoked = true;
                Save();
                log("activation: serial " + code.SerialText + " was revoked before, re-checking");
            }
            else
            {
                IsRevoked = false;
                // Clearing lastCheck makes IsCheckDue return true at once for a fresh activation.
                lastCheck = null;
                Save();
                log("activation ok: serial " + code.SerialText);
            }
        }

        // Read after the lock, so the caller learns that a known-revoked code was stored but still
        // gives no Pro.
        ActivationError? result = IsRevoked ? ActivationError.Revoked : null;
        Changed?.Invoke();
        // Not awaited: the check's result and any Changed event arrive later, possibly on another
        // thread.
        _ = RunCheckAsync(CancellationToken.None);
        return result;
    }

    /// <summary>删除本机的授权，回到免费版（换机、转借前做）。</summary>
    public void Remove()
    {
        lock (gate)
        {
            // The revoked code is remembered before the license is cleared, so the trial stays
            // restricted after removal.
            if (IsRevoked && License is { } code)
            {
                revokedCode = code.Canonical;
            }

            storedCode = null;
            lastCheck = null;
            License = null;
            IsRevoked = false;
            Save();
        }

        log("license removed");
        Changed?.Invoke();
    }

    /// <summary>开始 Pro 试用。未激活、未停用且尚未开始时有效；重复调用不重开。</summary>
    public bool StartTrial()
    {
        if (!CanStartTrial || trial == null)
        {
            return false;
        }

        var now = clock();
        if (!trial.Start(now))
        {
            return false;
        }

        // Set directly, so the next RefreshTrial does not announce the same start a second time.
        lastTrialPhase = ProTrialPhase.Active;
        log($"pro trial started, ends {trial.EndsAt:O}");
        Changed?.Invoke();
        return true;
    }

    /// <summary>记录时间并发布阶段变化；适合应用启动和窗口重新激活时调用。</summary>
    public void RefreshTrial()
    {
        if (trial == null)
        {
            return;
        }

        var now = clock();
        trial.Observe(now);
        var phase = trial.Phase(now);
        if (phase != lastTrialPhase)
        {
            lastTrialPhase = phase;
            log($"pro trial phase: {phase}");
            Changed?.Invoke();
        }
    }

    /// <summary>距上次确认满一个周期了吗。</summary>
    public bool IsCheckDue()
    {
        var code = License;
        if (code == null || RevokedSerials.Contains(code.Serial))
        {
            return false;
        }

        var now = clock();
        // With the 7-day interval: checked 3 days ago gives false, 8 days ago true, 1 hour in the
        // future true, 2 minutes in the future false.
        if (lastCheck is { } last && now - last < CheckInterval)
        {
            // 时间被拨回（上次确认在五分钟以后的未来）时也当作到期。
            return last > now + TimeSpan.FromMinutes(5);
        }

        return true;
    }

    /// <summary>
    /// 发起一次在线校验（内置名单里的码不会发起），按结果更新停用状态并落盘。
    /// 连不上或发行端出错时什么也不改。
    /// </summary>
    public async Task<LicenseCheckResult?> RunCheckAsync(CancellationToken ct)
    {
        // License is read once and the network call runs outside gate, so a slow check does not
        // block Activate or Remove.
        var code = License;
        if (code == null || RevokedSerials.Contains(code.Serial))
        {
            return null;
        }

        var (result, detail) = await check(code.Canonical, ct).ConfigureAwait(false);
        var becameRevoked = false;
        lock (gate)
        {
            if (License?.Canonical != code.Canonical)
            {
                // 等结果的那一会，用户换了授权或手动删了它；旧码的结论不能落盘。
                return result;
            }

            switch (result)
            {
                case LicenseCheckResult.Ok:
                    // Ok, Revoked and Unknown all count as a finished check and move lastCheck;
                    // only Failed leaves it, so the check stays due.
                    lastCheck = clock();
                    if (IsRevoked)
                    {
                        // 发行重新认这一枚了：恢复 Pro。
                        revokedCode = null;
                        IsRevoked = false;
                        // becameRevoked is also set on restore, so Changed fires whenever the
                        // revoked status flips in either direction.
                        becameRevoked = true;
                        log("check: serial " + code.SerialText + " restored");
                    }

                    Save();
                    break;

                case LicenseCheckResult.Revoked:
                    lastCheck = clock();
                    revokedCode = code.Canonical;
                    // Only a newly revoked code raises Changed; a repeated Revoked answer just
                    // refreshes lastCheck.
                    becameRevoked = !IsRevoked;
                    IsRevoked = true;
                    Save();
                    log("check: serial " + code.SerialText + " revoked, back to free");
                    break;

                case LicenseCheckResult.Unknown:
                    lastCheck = clock();
                    Save();
                    break;

                // 网络断了、发行那边出事：码不因为连不上网就失效，lastCheck 不动。
                case LicenseCheckResult.Failed:
                    break;
            }
        }

        log($"check serial {code.SerialText}: {result} ({detail})");
        if (becameRevoked)
        {
            Changed?.Invoke();
        }

        return result;
    }

    // ------------------------------------------------------------------
    // 持久化
    // ------------------------------------------------------------------
    private void Load()
    {
        try
        {
            if (!File.Exists(file))
            {
                return;
            }

            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject o)
            {
                LastError = "read: not a JSON object";
                return;
            }

            storedCode = Str(o, "licenseCode");
            revokedCode = Str(o, "revokedLicenseCode");
            // RoundtripKind keeps the offset of the stored ISO 8601 text; a missing or unparsable
            // stamp leaves lastCheck null, so a check becomes due.
            if (DateTimeOffset.TryParse(Str(o, "lastCheckUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var stamp))
            {
                lastCheck = stamp;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, permission and JSON errors are caught; they set LastError and leave the
            // fields as far as they had been filled.
            LastError = "read: " + e.Message;
        }
    }

    private void Save()
    {
        var o = new JsonObject { ["version"] = 1 };
        if (storedCode != null)
        {
            o["licenseCode"] = storedCode;
        }

        if (revokedCode != null)
        {
            o["revokedLicenseCode"] = revokedCode;
        }

        if (lastCheck is { } stamp)
        {
            o["lastCheckUtc"] = stamp.ToUniversalTime().ToString("O");
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing to a side file and then moving it over the target leaves the existing
            // license file as it was if the write fails.
            var text = file + ".tmp";
            File.WriteAllText(text, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(text, file, overwrite: true);
            // Only a successful save clears LastError, so until then it reports the latest read or
            // write failure.
            LastError = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LastError = "write: " + e.Message;
        }
    }

    internal static string? Str(JsonObject o, string name)
    {
        // Returns null for a missing key, JSON null, or a value that is not a string, such as a
        // number.
        return o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }
}
