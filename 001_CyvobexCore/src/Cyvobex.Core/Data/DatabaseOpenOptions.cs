/*
 * Holds the timing for retrying a database open: a total budget, a first wait and a cap on later
 * waits, defaulting to 5 s, 200 ms and 1 s. A mutable record carries the result of an attempt.
 */
using Microsoft.Data.Sqlite;

namespace Cyvobex.Core.Data;
internal sealed record DatabaseOpenOptions(
    TimeSpan RetryBudget,
    TimeSpan FirstDelay,
    TimeSpan MaxDelay)
{
    public static DatabaseOpenOptions Default { get; } = new(
        RetryBudget: TimeSpan.FromSeconds(5),
        FirstDelay: TimeSpan.FromMilliseconds(200),
        MaxDelay: TimeSpan.FromSeconds(1));
}

internal sealed class DatabaseOpenAttempt
{
    public SqliteConnection? Connection;
    public DatabaseOpenErrorKind Kind;
    public bool Damaged;
    public bool NotADatabase;
    public string? Error;
    public int Attempts;
}
