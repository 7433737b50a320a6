/*
 * Starts a python3 script from the repository's stubs folder with the given arguments, blocks
 * until it prints its first stdout line, and keeps the process running until Dispose kills it.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Cyvobex.Tests.Update;

/// <summary>Runs a stand-in server from the repository's stubs/ folder (python3) and holds the line it prints first.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process process;

    public string Line { get; }

    public StandIn(string script, params string[] args)
    {
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(StubsDir(), script));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        process = Process.Start(info)!;
        // ReadLine gives null once stdout closes, so a script that exits before printing throws
        // here instead of leaving Line null.
        Line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path, so three levels up from its folder is the
    /// repository root, whatever the working directory.
    /// </summary>
    private static string StubsDir([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "..", "stubs"));

    public void Dispose()
    {
        // Dispose alone leaves the process running, so it is killed first.
        process.Kill();
        process.Dispose();
    }
}
