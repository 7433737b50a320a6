/*
 * Keeps one SQLite connection behind a lock and serves image, export-record and album queries
 * through it. The constructor first tries to open the file database. That open retries, or it
 * renames a damaged file and creates a new one in its place; if it still fails, the class switches
 * to an in-memory database. After opening, pending migrations run, and when a damaged file was set
 * aside the new file connection is handed to salvage. Every public query goes through Read or
 * Write, which take the same lock and check disposal. Write wraps its body in a transaction that
 * commits on success and rolls back on any exception. TryReopen can later replace the in-memory
 * connection with the file one under that lock, so callers keep using the same object.
 */
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using Cyvobex.Core.Diagnostics;

namespace Cyvobex.Core.Data;

/// <summary>
/// 本应用 SQLite 库的访问代码：一个连接，打开时跑迁移，图片索引、导出记录和相册的增删改查。
/// 数据访问用 Microsoft.Data.Sqlite（连接/事务/参数化命令），迁移见 AppMigrations。
/// </summary>
public sealed class CyvobexDatabase : IDisposable
{
    /// <summary>
    /// Area tag passed to every Diag call made by this class.
    /// </summary>
    private const string LogArea = "Database";
    /// <summary>
    /// The only lock in the class, guarding connection and disposed. Read, Write, Migrate,
    /// TryReopen, Dispose and the salvage calls all take it, so commands on the single connection
    /// never run at the same time. C# locks are reentrant, so Migrate can take it again while
    /// TryReopen already holds it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Not readonly because TryReopen swaps an in-memory connection for a file connection.
    /// </summary>
    private SqliteConnection connection;
    /// <summary>
    /// Time source for Now() and for the timestamp given to TrySetAside; it defaults to UtcNow when
    /// none is injected.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;
    private readonly IReadOnlyList<Migration> migrations;
    private readonly DatabaseOpenOptions openOptions;
    /// <summary>
    /// Set once by Dispose; after that, Read, Write and TryReopen throw ObjectDisposedException.
    /// </summary>
    private bool disposed;

    /// <summary>调用方请求的库路径（运行时替换连接后仍是这个，TryReopen 用它）。</summary>
    public string RequestedPath { get; }

    /// <summary>用的是纯内存库（打开文件库失败时），这次运行的数据不会落盘。</summary>
    public bool IsInMemory { get; private set; }

    /// <summary>文件库打不开的原因：打开失败了并改用内存库时给出。</summary>
    public string? OpenError { get; private set; }

    /// <summary>文件库打不开的<see cref="DatabaseOpenErrorKind"/>；用内存库时才有。</summary>
    public DatabaseOpenErrorKind? OpenErrorKind { get; private set; }

    /// <summary>这次打开把已有的库搬走了（见 <see cref="DatabaseSalvage"/>）；没有搬就是 null。</summary>
    public DatabaseRecoveryResult? Recovery { get; private set; }

    /// <summary>这次打开或迁移过程中发生的迁移错误；没有则为 null。此时库在原有结构上继续跑。</summary>
    public string? MigrationError { get; private set; }

    /// <summary>打开（或新建）库，并把 <paramref name="migrations"/>（默认 AppMigrations.All）里还没跑过的迁移跑掉。</summary>
    public CyvobexDatabase(string path)
        : this(path, AppMigrations.All, clock: null)
    {
    }

    /// <summary>这次打开实际跑掉的迁移 id（迁移错误中断前跑掉的部分也算）。</summary>
    public IReadOnlyList<string> MigrationsRunThisOpen { get; private set; } = [];

    /// <summary>
    /// Lets callers inject the migration list, the clock and the open options. The public
    /// constructor passes AppMigrations.All and the system clock.
    /// </summary>
    internal CyvobexDatabase(
        string path,
        IReadOnlyList<Migration> migrations,
        Func<DateTimeOffset>? clock,
        DatabaseOpenOptions? openOptions = null)
    {
        RequestedPath = path;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.migrations = migrations;
        this.openOptions = openOptions ?? DatabaseOpenOptions.Default;
        // On failure, OpenFileOrSetAside logs, sets IsInMemory, OpenError and OpenErrorKind, and
        // returns null. The ?? then supplies an empty in-memory database, so connection is set
        // either way.
        connection = OpenFileOrSetAside(out var recovery) ?? OpenMemory();
        Recovery = recovery;
        // Migrations run before salvage, so DatabaseSalvage.Salvage receives a connection whose
        // tables are already at the current schema.
        Migrate(migrations);
        // Recovery can be non-null while IsInMemory is true. This happens when the damaged file
        // was renamed but the fresh file could not be created; in that case salvage is skipped.
        if (recovery != null && !IsInMemory)
        {
            // Salvage uses the shared connection, so it runs under the same lock as every other
            // access.
            lock (gate)
            {
                DatabaseSalvage.Salvage(recovery, connection);
            }
        }
    }

