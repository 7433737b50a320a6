/*
 * Runs an external executable with every stream redirected, collecting stdout text and stderr
 * lines on event threads and optionally passing each stdout line to a callback. RunAsync waits for
 * exit under one token that links caller cancellation with an optional timeout. If either fires,
 * it kills the process tree and records which one caused the stop. It then waits up to two seconds
 * for both streams to report their end, copies the buffers, logs start and end through Diag, and
 * returns a ProcessResult. The static formatters render seconds in invariant culture for use as
 * command arguments.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Cyvobex.Core.Diagnostics;

namespace Cyvobex.Core.Video;

public sealed record ProcessResult(int ExitCode, string StdOut, IReadOnlyList<string> StdErrLines, bool WasCancelled, bool TimedOut)
{
    /// <summary>
    /// Keeps the last `lines` entries: with 5 stored and lines=20, Skip(0) returns all 5.
    /// </summary>
    public string StdErrTail(int lines = 20) =>
        string.Join("\n", StdErrLines.Skip(Math.Max(0, StdErrLines.Count - lines)));
}

public static class FfmpegProcess
{
    public const int StdErrTailLines = 80;

    public static async Task<ProcessResult> RunAsync(
        string exe,
        IEnumerable<string> args,
        Action<string>? onStdOutLine = null,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = null,
        Action<Process>? onStarted = null,
        bool failureExpected = false)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so values containing spaces need no manual
        // quoting.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

        var stdout = new StringBuilder();
        var stderr = new List<string>();
        var stdoutDone = new TaskCompletionSource();
        var stderrDone = new TaskCompletionSource();

        // Handlers run on other threads, hence the locks; a null Data marks end of stream and
        // completes that stream's TaskCompletionSource.
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null)
            {
                stdoutDone.TrySetResult();
                return;
            }
            lock (stdout) stdout.AppendLine(e.Data);
            onStdOutLine?.Invoke(e.Data);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null)
            {
                stderrDone.TrySetResult();
                return;
            }
            lock (stderr) stderr.Add(e.Data);
        };

        var commandLine = CommandLineText.Format(exe, psi.ArgumentList);
        var sw = Stopwatch.StartNew();
        proc.Start();
        var pid = proc.Id;
        Diag.Info("process", $"start pid={pid}: {commandLine}");
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        // The callback runs after both reads have begun, so output is already being drained while
        // it works.
        onStarted?.Invoke(proc);

        var cancelled = false;
        var timedOut = false;
        // With no timeout, a source that is never cancelled keeps the linked-token path the same
        // for both cases.
        using var timeoutCts = timeout is { } limit ? new CancellationTokenSource(limit) : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            await proc.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            // If the caller's token is set, the stop counts as cancelled even if the timeout also
            // fired; otherwise it counts as a timeout.
            cancelled = cancellationToken.IsCancellationRequested;
            timedOut = !cancelled;
            // Errors are swallowed here, for example when the process has already exited before
            // the kill.
            try { proc.Kill(entireProcessTree: true); } catch (Exception) { }
            try { await proc.WaitForExitAsync(); } catch (Exception) { }
        }

        // give the redirected streams a moment to drain
        await Task.WhenAny(Task.WhenAll(stdoutDone.Task, stderrDone.Task), Task.Delay(2000));

        string output;
        // Snapshots are taken under the handlers' locks because a late event could still append
        // after the two-second wait.
        lock (stdout) output = stdout.ToString();
        List<string> errLines;
        lock (stderr) errLines = [.. stderr];

        // -1 is reported when the process still has not exited.
        var exitCode = proc.HasExited ? proc.ExitCode : -1;
        LogEnd(pid, Path.GetFileName(exe), exitCode, sw.Elapsed, cancelled, timedOut, errLines, failureExpected);
        return new ProcessResult(exitCode, output, errLines, cancelled, timedOut);
    }

    private static void LogEnd(int pid, string name, int exitCode, TimeSpan elapsed, bool cancelled, bool timedOut,
        IReadOnlyList<string> stderr, bool failureExpected)
    {
        // Cancelled runs and clean exits log a single Info line. Any other ending (nonzero exit or
        // timeout) appends the last 80 stderr lines, logged at Info when failureExpected and at
        // Error otherwise.
        var head = $"end pid={pid} ({name}): exit={exitCode} elapsed={elapsed.TotalMilliseconds:0} ms";
        if (cancelled)
        {
            Diag.Info("process", head + " (cancelled)");
            return;
        }
        if (exitCode == 0 && !timedOut)
        {
            Diag.Info("process", head);
            return;
        }

        var tail = stderr.Skip(Math.Max(0, stderr.Count - StdErrTailLines));
        Diag.Write(failureExpected ? LogLevel.Info : LogLevel.Error, "process",
            head
            + (timedOut ? " (timed out)" : "")
            + (failureExpected ? " (expected when unsupported)" : "")
            + $"; stderr (last {StdErrTailLines} lines):\n"
            + string.Join("\n", tail));
    }

    public static string FormatSeconds(double seconds) =>
        seconds.ToString("0.000", CultureInfo.InvariantCulture);

    public static string FormatSeek(double seconds) =>
        (Math.Ceiling(Math.Round(seconds * 1e6, 3)) / 1e6).ToString("0.000000", CultureInfo.InvariantCulture);
}
