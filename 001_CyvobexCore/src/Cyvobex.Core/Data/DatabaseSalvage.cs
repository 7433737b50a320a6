/*
 * Moves a damaged SQLite database and its -wal, -shm and -journal companions aside under a
 * timestamped name, then reads what it can of four known tables into an already-prepared target
 * database. TrySetAside does the renaming and undoes partial moves on failure. Salvage takes
 * result.PreservedFiles and result.DamagedFilePath, copies the preserved files into a temporary
 * directory, and scans each table by ascending rowid. When a read throws, FindNextReadable uses
 * Probe to find the next rowid that can still be reached, and the skipped span is added to an
 * upper bound on lost rows. When nothing further is readable, that bound comes from
 * sqlite_sequence.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Cyvobex.Core.Diagnostics;

namespace Cyvobex.Core.Data;

/// <summary>
/// 整库还打不开时的顺序：原名保留 → 抢救（能读多少读多少）→ 起空库。
/// 抢救一步从头到尾只有一个目标：把坏库里还读得出来的记录搬进拿来放抢救结果的新库。
/// 任何一步出问题都不该让启动停在那里——再失败也不过是空库加几份留在原地的文件。
/// </summary>
internal static class DatabaseSalvage {
    private const string LogArea = "Database";

    /// <summary>
    /// Only these tables are copied, and in this order; any other table except grdb_migrations and
    /// sqlite_* tables is only logged as unknown.
    /// </summary>
    private static readonly string[] Tables = ["albums", "album_items", "images", "export_records"];

    /// <summary>一张表最多认多少段坏区间，再多就不再往下找，丢失数记为未知。</summary>
    private const int MaxDamagedRanges = 10000;

    /// <summary>
    /// 把坏库（加它的 -wal / -shm / -journal）攒到一份改名上去，这个文件名上将来再也不会有人读或写数据库。
    ///
    /// 这一步真的失败（权限、只有一份的驱动器转不开等）返回 false，调用方就当没开过坏库，
    /// 别去碰那个文件：留在原地以后什么工具还能捞。部分移动已经发生过就回滚，
    /// 回滚也不行说明那个文件已经改过名，数据没丢，只记一条日志。
    /// </summary>
    public static bool TrySetAside(string fullPath, DateTime localNow, out List<(string OriginalPath, string NewPath)> moved, out string? error) {
        moved = [];
        error = null;
        string[] suffixes = ["", "-wal", "-shm", "-journal"];
        // The timestamp has one-second resolution, so two set-asides within the same second share
        // a base name; the loop then tries the suffixes -2 up to -99.
        string baseName = fullPath + ".damaged-" + localNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string? stem = null;
        for (int n = 1; n < 100 && stem == null; n++) {
            string candidate = n == 1 ? baseName : baseName + "-" + n.ToString(CultureInfo.InvariantCulture);
            // A candidate is taken only if none of its four variants exists as a file or a
            // directory, so a move can never land on an existing path.
            if (suffixes.All(s => !File.Exists(candidate + s) && !Directory.Exists(candidate + s))) {
                stem = candidate;
            }
        }
        // All 99 candidates are taken, so nothing has been moved yet.
        if (stem == null) {
            error = "no free name for " + baseName;
            return false;
        }
        try {
            foreach (string s in suffixes) {
                // Companions that do not exist are skipped, so moved holds exactly the renames
                // that a rollback must undo.
                if (File.Exists(fullPath + s)) {
                    File.Move(fullPath + s, stem + s);
                    moved.Add((fullPath + s, stem + s));
                }
            }
            return true;
        } catch (Exception ex) {
            error = ex.Message;
            // Renames are undone newest first; a failed undo is only logged, and moved is still
            // cleared, so the caller sees nothing as moved.
            for (int i = moved.Count - 1; i >= 0; i--) {
                try {
                    File.Move(moved[i].NewPath, moved[i].OriginalPath);
                } catch (Exception revert) {
                    Diag.Error(LogArea, $"改名保留失败后改回原名也失败（文件还在新名字下）: {moved[i].NewPath} -> {moved[i].OriginalPath}: {revert.Message}");
                }
            }
            moved.Clear();
            return false;
        }
    }

    /// <summary>
    /// 把坏库里还读得出来的行搬进 <paramref name="target"/> 已经建好表和索引的空库。
    /// 按 rowid 升序插入，没有 rowid 别名主键的表连 rowid 一起写过去，把原来的行号留下来。
    /// 写不进去的行记为没写进，不算坏段。
    /// </summary>
    public static void Salvage(DatabaseRecoveryResult result, SqliteConnection target) {
        // Nothing is copied or opened when the file is known not to be a database.
        if (result.NotADatabase) {
            result.SalvageError = "not a database";
            return;
        }
        string staging = Path.Combine(Path.GetTempPath(), "cyvobex-salvage-" + Guid.NewGuid().ToString("N")[..8]);
        try {
            Directory.CreateDirectory(staging);
            string copy = Path.Combine(staging, "damaged.sqlite");
            // 拷贝后开读，坏库一个字节都不动；-shm 不拷
            foreach ((string From, string To) in result.PreservedFiles) {
                // Strips the damaged path prefix from the preserved name to get the suffix, e.g.
                // DamagedFilePath + "-wal" gives "-wal", so each companion is copied next to
                // damaged.sqlite under the same suffix.
                string suffix = To[result.DamagedFilePath.Length..];
                if (suffix is "" or "-wal" or "-journal") {
                    File.Copy(To, copy + suffix);
                }
            }
            using SqliteConnection source = DatabaseOpener.Connect(copy, SqliteOpenMode.ReadWrite, false);
            source.Open();
            HashSet<string> sourceTables;
            try {
                // If even the table list cannot be read, the method returns with SalvageError set
                // and result.Tables left unset; the finally block still removes the staging
                // directory.
                sourceTables = ReadStrings(source, "SELECT name FROM sqlite_master WHERE type = 'table'").ToHashSet();
            } catch (Exception ex) {
                result.SalvageError = $"schema unreadable: {ex.Message}";
                Diag.Error(LogArea, $"抢救：坏库的表结构读不出，什么都救不回来: {ex.Message}");
                return;
            }
            HashSet<string> targetTables = ReadStrings(target, "SELECT name FROM sqlite_master WHERE type = 'table'").ToHashSet(StringComparer.Ordinal);
            var tables = new List<TableSalvage>();
            foreach (string name in Tables) {
                if (!sourceTables.Contains(name)) {
                    continue;
                }
                if (!targetTables.Contains(name)) {
                    // The table exists in the damaged file but not in the target, so it is
                    // recorded with zero counts and Readable false and is not scanned.
                    tables.Add(new TableSalvage(name, 0, 0, 0, null, 0, false));
                    continue;
                }
                TableSalvage done = SalvageTable(source, target, name);
                tables.Add(done);
                Diag.Info(LogArea, $"抢救 {name}: 读出 {done.Read}，写入 {done.Written}，没写进 {done.NotWritten}，坏段 {done.DamagedRanges}，估计丢失最多 {(done.LostAtMost is { } lost ? lost.ToString(CultureInfo.InvariantCulture) : "未知")}" + (done.Readable ? "" : "（整张表读不了）"));
            }
            foreach (string name in sourceTables.Where(n => !Tables.Contains(n) && n != "grdb_migrations" && !n.StartsWith("sqlite_", StringComparison.Ordinal))) {
                Diag.Warn(LogArea, $"抢救：不认识的表 {name}，没有抢救（坏库里还在）");
            }
            result.Tables = tables;
        } catch (Exception ex) {
            result.SalvageError = ex.Message;
            Diag.Error(LogArea, $"抢救中断: {ex}");
        } finally {
            try {
                Directory.Delete(staging, recursive: true);
            } catch {
                // 抢救拷贝在临时目录下，系统会自己清
            }
        }
    }

    private sealed record Column(string Name, string Type, int Pk);

    /// <summary>
    /// Reads columns in declaration order; a missing declared type becomes "", and pk is the
    /// column's position in the primary key, or 0 if it is not part of it.
    /// </summary>
    private static List<Column> Columns(SqliteConnection c, string table) {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT name, type, pk FROM pragma_table_info(@t) ORDER BY cid";
        cmd.Parameters.AddWithValue("@t", table);
        using SqliteDataReader r = cmd.ExecuteReader();
        var cols = new List<Column>();
        while (r.Read()) {
            cols.Add(new Column(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetInt32(2)));
        }
        return cols;
    }

    /// <summary>主键正好一列且类型是 INTEGER = GRDB 风格的 <c>id INTEGER PRIMARY KEY AUTOINCREMENT</c>（rowid 别名）。</summary>
    private static bool HasRowidAlias(List<Column> cols) {
        // A single primary key typed "integer" counts; a composite key or a lone TEXT key does
        // not, and then rowid is copied explicitly.
        return cols.Count(c => c.Pk > 0) == 1 && cols.Single(c => c.Pk > 0).Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Quotes an identifier and doubles any embedded quote, e.g. a"b becomes "a""b".
    /// </summary>
    private static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static TableSalvage SalvageTable(SqliteConnection source, SqliteConnection target, string table) {
        List<Column> dataCols;
        try {
            List<Column> src = Columns(source, table);
            // Only target columns that also exist in the source are copied, matched
            // case-insensitively and kept in target order; any other target column gets its
            // default.
            dataCols = Columns(target, table).Where(t => src.Any(s => s.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (dataCols.Count == 0) {
                throw new InvalidDataException("no common columns");
            }
        } catch (Exception ex) {
            Diag.Warn(LogArea, $"抢救 {table}: 列读不出: {ex.Message}");
            // With no usable columns no rows are read; the loss bound counts from 1, because
            // SequenceUpperBound raises long.MinValue to 1.
            return new TableSalvage(table, 0, 0, 0, SequenceUpperBound(source, table, long.MinValue), 0, false);
        }
        bool extraRowid = !HasRowidAlias(dataCols);
        string colList = string.Join(", ", dataCols.Select(c => Q(c.Name)));
        string insertCols = (extraRowid ? "rowid, " : "") + colList;
        // With an explicit rowid, the parameters are @v0 for rowid and then @v1..@vN; otherwise
        // @v1..@vN. For example, three columns and no alias give @v0..@v3, matching the order of
        // insertCols.
        List<SqliteParameter> parameters = Enumerable.Range(extraRowid ? 0 : 1, dataCols.Count + (extraRowid ? 1 : 0))
            .Select(i => new SqliteParameter("@v" + i, DBNull.Value))
            .ToList();

        int read = 0, written = 0, notWritten = 0;
        int damagedRanges;
        long lostAtMost = 0;
        bool lostKnown = true, readable = false;

        using SqliteTransaction tx = target.BeginTransaction();
        using SqliteCommand ins = target.CreateCommand();
        ins.Transaction = tx;
        // A row that conflicts is ignored and affects 0 rows; like a row whose insert throws, it
        // counts as not written and never as a damaged range.
        ins.CommandText = $"INSERT OR IGNORE INTO {Q(table)} ({insertCols}) VALUES ({string.Join(", ", parameters.Select(p => p.ParameterName))})";
        foreach (SqliteParameter p in parameters) {
            ins.Parameters.Add(p);
        }

        // 读到坏处就中断；从中断处往后找下一个读得出的 rowid 接着读，
        // 跳过的 rowid 数计入丢失上限
        long? resume = null;
        long? last = null;
        damagedRanges = 0;
        while (true) {
            long? brokenAt = null;
            try {
                using SqliteCommand scan = source.CreateCommand();
                scan.CommandText = $"SELECT rowid, {colList} FROM {Q(table)}" + (resume == null ? "" : " WHERE rowid >= @s") + " ORDER BY rowid";
                if (resume != null) {
                    scan.Parameters.AddWithValue("@s", resume.Value);
                }
                using SqliteDataReader r = scan.ExecuteReader();
                while (r.Read()) {
                    // brokenAt holds this rowid until every column value has been read, so a throw
                    // while reading values leaves it pointing at the unreadable row.
                    brokenAt = r.GetInt64(0);
                    var values = new object?[dataCols.Count];
                    for (int i = 0; i < dataCols.Count; i++) {
                        values[i] = r.GetValue(i + 1);
                    }
                    last = brokenAt;
                    brokenAt = null;
                    read++;
                    readable = true;
                    if (extraRowid) {
                        parameters[0].Value = last.Value;
                    }
                    for (int i = 0; i < dataCols.Count; i++) {
                        parameters[i + (extraRowid ? 1 : 0)].Value = values[i];
                    }
                    try {
                        if (ins.ExecuteNonQuery() > 0) {
                            written++;
                        } else {
                            notWritten++;
                        }
                    } catch (SqliteException) {
                        notWritten++;
                    }
                }
                // The reader ended normally, so the table is finished.
                break;
            } catch (Exception ex) when (ex is SqliteException or InvalidCastException or FormatException or OverflowException) {
                if (++damagedRanges > MaxDamagedRanges) {
                    lostKnown = false;
                    break;
                }
                long from;
                // Picks where to search next. It is the unreadable row itself; or the row after
                // the last one read in this pass; or, if this pass read nothing, the resume point
                // (long.MinValue on the first pass). E.g. rows up to 41 read fine, then Read
                // throws: from = 42.
                if (brokenAt is { } broken) {
                    from = broken;
                } else if (last is { } lastRead && (resume == null || lastRead >= resume.Value)) {
                    // Stops rather than overflow when the last row read is long.MaxValue.
                    if (lastRead == long.MaxValue) {
                        break;
                    }
                    from = lastRead + 1;
                } else {
                    from = resume ?? long.MinValue;
                }
                long? first = FindNextReadable(source, table, from, out long? firstRowid);
                if (first == null) {
                    // 往后再没有读得出的行：丢失数按序列值估上限
                    long? bound = SequenceUpperBound(source, table, from);
                    if (bound is { } b) {
                        lostAtMost += b;
                    } else {
                        lostKnown = false;
                    }
                    break;
                }
                // E.g. from = 50 and the next reachable rowid is 53: rowids 50–52 add 3 to the
                // bound, and resume becomes 51, where the rescan finds 53.
                lostAtMost += (firstRowid ?? first.Value) - from;
                resume = first;
            }
        }
        // Each table's rows are committed together in one transaction.
        tx.Commit();
        // An empty table that never hit damage still counts as readable.
        return new TableSalvage(table, read, written, notWritten, lostKnown ? lostAtMost : null, damagedRanges, readable || damagedRanges == 0);
    }

    /// <summary>从 <paramref name="from"/> 往上找 Probe 还读得通的最小位置：先按倍数放大步子找到一个读得通的点，再二分收窄。</summary>
    private static long? FindNextReadable(SqliteConnection source, string table, long from, out long? firstRowid) {
        firstRowid = null;
        // From lo = from, probes from+1, from+3, from+7, … with the step doubling after each
        // failure; from itself is never probed, so the row at from always counts as lost.
        long lo = from, step = 1;
        long? good = null;
        while (true) {
            // Clamps at long.MaxValue; if even that position fails, there is nothing further to
            // find.
            long top = lo > long.MaxValue - step ? long.MaxValue : lo + step;
            if (Probe(source, table, top, out long? first)) {
                good = top;
                firstRowid = first;
                break;
            }
            lo = top;
            if (top == long.MaxValue) {
                return null;
            }
            // Above this value, doubling the step would pass long.MaxValue, so the step is clamped
            // instead.
            step = step > 4611686018427387903L ? long.MaxValue : step * 2;
        }
        // Invariant: lo is failing (or is the unprobed start) and good succeeds; halving until
        // they are adjacent leaves the smallest succeeding position.
        while (good!.Value - lo > 1) {
            long mid = lo + (good.Value - lo) / 2;
            if (Probe(source, table, mid, out long? first)) {
                good = mid;
                firstRowid = first;
            } else {
                lo = mid;
            }
        }
        return good;
    }

    /// <summary>
    /// Returns true when a seek from k by rowid runs without a SqliteException, which does not
    /// prove that the row's columns can be read; first is the smallest rowid ≥ k, or null if there
    /// is none.
    /// </summary>
    private static bool Probe(SqliteConnection source, string table, long k, out long? first) {
        first = null;
        try {
            using SqliteCommand cmd = source.CreateCommand();
            cmd.CommandText = "SELECT rowid FROM " + Q(table) + " WHERE rowid >= @k ORDER BY rowid LIMIT 1";
            cmd.Parameters.AddWithValue("@k", k);
            if (cmd.ExecuteScalar() is long v) {
                first = v;
            }
            return true;
        } catch (SqliteException) {
            return false;
        }
    }

    /// <summary>按 sqlite_sequence 里的序列值估 <paramref name="from"/>（至少 1）到序列值之间的行数上限；没有序列值时为 null。</summary>
    private static long? SequenceUpperBound(SqliteConnection source, string table, long from) {
        try {
            using SqliteCommand cmd = source.CreateCommand();
            cmd.CommandText = "SELECT seq FROM sqlite_sequence WHERE name = @t";
            cmd.Parameters.AddWithValue("@t", table);
            if (cmd.ExecuteScalar() is long seq) {
                // E.g. seq = 120 and from = 101 gives 20; a start below 1 counts from 1, and a
                // sequence value below the start gives 0.
                long first = Math.Max(from, 1);
                return seq >= first ? seq - first + 1 : 0;
            }
            return null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Collects the first column of every row as a string.
    /// </summary>
    private static List<string> ReadStrings(SqliteConnection c, string sql) {
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using SqliteDataReader r = cmd.ExecuteReader();
        var result = new List<string>();
        while (r.Read()) {
            result.Add(r.GetString(0));
        }
        return result;
    }
}