    /// <summary>
    /// A ":memory:" database exists only for the lifetime of this connection, and foreign keys are
    /// switched on in its connection string. Nothing written to it reaches disk.
    /// </summary>
    private static SqliteConnection OpenMemory()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = ":memory:",
            ForeignKeys = true,
        };

        var c = new SqliteConnection(builder.ToString());
        c.Open();
        return c;
    }

    /// <summary>
    /// 打开文件库。打开不了时，区分原因：
    /// - 文件被占用（SQLITE_BUSY / SQLITE_LOCKED）：等一会儿重试；
    /// - 文件损坏（"file is not a database" 等）：改名保留损坏的文件，在原位置建新库；
    /// - 磁盘 I/O 错（SQLITE_IOERR：U 盘被拔掉、权限、坏扇区…）：记下原因改用内存库，库文件留着下次再试。
    /// </summary>
    private SqliteConnection? OpenFileOrSetAside(out DatabaseRecoveryResult? recovery)
    {
        // recovery stays null unless a damaged file is actually renamed out of the way.
        recovery = null;
        // CheckCopyIfLeftovers is consulted first; the normal retrying open runs only when it
        // returns null. Both return the same attempt shape (Connection, Attempts, Damaged, Error,
        // Kind, NotADatabase), so the code below treats them alike.
        var attempt = DatabaseOpener.CheckCopyIfLeftovers(RequestedPath)
            ?? DatabaseOpener.OpenWithRetries(RequestedPath, openOptions);
        var connection = attempt.Connection;
        if (connection != null)
        {
            // A success that needed retries is logged, so slow opens show up in diagnostics.
            if (attempt.Attempts > 1)
            {
                Diag.Info(LogArea, $"数据库重试 {attempt.Attempts} 次后打开: {RequestedPath}");
            }

            return connection;
        }

        // Set only when the damaged file was moved but the new file still failed to open; it is
        // appended to OpenError.
        string? setAsideNote = null;
        if (attempt.Damaged)
        {
            // TrySetAside receives the absolute path and the current local time from the injected
            // clock. It reports every file it renamed, or a failure message.
            var fullPath = Path.GetFullPath(RequestedPath);
            if (DatabaseSalvage.TrySetAside(fullPath, clock().LocalDateTime, out var moved, out var failure))
            {
                // The first moved entry is reported as the damaged database file, while
                // PreservedFiles keeps the full list of renamed files for salvage.
                recovery = new DatabaseRecoveryResult
                {
                    Reason = attempt.Error ?? "",
                    NotADatabase = attempt.NotADatabase,
                    DamagedFilePath = moved[0].NewPath,
                    PreservedFiles = moved,
                };

                Diag.Warn(
                    LogArea,
                    $"数据库文件损坏（{attempt.Error}），已改名保留，在原位置建新库: "
                    + string.Join(", ", moved.Select(m => $"{m.OriginalPath} -> {m.NewPath}")));

                // The original path is now free, so a second retrying open creates a fresh
                // database there.
                var fresh = DatabaseOpener.OpenWithRetries(RequestedPath, openOptions);
                if (fresh.Connection is { } newConnection)
                {
                    return newConnection;
                }

                // Recovery is kept, with SalvageError recorded, even though no new database
                // exists. attempt is replaced by fresh, so the in-memory fallback below reports
                // the second failure rather than the original damage.
                recovery.SalvageError = $"new database could not be created: {fresh.Error}";
                attempt = fresh;
                // If the freshly created file also comes back as damaged, the kind is reported as
                // Unknown instead of as damage.
                if (attempt.Damaged)
                {
                    attempt.Kind = DatabaseOpenErrorKind.Unknown;
                }

                setAsideNote = $"damaged file set aside as {moved[0].NewPath}";
            }
            else
            {
                // 没搬走旧库就不能在原位置建新库。
                attempt.Kind = DatabaseOpenErrorKind.DamagedNotSetAside;
                // The file is left in place, and the message carries both the original damage
                // cause and the rename failure.
                attempt.Error = $"damaged ({attempt.Error}); could not set it aside: {failure}";
            }
        }

        // Reached in every failure case: damage that could not be set aside, a set-aside followed
        // by a failed fresh open, or a non-damage error such as in-use or I/O.
        IsInMemory = true;
        OpenErrorKind = attempt.Kind;
        // The attempt count is shown only for InUse. For example, Kind InUse, Error "E" and
        // Attempts 5 give "E (tried 5 times)". With a set-aside note, "; damaged file set aside as
        // …" is appended to the message.
        OpenError = $"{attempt.Error}{(attempt.Kind == DatabaseOpenErrorKind.InUse ? $" (tried {attempt.Attempts} times)" : "")}{(setAsideNote == null ? "" : $"; {setAsideNote}")}";
        Diag.Error(LogArea, $"数据库用不了（{attempt.Kind}），改用内存数据库: {RequestedPath}: {OpenError}");
        // null tells the caller to fall back to OpenMemory.
        return null;
    }

    /// <summary>
    /// 正在用内存库时重试打开文件库；打开了就换过去并跑迁移。换库在库锁里进行。
    /// </summary>
    /// <returns>换成库文件了返回 true；库文件还开不了返回 false（继续用内存库）。</returns>
    public bool TryReopen()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Already on the file database, so nothing changes and the call counts as success.
            if (!IsInMemory)
            {
                return true;
            }

            // This retry can itself set aside a damaged file. Recovery is overwritten only when
            // that happens, so an earlier recovery result stays visible otherwise.
            var opened = OpenFileOrSetAside(out var recovery);
            if (recovery != null)
            {
                Recovery = recovery;
            }

            // The in-memory connection stays in use. OpenError and OpenErrorKind now hold the
            // latest failure cause, because OpenFileOrSetAside rewrote them.
            if (opened == null)
            {
                return false;
            }

            // The new connection is assigned before the old one is disposed. Disposing the
            // in-memory connection discards everything written to it since the fallback.
            var old = connection;
            connection = opened;
            old.Dispose();

            IsInMemory = false;
            OpenError = null;
            OpenErrorKind = null;
            // The error state is cleared before migrating, so MigrationError afterwards reflects
            // only this run.
            MigrationError = null;
            // Migrate takes the lock again, which is allowed because this thread already holds it.
            Migrate(migrations);
            if (recovery != null)
            {
                DatabaseSalvage.Salvage(recovery, connection);
            }

            Diag.Info(LogArea, $"重试后换回文件数据库: {RequestedPath}");
            return true;
        }
    }

    /// <summary>跑还没跑过的迁移。迁移表沿用 GRDB 的命名，统一用双引号。</summary>
    private void Migrate(IReadOnlyList<Migration> migrations)
    {
        lock (gate)
        {
            // Assigned to MigrationsRunThisOpen at the end even after a failure. It therefore
            // lists exactly the migrations that committed before the error.
            var ran = new List<string>();
            try
            {
                // The bookkeeping table is created outside any transaction (null) and only if it
                // is absent. A failure here or in the read below lands in the outer catch.
                AppMigrations.Exec(connection, null,
                    "CREATE TABLE IF NOT EXISTS \"grdb_migrations\" (\"identifier\" TEXT NOT NULL PRIMARY KEY)");

                // Ids match exactly (ordinal). An id that differs only in case counts as not yet
                // applied.
                var appliedSet = new HashSet<string>(StringComparer.Ordinal);
                using (var read = connection.CreateCommand())
                {
                    read.CommandText = "SELECT identifier FROM \"grdb_migrations\"";
                    using var r = read.ExecuteReader();
                    while (r.Read())
                    {
                        appliedSet.Add(r.GetString(0));
                    }
                }

                // Pending migrations run in list order; ids already present in the table are
                // skipped.
                foreach (var m in migrations)
                {
                    if (appliedSet.Contains(m.Id))
                    {
                        continue;
                    }

                    // Each migration and its marker row share one transaction. An id is therefore
                    // recorded exactly when that migration's changes are committed.
                    using var transaction = connection.BeginTransaction();
                    try
                    {
                        m.Apply(connection, transaction);
                        using var mark = connection.CreateCommand();
                        mark.Transaction = transaction;
                        mark.CommandText = "INSERT INTO \"grdb_migrations\" (identifier) VALUES (@id)";
                        mark.Parameters.AddWithValue("@id", m.Id);
                        mark.ExecuteNonQuery();
                        transaction.Commit();
                        ran.Add(m.Id);
                    }
                    catch (Exception err)
                    {
                        // A rollback error is swallowed so that the original exception is what
                        // gets reported.
                        try { transaction.Rollback(); } catch { }
                        MigrationError = $"{m.Id}: {err.Message}";
                        Diag.Error(
                            LogArea,
                            $"数据库迁移失败，跳过未完成的迁移继续运行: {MigrationError}");
                        // Later migrations are not attempted after a failure, and the database
                        // keeps running on the schema of the last committed migration.
                        break;
                    }
                }
            }
            catch (Exception err)
            {
                // Covers creating or reading the bookkeeping table; in that case no migration was
                // applied in this run.
                MigrationError = "migrations table: " + err.Message;
                Diag.Error(LogArea, $"数据库迁移失败: {MigrationError}");
            }

            MigrationsRunThisOpen = ran;
        }
    }

    /// <summary>已跑掉的迁移 id（库里记的），按跑的顺序。</summary>
    public IReadOnlyList<string> AppliedMigrations()
    {
        return Read(c =>
        {
            // The identifier is the primary key, so each id is inserted once. Ordering by rowid
            // therefore gives the order in which the migrations committed.
            using var cmd = Cmd(c, null, "SELECT identifier FROM \"grdb_migrations\" ORDER BY rowid");
            using var r = cmd.ExecuteReader();
            var list = new List<string>();
            while (r.Read())
            {
                list.Add(r.GetString(0));
            }

            return list;
        });
    }

    // ----- 共用的小工具 -----

    private double Now() => clock().ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// The body runs under the lock without a transaction. It must fully consume any reader before
    /// returning, because the lock is released right after.
    /// </summary>
    private T Read<T>(Func<SqliteConnection, T> body)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return body(connection);
        }
    }

    /// <summary>
    /// The body gets the transaction and must attach it to its commands, as Cmd does. On any
    /// exception the transaction is rolled back and the exception rethrown; a failing rollback is
    /// ignored.
    /// </summary>
    private T Write<T>(Func<SqliteConnection, SqliteTransaction, T> body)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var transaction = connection.BeginTransaction();
            try
            {
                var result = body(connection, transaction);
                transaction.Commit();
                return result;
            }
            catch
            {
                try { transaction.Rollback(); } catch { }
                throw;
            }
        }
    }

    /// <summary>
    /// Lets bodies with no result reuse the transactional Write by returning a dummy 0.
    /// </summary>
    private void Write(Action<SqliteConnection, SqliteTransaction> body)
    {
        Write(
            (c, t) =>
            {
                body(c, t);
                return 0;
            });
    }

    private static SqliteCommand Cmd(
        SqliteConnection c,
        SqliteTransaction? t,
        string sql,
        params object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.Transaction = t;
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++)
        {
            cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        }

        return cmd;
    }

    /// <summary>
    /// Helpers that map SQL NULL to a C# null for optional columns.
    /// </summary>
    private static string? NullableString(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : r.GetString(i);

    private static long? NullableLong(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : r.GetInt64(i);

    private static double? NullableDouble(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : r.GetDouble(i);

    private static byte[]? NullableBlob(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : (byte[])r.GetValue(i);

    /// <summary>
    /// Safe to call more than once; only the first call disposes the connection.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            connection.Dispose();
        }
    }

    /// <summary>
    /// The column order here must match the indexes ReadImage reads (0 = id through 14 =
    /// last_scanned_at).
    /// </summary>
    private const string ImageColumns =
        "id, path, filename, format, width, height, file_size, created_at, modified_at, thumbnail_path, "
        + "thumbnail_modified_at, file_hash, perceptual_feature, exif_json, last_scanned_at";

    /// <summary>插入或更新一条图片记录，返回库里的记录（path 不变）。</summary>
    public ImageRecord UpsertImage(ImageRecord record) =>
        Write((c, t) =>
        {
            // This order defines @p0 to @p13 for both the UPDATE and the INSERT below.
            object?[] args =
            [
                record.Path, record.Filename, record.Format, record.Width, record.Height,
                record.FileSize, record.CreatedAt, record.ModifiedAt, record.ThumbnailPath,
                record.ThumbnailModifiedAt, record.FileHash, record.PerceptualFeature, record.ExifJson,
                record.LastScannedAt,
            ];

            long? id;
            // The lookup runs inside the write transaction and under the lock, so no other call of
            // this class can insert the same path between the check and the write. ExecuteScalar
            // yields a long id, or null when no row matches.
            using (var find = Cmd(c, t, "SELECT id FROM images WHERE path = @p0", record.Path))
            {
                id = find.ExecuteScalar() is long found ? found : null;
            }

            if (id is { } existing)
            {
                // The existing id is appended as @p14 for the WHERE clause.
                object?[] updateArgs = [.. args, existing];
                using var update = Cmd(
                    c,
                    t,
                    "UPDATE images SET path = @p0, filename = @p1, format = @p2, width = @p3, height = @p4, file_size = @p5,\n"
                    + "    created_at = @p6, modified_at = @p7, thumbnail_path = @p8, thumbnail_modified_at = @p9,\n"
                    + "    file_hash = @p10, perceptual_feature = @p11, exif_json = @p12, last_scanned_at = @p13\n"
                    + "WHERE id = @p14",
                    updateArgs);
                update.ExecuteNonQuery();

                // Returns the input with Id replaced; the row is not read back.
                return record with { Id = existing };
            }

            // The INSERT and SELECT last_insert_rowid() run as one command; ExecuteScalar yields
            // the new row id from the trailing SELECT.
            using var insert = Cmd(
                c,
                t,
                "INSERT INTO images (path, filename, format, width, height, file_size, created_at, modified_at, thumbnail_path,\n"
                + "    thumbnail_modified_at, file_hash, perceptual_feature, exif_json, last_scanned_at)\n"
                + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13);\n"
                + "SELECT last_insert_rowid();",
                args);
            return record with { Id = (long)insert.ExecuteScalar()! };
        });

    /// <summary>按路径查一条图片记录；没有返回 null。</summary>
    public ImageRecord? GetImage(string path) =>
        Read(c =>
        {
            using var cmd = Cmd(c, null, $"SELECT {ImageColumns} FROM images WHERE path = @p0", path);
            using var r = cmd.ExecuteReader();
            // Only the first matching row is read.
            return r.Read() ? ReadImage(r) : null;
        });

    /// <summary>images 表里的记录数。</summary>
    public int ImageCount()
    {
        return Read(c =>
        {
            using var cmd = Cmd(c, null, "SELECT count(*) FROM images");
            // count(*) comes back as a 64-bit integer and is converted to int.
            return Convert.ToInt32(cmd.ExecuteScalar());
        });
    }

    /// <summary>按路径批量删除 images 记录，返回删掉的条数。</summary>
    public int DeleteImages(IEnumerable<string> paths)
    {
        // Paths are de-duplicated ordinally before the transaction opens; empty input returns 0
        // without taking the lock.
        var distinct = paths.Distinct(StringComparer.Ordinal).ToList();
        if (distinct.Count == 0)
        {
            return 0;
        }

        return Write((c, t) =>
        {
            var deleted = 0;
            foreach (var path in distinct)
            {
                using var cmd = Cmd(c, t, "DELETE FROM images WHERE path = @p0", path);
                deleted += cmd.ExecuteNonQuery();
            }

            return deleted;
        });
    }

    /// <summary>把导出记录写进 export_records（只处理在 images 表里有记录的路径，其余忽略）；返回写入的条数。</summary>
    public int InsertExportRecords(
        IEnumerable<ExportEntry> entries,
        string operation,
        string saveMode = "copy",
        string? parametersJson = null)
    {
        var list = entries.ToList();
        if (list.Count == 0)
        {
            return 0;
        }

        // One timestamp is taken before the transaction and shared by every record in the batch.
        var now = Now();
        return Write((c, t) =>
        {
            var inserted = 0;
            foreach (var entry in list)
            {
                long id;
                using (var find = Cmd(c, t, "SELECT id FROM images WHERE path = @p0", entry.SourcePath))
                {
                    // A source path with no images row is skipped silently, so the return value
                    // can be smaller than the number of entries.
                    if (find.ExecuteScalar() is not long value)
                    {
                        continue;
                    }

                    id = value;
                }

                using var insert = Cmd(
                    c,
                    t,
                    "INSERT INTO export_records (image_id, operation, output_path, save_mode, parameters_json, created_at)\n"
                        + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    id,
                    operation,
                    entry.OutputPath,
                    saveMode,
                    parametersJson,
                    now);
                inserted += insert.ExecuteNonQuery();
            }

            return inserted;
        });
    }

    /// <summary>某张图的导出记录，从早到晚。</summary>
    public IReadOnlyList<ExportRecord> GetExportRecords(long imageId)
    {
        return Read(c =>
        {
            // Records from one batch share the same created_at, so id breaks the tie and keeps
            // their insertion order.
            using var cmd = Cmd(
                c,
                null,
                "SELECT id, image_id, operation, output_path, save_mode, parameters_json, created_at\n"
                    + "FROM export_records WHERE image_id = @p0 ORDER BY created_at, id",
                imageId);
            using var r = cmd.ExecuteReader();
            var list = new List<ExportRecord>();
            while (r.Read())
            {
                list.Add(new ExportRecord
                {
                    Id = r.GetInt64(0),
                    ImageId = r.GetInt64(1),
                    Operation = r.GetString(2),
                    OutputPath = r.GetString(3),
                    SaveMode = r.GetString(4),
                    ParametersJson = NullableString(r, 5),
                    CreatedAt = r.GetDouble(6),
                });
            }

            return list;
        });
    }

    /// <summary>
    /// Width and height are read as 64-bit values and narrowed to int; NULL stays null.
    /// </summary>
    private static ImageRecord ReadImage(SqliteDataReader r) =>
        new()
        {
            Id = r.GetInt64(0),
            Path = r.GetString(1),
            Filename = r.GetString(2),
            Format = r.GetString(3),
            Width = NullableLong(r, 4) is { } width ? (int)width : null,
            Height = NullableLong(r, 5) is { } height ? (int)height : null,
            FileSize = r.GetInt64(6),
            CreatedAt = NullableDouble(r, 7),
            ModifiedAt = r.GetDouble(8),
            ThumbnailPath = NullableString(r, 9),
            ThumbnailModifiedAt = NullableDouble(r, 10),
            FileHash = NullableString(r, 11),
            PerceptualFeature = NullableBlob(r, 12),
            ExifJson = NullableString(r, 13),
            LastScannedAt = r.GetDouble(14),
        };

    /// <summary>全部相册，按 sort_index 排。</summary>
    public IReadOnlyList<Album> GetAlbums()
    {
        return Read(c =>
        {
            // id breaks ties between albums with equal sort_index.
            using var cmd = Cmd(c, null, "SELECT id, name, created_at, sort_index FROM albums ORDER BY sort_index, id");
            using var r = cmd.ExecuteReader();
            var list = new List<Album>();
            while (r.Read())
            {
                list.Add(new Album(r.GetInt64(0), r.GetString(1), r.GetDouble(2), r.GetInt32(3)));
            }

            return list;
        });
    }

    /// <summary>
    /// Counts albums under the read lock. TryCreateAlbum uses the same helper inside its own
    /// transaction.
    /// </summary>
    public int AlbumCount() => Read(c => CountAlbums(c, null));

    private static int CountAlbums(SqliteConnection c, SqliteTransaction? t)
    {
        using var cmd = Cmd(c, t, "SELECT count(*) FROM albums");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>建新相册。超出相册数上限时不建，album 为 null、返回 false。</summary>
    public bool TryCreateAlbum(string name, bool isPro, out Album? album)
    {
        // The name is validated before any lock or transaction. An empty or whitespace-only name
        // throws ArgumentException and nothing is written.
        var trimmed = CleanAlbumName(name);
        var now = Now();
        album = Write((c, t) =>
        {
            // The count and the limit check run in the same transaction as the insert, so the
            // limit is judged against the current number of albums.
            if (!AlbumPolicy.CanCreateAlbum(CountAlbums(c, t), isPro))
            {
                return null;
            }

            int sortIndex;
            using (var maxCmd = Cmd(c, t, "SELECT MAX(sort_index) FROM albums"))
            {
                // MAX returns NULL on an empty table, which gives 0. Otherwise the new index is
                // max + 1: existing indexes 0, 1, 4 give 5. Gaps left by deletions are not reused.
                sortIndex = maxCmd.ExecuteScalar() is long max ? (int)max + 1 : 0;
            }

            using var insert = Cmd(c, t, "INSERT INTO albums (name, created_at, sort_index) VALUES (@p0, @p1, @p2); SELECT last_insert_rowid();", trimmed, now, sortIndex);
            var id = (long)insert.ExecuteScalar()!;
            return new Album(id, trimmed, now, sortIndex);
        });
        // album is null exactly when the limit check refused to create one.
        return album != null;
    }

    /// <summary>改相册名。这里不判重。</summary>
    public bool RenameAlbum(long id, string name)
    {
        var trimmed = CleanAlbumName(name);
        return Write((c, t) =>
        {
            using var cmd = Cmd(c, t, "UPDATE albums SET name = @p0 WHERE id = @p1", trimmed, id);
            // Returns false when no album has this id.
            return cmd.ExecuteNonQuery() > 0;
        });
    }

    /// <summary>删相册（连相册项一起删）。</summary>
    public bool DeleteAlbum(long id)
    {
        return Write((c, t) =>
        {
            // Member rows are deleted first, in the same transaction as the album row. The result
            // reports only whether the album row existed.
            using (var delItems = Cmd(c, t, "DELETE FROM album_items WHERE album_id = @p0", id))
            {
                delItems.ExecuteNonQuery();
            }

            using var cmd = Cmd(c, t, "DELETE FROM albums WHERE id = @p0", id);
            return cmd.ExecuteNonQuery() > 0;
        });
    }

    private static string CleanAlbumName(string? name)
    {
        // null is treated as empty; surrounding whitespace is removed before the emptiness check.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("album name is empty", nameof(name));
        }

        return trimmed;
    }

    /// <summary>相册里的成员，按加入时间排（同一时刻按加入先后）。</summary>
    public IReadOnlyList<AlbumItem> GetAlbumItems(long albumId)
    {
        return Read(c =>
        {
            // rowid breaks ties between members added at the same instant, such as a batch from
            // AddToAlbum.
            using var cmd = Cmd(
                c,
                null,
                "SELECT album_id, path, bookmark, added_at FROM album_items WHERE album_id = @p0 ORDER BY added_at, rowid",
                albumId);
            return ReadItems(cmd);
        });
    }

    /// <summary>相册里 path 是给定集合的成员（按集合顺序）。不命中的不返回。path 按 BINARY 精确匹配。</summary>
    public IReadOnlyList<AlbumItem> GetAlbumItems(long albumId, IEnumerable<string> paths)
    {
        // The results follow the first occurrence of each distinct path, with one query per path.
        var distinct = paths.Distinct(StringComparer.Ordinal).ToList();
        if (distinct.Count == 0)
        {
            return [];
        }

        return Read(c =>
        {
            var found = new List<AlbumItem>();
            foreach (var path in distinct)
            {
                using var cmd = Cmd(
                    c,
                    null,
                    "SELECT album_id, path, bookmark, added_at FROM album_items WHERE album_id = @p0 AND path = @p1",
                    albumId,
                    path);
                found.AddRange(ReadItems(cmd));
            }

            return found;
        });
    }

    /// <summary>某个 path 在各相册里的成员，按相册 id 排。</summary>
    public IReadOnlyList<AlbumItem> GetAlbumItemsByPath(string path)
    {
        return Read(c =>
        {
            // Returns the memberships of this exact path across all albums, ordered by album id.
            using var cmd = Cmd(
                c,
                null,
                "SELECT album_id, path, bookmark, added_at FROM album_items WHERE path = @p0 ORDER BY album_id",
                path);
            return ReadItems(cmd);
        });
    }

    /// <summary>把图片加进相册：要是普通文件（不是的计入 missing）；有 resolver 时给每个成员取一份文件引用，取不到就不带。
    /// 已在相册里的不重复加入。result.items 是真正新插入的成员。</summary>
    public AlbumAddResult AddToAlbum(
        long albumId,
        IEnumerable<string> paths,
        IFileReferenceResolver? resolver = null,
        Func<string, bool>? isRegularFile = null)
    {
        // The default check is File.Exists, which returns false for directories and for paths that
        // do not exist.
        isRegularFile ??= File.Exists;

        var now = Now();
        var candidates = new List<AlbumItem>();
        // Repeated paths are dropped before any check, so a duplicate is counted neither as
        // missing nor as already present.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var missing = 0;
        foreach (var path in paths)
        {
            if (!seen.Add(path))
            {
                continue;
            }

            if (!isRegularFile(path))
            {
                missing++;
                continue;
            }

            byte[]? reference = null;
            // The file check and the resolver both run outside the lock. A resolver exception
            // leaves the reference null and does not block the item.
            try
            {
                reference = resolver?.CreateReference(path);
            }
            catch
            {
                // 取不到引用就只记路径。
            }

            // Every candidate shares one added_at timestamp.
            candidates.Add(new AlbumItem(albumId, path, reference, now));
        }

        var inserted = InsertAlbumItems(candidates);
        // The middle count covers candidates that were not inserted: paths already in the album,
        // or every candidate if the album id does not exist. For example, 5 paths with 1
        // duplicate, 1 missing and 1 already a member give 2 inserted, 1 skipped and 1 missing.
        return new AlbumAddResult(inserted, candidates.Count - inserted.Count, missing);
    }

    /// <summary>把成员记录写进相册（INSERT OR IGNORE）；返回真正插入的成员。</summary>
    public IReadOnlyList<AlbumItem> InsertAlbumItems(IEnumerable<AlbumItem> items)
    {
        var list = items.ToList();
        if (list.Count == 0)
        {
            return [];
        }

        return Write((c, t) =>
        {
            var inserted = new List<AlbumItem>();
            foreach (var item in list)
            {
                // INSERT OR IGNORE skips a row that breaks a constraint, such as an existing
                // membership. The EXISTS guard inserts nothing when the album id is unknown, and
                // in both cases the affected-row count is 0.
                using var insert = Cmd(
                    c,
                    t,
                    "INSERT OR IGNORE INTO album_items (album_id, path, bookmark, added_at)\n"
                        + "SELECT @p0, @p1, @p2, @p3 WHERE EXISTS (SELECT 1 FROM albums WHERE id = @p0)",
                    item.AlbumId,
                    item.Path,
                    item.Reference,
                    item.AddedAt);
                if (insert.ExecuteNonQuery() > 0)
                {
                    // The item is returned as it was passed in; the row is not read back.
                    inserted.Add(item);
                }
            }

            return inserted;
        });
    }

    /// <summary>按记录删（先取回将要删掉的内容，用于撤销）。</summary>
    public IReadOnlyList<AlbumItem> RemoveAlbumItems(IEnumerable<AlbumItem> items)
    {
        var list = items.ToList();
        if (list.Count == 0)
        {
            return [];
        }

        return Write((c, t) =>
        {
            var removed = new List<AlbumItem>();
            foreach (var item in list)
            {
                // The select runs before the delete in the same transaction. The returned items
                // are therefore the stored rows, with their stored reference and added_at.
                // Matching uses only AlbumId and Path, and input entries with no stored row
                // contribute nothing.
                using (var select = Cmd(
                    c,
                    t,
                    "SELECT album_id, path, bookmark, added_at FROM album_items WHERE album_id = @p0 AND path = @p1",
                    item.AlbumId,
                    item.Path))
                {
                    removed.AddRange(ReadItems(select));
                }

                using var delete = Cmd(c, t, "DELETE FROM album_items WHERE album_id = @p0 AND path = @p1", item.AlbumId, item.Path);
                delete.ExecuteNonQuery();
            }

            return removed;
        });
    }

    /// <summary>从相册里删成员（不在的忽略；先取回将要删掉的内容）。</summary>
    public IReadOnlyList<AlbumItem> RemoveFromAlbum(long albumId, IEnumerable<string> paths) =>
        RemoveAlbumItems(paths.Distinct(StringComparer.Ordinal).Select(p => new AlbumItem(albumId, p, null, 0)));

    /// <summary>清理失效的成员（调用方已经确认它们的文件没了；在写事务里再删一遍，返回删掉的）。</summary>
    public IReadOnlyList<AlbumItem> CleanMissing(IEnumerable<AlbumItem> missing) => RemoveAlbumItems(missing);

    /// <summary>把图片从所有相册里删掉；返回被删掉的成员。</summary>
    public IReadOnlyList<AlbumItem> RemoveFromAllAlbums(IEnumerable<string> paths)
    {
        // Paths are de-duplicated before the transaction; empty input returns an empty list
        // without locking.
        var distinct = paths.Distinct(StringComparer.Ordinal).ToList();
        if (distinct.Count == 0)
        {
            return [];
        }

        return Write((c, t) =>
        {
            var removed = new List<AlbumItem>();
            foreach (var path in distinct)
            {
                // Rows are captured before deletion so the caller receives every membership of the
                // path across all albums.
                using (var select = Cmd(
                    c,
                    t,
                    "SELECT album_id, path, bookmark, added_at FROM album_items WHERE path = @p0",
                    path))
                {
                    removed.AddRange(ReadItems(select));
                }

                using var delete = Cmd(c, t, "DELETE FROM album_items WHERE path = @p0", path);
                delete.ExecuteNonQuery();
            }

            return removed;
        });
    }

    /// <summary>文件或文件夹改名、移动后改相册成员的路径；目标路径已在同一相册里时丢掉旧项，免得撞主键。</summary>
    public void UpdateAlbumPaths(IEnumerable<AlbumPathMove> moves)
    {
        // Moves whose source and target paths are equal (ordinal compare) are dropped; if none
        // remain, no transaction is opened.
        var list = moves.Where(m => m.From != m.To).ToList();
        if (list.Count == 0)
        {
            return;
        }

        Write((c, t) =>
        {
            foreach (var move in list)
            {
                // The exact path is moved first. This covers a moved file, or a member whose path
                // equals the moved folder itself.
                MovePath(c, t, move.From, move.To);

                // 移动的是文件夹时，文件夹里的所有相册项路径也得一并改到新位置，
                // 否则文件到了新位置、相册项还指向旧路径，就会被当成缺失项清理。
                var fromPrefix = WithTrailingSeparator(move.From);
                // Both prefixes end in a separator, so moving "C:\a" does not catch "C:\ab\x.jpg".
                // For example, "C:\a\x\1.jpg" becomes "D:\b\" + "x\1.jpg" for a move from "C:\a"
                // to "D:\b".
                var toPrefix = WithTrailingSeparator(move.To);
                // Matching paths are collected first and then moved one by one through MovePath,
                // so each gets the same same-album collision handling.
                var stale = new List<string>();
                using (var cmd = Cmd(
                    c,
                    t,
                    "SELECT DISTINCT path FROM album_items WHERE substr(path, 1, length(@p0)) = @p0",
                    fromPrefix))
                {
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        stale.Add(r.GetString(0));
                    }
                }

                foreach (var stalePath in stale)
                {
                    MovePath(c, t, stalePath, toPrefix + stalePath[fromPrefix.Length..]);
                }
            }
        });
    }

    /// <summary>
    /// Adds the platform separator only when the path ends in neither '\\' nor '/'.
    /// </summary>
    private static string WithTrailingSeparator(string path) =>
        path.EndsWith('\\') || path.EndsWith('/') ? path : $"{path}{Path.DirectorySeparatorChar}";

    private static void MovePath(SqliteConnection c, SqliteTransaction t, string from, string to)
    {
        // First drops the old row in each album that already contains the target path. There the
        // existing target row wins, keeping its own reference and added_at. In albums without the
        // target, the row is simply renamed by the update below.
        using (var del = Cmd(
            c,
            t,
            "DELETE FROM album_items WHERE path = @p0 AND album_id IN (SELECT album_id FROM album_items WHERE path = @p1)",
            from,
            to))
        {
            del.ExecuteNonQuery();
        }

        using var upd = Cmd(c, t, "UPDATE album_items SET path = @p0 WHERE path = @p1", to, from);
        upd.ExecuteNonQuery();
    }

    /// <summary>
    /// Expects the columns album_id, path, bookmark, added_at in that order, and every caller
    /// selects them that way. The reader is consumed and disposed here.
    /// </summary>
    private static List<AlbumItem> ReadItems(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        var list = new List<AlbumItem>();
        while (r.Read())
        {
            list.Add(new AlbumItem(r.GetInt64(0), r.GetString(1), NullableBlob(r, 2), r.GetDouble(3)));
        }

        return list;
    }
}
