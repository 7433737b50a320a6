using System.Reflection;

namespace Cyvobex.Core.About;

/// <summary>The HTTP clients Cyvobex's network calls use, and the User-Agent they send.</summary>
public static class CyvobexHttp
{
    /// <summary><c>Cyvobex/0.84.2</c>: the running program's version.</summary>
    public static string UserAgent { get; } = "Cyvobex/" + (AppVersionText.FromInformational(
        (Assembly.GetEntryAssembly() ?? typeof(CyvobexHttp).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion) ?? "0");

    /// <summary>A client over <paramref name="handler"/>, or over a new handler when null.</summary>
    public static HttpClient Create(HttpMessageHandler? handler, bool disposeHandler) =>
        new(handler ?? new SocketsHttpHandler(), disposeHandler);

    /// <summary>Marks the request as Cyvobex's.</summary>
    public static HttpRequestMessage WithUserAgent(this HttpRequestMessage request)
    {
        request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        return request;
    }
}
