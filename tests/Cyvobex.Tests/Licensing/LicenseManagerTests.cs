/*
 * Checks LicenseManager against a controllable clock and a trial file in a temporary folder. The
 * trial starts once and ends after ProTrial.Duration, even if the clock is set back. Badly formed
 * or badly signed codes are refused without writing a licence file. Without a licence, no online
 * check is run.
 */
using Cyvobex.Core.Licensing;
using Cyvobex.Tests.Update;

namespace Cyvobex.Tests.Licensing;

public sealed class LicenseManagerTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-license-").FullName;
    /// <summary>
    /// The manager's clock reads this field, so tests move time by changing it.
    /// </summary>
    private DateTimeOffset now = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    public void Dispose() => Directory.Delete(dir, recursive: true);

    private string LicenseFile => Path.Combine(dir, "license.key");

    /// <summary>
    /// The default check throws, so a test that triggers an unexpected check fails. Managers made
    /// within one test share trial.dat.
    /// </summary>
    private LicenseManager Manager(Func<string, CancellationToken, Task<(LicenseCheckResult, string)>>? check = null) =>
        new(LicenseFile, check ?? ((_, _) => throw new InvalidOperationException("no check expected")),
            clock: () => now, trial: new ProTrial(new TrialStore(Path.Combine(dir, "trial.dat"))));

    [Fact]
    public void TheTrialRunsThreeDaysOnTheManagersClockAndNeverAgain()
    {
        var manager = Manager();
        Assert.False(manager.IsPro);
        Assert.True(manager.StartTrial());
        Assert.True(manager.IsPro);
        Assert.False(manager.StartTrial());

        now += ProTrial.Duration;
        // RefreshTrial re-evaluates the trial against the advanced clock.
        manager.RefreshTrial();
        Assert.False(manager.IsPro);
        Assert.Equal(ProTrialPhase.Expired, manager.TrialPhase);

        // A later start with the clock set back neither revives nor restarts it.
        now -= TimeSpan.FromDays(2);
        var restarted = Manager();
        Assert.False(restarted.IsPro);
        Assert.False(restarted.CanStartTrial);
    }

    [Fact]
    public void AMalformedOrBadlySignedCodeIsRefused()
    {
        var manager = Manager();
        // An unfilled signature buffer of the right length makes a code that parses but does not
        // verify, so Activate reports BadSignature rather than Malformed.
        var forged = LicenseCode.Encode(LicenseCode.Payload(1, 1, 42, 100), new byte[LicenseCode.SignatureLength]);

        Assert.Equal(ActivationError.Malformed, manager.Activate("CYVOBEX-12345"));
        Assert.Equal(ActivationError.BadSignature, manager.Activate(forged));
        Assert.Null(manager.License);
        Assert.False(manager.IsPro);
        // A refused code writes no licence file.
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public async Task TheRefusingBackendRevokesAndTheManagerStaysFree()
    {
        using var backend = new StandIn("licence_backend.py");
        var client = new LicenseCheckClient(new HttpClient(), backend.Line);
        var asked = 0;
        // The delegate counts calls in asked before passing the code to the client.
        var manager = Manager((code, ct) => { asked++; return client.CheckAsync(code, DeviceHash.From("test"), ct); });

        // Without a licence nothing is due and nothing is asked.
        Assert.False(manager.IsCheckDue());
        Assert.Null(await manager.RunCheckAsync(CancellationToken.None));
        Assert.Equal(0, asked);
        Assert.False(manager.IsPro);

        // The normalized code is put to the client directly, without going through the manager.
        var forged = LicenseCode.Normalize(LicenseCode.Encode(LicenseCode.Payload(1, 1, 42, 100), new byte[LicenseCode.SignatureLength]))!;
        Assert.Equal(LicenseCheckResult.Revoked, (await client.CheckAsync(forged, DeviceHash.From("test"))).Result);
    }
}
