/*
 * Opens a SQLite database file for read/write and decides whether it is usable, in use, damaged or
 * blocked by the file system. OpenWithRetries calls TryOnce repeatedly, and each attempt opens the
 * file, reads sqlite_master, runs quick_check and tries a write that is rolled back. Any exception
 * is mapped by Classify onto an error kind or a damaged flag. CheckCopyIfLeftovers runs the same
 * TryOnce on a temporary copy that includes any -wal or -journal sidecar, so SQLite's replay of
 * those files touches only the copy.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Cyvobex.Core.Data;

// Opens the database file and checks it before anything reads from it.
// Settings: one connection, foreign keys on, pooling off, short command timeout.
// This layer only opens, checks and classifies.
internal static partial class DatabaseOpener
{
    /// <summary>
    /// Pooling is off so that disposing a connection releases the file instead of keeping it in a
    /// pool. The short check timeout applies until TryOnce raises it on success.
    /// </summary>
    public static SqliteConnection Connect(string fullPath, SqliteOpenMode mode, bool foreignKeys = true) =>
        new(new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = mode,
            Pooling = false,
            ForeignKeys = foreignKeys,
            DefaultTimeout = CheckCommandTimeoutSeconds,
        }.ToString());

    // Checks a copy of a database whose sidecars (-journal/-wal) are present, so the
    // original is left untouched. Returns the verdict only when that copy says
    // damaged; a clean verdict discards the copy.
    public static DatabaseOpenAttempt? CheckCopyIfLeftovers(string path)
    {
        string? copyDir = null;
        try
        {
            var full = Path.GetFullPath(path);
            if (!File.Exists(full) || !(File.Exists(full + "-wal") || File.Exists(full + "-journal")))
            {
                return null;
            }

            // A fresh directory per call, named from eight hex characters of a new GUID, keeps
            // concurrent checks from sharing or overwriting each other's copies.
            copyDir = Path.Combine(Path.GetTempPath(),
                "cyvobex-check-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(copyDir);
            var copy = Path.Combine(copyDir, "check.sqlite");
            File.Copy(full, copy);
            // Sidecars are copied next to the copy under the same suffixes, so SQLite finds and
            // replays them there and not beside the original.
            foreach (var suffix in new[] { "-wal", "-journal" })
            {
                if (File.Exists(full + suffix))
                {
                    File.Copy(full + suffix, copy + suffix);
                }
            }

            var attempt = TryOnce(copy);
            attempt.Connection?.Dispose(); // the copy is read and thrown away
            return attempt.Damaged ? attempt : null;
        }
        catch
        {
            // Copy or check failures of any kind yield null, which the caller cannot tell apart
            // from a clean verdict.
            return null; // the check proper stays authoritative
        }
        finally
        {
            if (copyDir is not null)
            {
                try
                {
                    Directory.Delete(copyDir, true);
                }
                catch
                {
                    // leftover temp copy only
                }
            }
        }
    }

    public static DatabaseOpenAttempt OpenWithRetries(string path, DatabaseOpenOptions options)
    {
        var budget = Stopwatch.StartNew();
        var wait = options.FirstDelay;
        var attempt = 0;
        while (true)
        {
            attempt++;
            var result = TryOnce(path);
            result.Attempts = attempt;
            // Only a failed open classified as InUse and not damaged is retried; success, damage
            // and every other kind return at once.
            if (result.Connection is not null || result.Kind != DatabaseOpenErrorKind.InUse || result.Damaged)
            {
                return result;
            }
            var left = options.RetryBudget - budget.Elapsed;
            if (left <= TimeSpan.Zero)
            {
                return result;
            }
            // The sleep is clipped to the time left, so the total wait does not overshoot
            // RetryBudget.
            Thread.Sleep(wait < left ? wait : left);
            // Delays double up to MaxDelay: with FirstDelay 100 ms and MaxDelay 1 s the waits run
            // 100, 200, 400, 800, 1000, 1000 ms until the budget runs out.
            wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, options.MaxDelay.Ticks));
        }
    }

    private static DatabaseOpenAttempt TryOnce(string path)
    {
        SqliteConnection? connection = null;
        // The raw path is kept in case GetFullPath throws, so Classify still receives a path.
        var fullPath = path;
        try
        {
            fullPath = Path.GetFullPath(path);
            if (Directory.Exists(fullPath))
            {
                return new DatabaseOpenAttempt { Kind = DatabaseOpenErrorKind.PathIsDirectory, Error = "path is a directory" };
            }

            var dir = Path.GetDirectoryName(fullPath);

            if (!string.IsNullOrEmpty(dir))
            {
                // The parent folder is created so that ReadWriteCreate can make a new file at a
                // path whose folders don't exist yet.
                Directory.CreateDirectory(dir);
            }

            connection = Connect(fullPath, SqliteOpenMode.ReadWriteCreate);
            connection.Open(); // real file validation surfaces here

            using (var mc = connection.CreateCommand())
            {
                mc.CommandText = "SELECT count(*) FROM sqlite_master";
                mc.ExecuteScalar(); // any row access decodes the header and reads sqlite_master
            }

            using (var qc = connection.CreateCommand())
            {
                qc.CommandText = "PRAGMA quick_check"; // does not repair
                var qr = qc.ExecuteScalar() as string;
                if (!string.Equals(qr, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    connection.Dispose();
                    return new DatabaseOpenAttempt { Damaged = true, Error = "quick_check: " + (qr ?? "(null)") };
                }
            }

            // The write test runs inside a transaction and is rolled back, so it shows whether
            // writes are refused without leaving the table behind.
            using (var tx = connection.BeginTransaction())
            {
                using var command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = "CREATE TABLE \"cyvobex_write_check\" (x)";
                command.ExecuteNonQuery(); // empty database file: creation decides read-only
                tx.Rollback();
            }

            // The connection is handed to the caller with the longer timeout, and the caller then
            // owns and must dispose it.
            connection.DefaultTimeout = NormalCommandTimeoutSeconds;
            return new DatabaseOpenAttempt { Connection = connection };
        }
        catch (Exception ex)
        {
            connection?.Dispose();
            return Classify(ex, fullPath);
        }
    }

    // Extended result codes are reduced to their primary code.
    private static DatabaseOpenAttempt Classify(Exception ex, string fullPath)
    {
        var attempt = new DatabaseOpenAttempt { Error = ex.Message };
        switch (ex)
        {
            case SqliteException s:
                // Masking keeps the low byte, which is the primary code: SQLITE_BUSY_RECOVERY,
                // 261, becomes 261 & 0xFF = 5, SqliteBusy, and is reported as InUse.
                switch (s.SqliteErrorCode & 0xFF)
                {
                    case SqliteCorrupt:
                        attempt.Damaged = true;
                        break;
                    case SqliteBusy:
                    case SqliteLocked:
                        attempt.Kind = DatabaseOpenErrorKind.InUse;
                        break;
                    case SqliteFull:
                        attempt.Kind = DatabaseOpenErrorKind.DiskFull;
                        break;
                    case SqlitePerm:
                    case SqliteReadOnly:
                    case SqliteIoErr:
                    case SqliteCantOpen:
                    case SqliteAuth:
                        // Permission, read-only, I/O, cannot-open and auth codes are not trusted
                        // alone; ProbeFileSystem inspects the path to pick the kind.
                        attempt.Kind = ProbeFileSystem(fullPath);
                        break;
                    case SqliteNotADb:
                        attempt.Damaged = true;
                        attempt.NotADatabase = true;
                        break;
                    default:
                        attempt.Kind = DatabaseOpenErrorKind.Unknown;
                        break;
                }
                break;
            case UnauthorizedAccessException:
                attempt.Kind = DatabaseOpenErrorKind.AccessDenied;
                break;
            case IOException io:
                // I/O errors whose code KindOf does not recognise get the enum's default value and
                // not Unknown.
                attempt.Kind = KindOf(io) ?? default;
                break;
            default:
                attempt.Kind = DatabaseOpenErrorKind.Unknown;
                break;
        }
        return attempt;
    }

    /// <summary>
    /// The low 16 bits of a Win32-derived HResult are the Win32 error code; for example, 0x80070020
    /// gives 32, a sharing violation.
    /// </summary>
    private static DatabaseOpenErrorKind? KindOf(IOException io) =>
        (io.HResult & 0xFFFF) switch
        {
            ErrorSharingViolation or ErrorLockViolation => DatabaseOpenErrorKind.InUse,
            ErrorHandleDiskFull or ErrorDiskFull => DatabaseOpenErrorKind.DiskFull,
            ErrorWriteProtect => DatabaseOpenErrorKind.ReadOnly,
            _ => null,
        };

    private const int SqliteBusy = 5, SqliteLocked = 6, SqliteReadOnly = 8, SqliteIoErr = 10,
        SqliteCorrupt = 11, SqliteFull = 13, SqliteCantOpen = 14, SqlitePerm = 3, SqliteAuth = 23,
        SqliteNotADb = 26;
    private const int ErrorWriteProtect = 19, ErrorSharingViolation = 32, ErrorLockViolation = 33,
        ErrorHandleDiskFull = 39, ErrorDiskFull = 112;
    private const int CheckCommandTimeoutSeconds = 1; // fail fast while checking
    private const int NormalCommandTimeoutSeconds = 30;
}
