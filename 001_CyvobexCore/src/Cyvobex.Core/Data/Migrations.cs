using Microsoft.Data.Sqlite;

namespace Cyvobex.Core.Data;

/// <param name="Id">Migration id.</param>
/// <param name="Apply">Applies the migration on the given connection and transaction.</param>
public sealed record Migration(string Id, Action<SqliteConnection, SqliteTransaction> Apply);
