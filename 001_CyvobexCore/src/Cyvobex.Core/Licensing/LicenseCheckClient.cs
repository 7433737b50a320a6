/*
 * Asks a licence backend whether an activated code is valid on this device and builds the device
 * hash it sends. LicenseCheckClient posts the product slug, code, device hash and platform as JSON
 * to an RPC endpoint and maps the reply's "status" string to a LicenseCheckResult. HTTP, network,
 * timeout and JSON problems become Failed with a detail string, while cancellation by the caller's
 * own token is rethrown. DeviceHash hashes a prefixed machine id with SHA-256, taking the id from
 * the Windows MachineGuid registry value or else from a fallback file that it fills with a new
 * GUID when the file is missing or empty.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Cyvobex.Core.About;

namespace Cyvobex.Core.Licensing;

/// <summary>
/// Asks the licence backend whether an activated code is still valid on this device.
/// Network and protocol problems are reported as Failed, never thrown.
/// </summary>
public sealed class LicenseCheckClient
{
    public const string SupabaseUrl = "https://license-backend.example";
    public const string AnonKey = "<SUPABASE_ANON_KEY>";
    public const string ProductSlug = "cyvobex";
    public const string Platform = "windows";

    private readonly HttpClient http;
    private readonly string baseUrl;
    private readonly TimeSpan attemptTimeout;

    /// <summary>
    /// The timeout applies to each CheckAsync call separately and covers both sending and reading
    /// the body; it defaults to 10 seconds.
    /// </summary>
    public LicenseCheckClient(HttpClient http, string baseUrl = SupabaseUrl, TimeSpan? timeout = null)
    {
        this.http = http;
        this.baseUrl = baseUrl;
        attemptTimeout = timeout ?? TimeSpan.FromSeconds(10);
    }

    public async Task<(LicenseCheckResult Result, string Detail)> CheckAsync(
        string canonicalCode, string deviceHash, CancellationToken ct = default)
    {
        var body = new System.Text.Json.Nodes.JsonObject
        {
            ["p_product_slug"] = ProductSlug,
            ["p_code"] = canonicalCode,
            ["p_hwid"] = deviceHash,
            ["p_platform"] = Platform,
        };

        // Linking to the caller's token lets either the caller or the timer cancel, and the catch
        // filters below tell the two cases apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(attemptTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl.TrimEnd('/')}/rest/v1/rpc/offline_license_check")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // The same key is sent twice, as the apikey header and as the bearer token.
        request.Headers.Add("apikey", AnonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AnonKey);
        request.WithUserAgent();

        HttpResponseMessage response;
        string json;
        try
        {
            response = await http.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            using (response)
            {
                var status = (int)response.StatusCode;
                // The body is read before the status check, but a non-2xx reply discards it and
                // reports only the code, for example "HTTP 404".
                json = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                if (status is < 200 or >= 300)
                    return (LicenseCheckResult.Failed, $"HTTP {status}");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation is rethrown; a cancellation from the timer alone
            // falls through to the next filter and is reported as Failed.
            throw;
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException)
        {
            return (LicenseCheckResult.Failed, $"network: {error.GetType().Name}: {error.Message}");
        }

        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject;
            // A missing, non-string or non-object reply leaves status null, which maps to Failed
            // with "status=(none)".
            var status = (node?["status"] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
            return status switch
            {
                "ok" => (LicenseCheckResult.Ok, "ok"),
                "revoked" => (LicenseCheckResult.Revoked, "revoked"),
                "unknown" => (LicenseCheckResult.Unknown, "unknown"),
                _ => (LicenseCheckResult.Failed, $"status={status ?? "(none)"}"),
            };
        }
        catch (System.Text.Json.JsonException error)
        {
            return (LicenseCheckResult.Failed, $"bad JSON: {error.Message}");
        }
    }
}

public static class DeviceHash
{
    /// <summary>
    /// Stable per-device id hashed with SHA-256 (lowercase hex). Uses the Windows
    /// MachineGuid when available, falling back to a persisted random GUID in the
    /// given file when the key is inaccessible. Never uses hostname/MAC.
    /// </summary>
    public static string From(string machineId) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes("cyvobex-device:" + machineId))).ToLowerInvariant();

    /// <summary>
    /// The "fallback:" prefix makes the same text coming from the two sources hash to different
    /// values.
    /// </summary>
    public static string Compute(string fallbackIdFile) => From(ReadMachineGuid() ?? "fallback:" + FallbackId(fallbackIdFile));

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit registry view reads the same key whether the process is 32-bit or 64-bit.
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = (key?.GetValue("MachineGuid") as string)?.Trim();
            // A blank or all-zero GUID is treated as no value, which sends the call to the
            // fallback file.
            return string.IsNullOrEmpty(value) || value.Replace("-", "").All(c => c == '0') ? null : value;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static string FallbackId(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                // A file holding only whitespace counts as empty and is overwritten with a new
                // GUID.
                var existing = File.ReadAllText(file).Trim();
                if (existing.Length > 0) return existing;
            }
            var created = Guid.NewGuid().ToString().ToUpperInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, created);
            return created;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Nothing is written in this case, so every call that cannot read or write the file
            // yields this same fixed text.
            return "unpersisted";
        }
    }
}
