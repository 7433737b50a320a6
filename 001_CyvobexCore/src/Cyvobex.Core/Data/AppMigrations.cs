/*
 * Defines the SQLite schema as an ordered list of named migrations. Each migration is a delegate
 * that runs one multi-statement SQL script through Exec, using the connection and optional
 * transaction it is handed.
 */
using Microsoft.Data.Sqlite;

namespace Cyvobex.Core.Data;

/// <summary>库结构迁移。只新增，不修改已发布的迁移。</summary>
public static class AppMigrations
{
    /// <summary>
    /// Public name of the table that records migrations, exposed as a constant so every caller uses
    /// the same name.
    /// </summary>
    public const string RecordTable = "grdb_migrations";

    /// <summary>
    /// Array order is the order in which migrations are applied; v2 references "images", so it must
    /// come after v1. The ON DELETE CASCADE clauses take effect only when SQLite foreign-key
    /// enforcement is on for the connection. The composite key on album_items keeps a path from
    /// appearing twice in the same album.
    /// </summary>
    public static IReadOnlyList<Migration> All { get; } = new Migration[]
    {
        new("v1_create_images", (c, t) => Exec(c, t,
            """
            CREATE TABLE "images" (
                "id" INTEGER PRIMARY KEY AUTOINCREMENT,
                "path" TEXT NOT NULL UNIQUE,
                "filename" TEXT NOT NULL,
                "format" TEXT NOT NULL,
                "width" INTEGER,
                "height" INTEGER,
                "file_size" INTEGER NOT NULL,
                "created_at" DOUBLE,
                "modified_at" DOUBLE NOT NULL,
                "thumbnail_path" TEXT,
                "thumbnail_modified_at" DOUBLE,
                "file_hash" TEXT,
                "perceptual_feature" BLOB,
                "exif_json" TEXT,
                "last_scanned_at" DOUBLE NOT NULL
            );
            CREATE INDEX "idx_images_file_hash" ON "images"("file_hash");
            CREATE INDEX "idx_images_modified_at" ON "images"("modified_at");
            """)),

        new("v2_create_export_records", (c, t) => Exec(c, t,
            """
            CREATE TABLE "export_records" (
                "id" INTEGER PRIMARY KEY AUTOINCREMENT,
                "image_id" INTEGER NOT NULL REFERENCES "images"("id") ON DELETE CASCADE,
                "operation" TEXT NOT NULL,
                "output_path" TEXT NOT NULL,
                "save_mode" TEXT NOT NULL,
                "parameters_json" TEXT,
                "created_at" DOUBLE NOT NULL
            );
            CREATE INDEX "idx_export_records_image_id" ON "export_records"("image_id");
            """)),

        // albums / album_items（相簿）
        new("v3_create_albums", (c, t) => Exec(c, t,
            """
            CREATE TABLE "albums" (
                "id" INTEGER PRIMARY KEY AUTOINCREMENT,
                "name" TEXT NOT NULL,
                "created_at" DOUBLE NOT NULL,
                "sort_index" INTEGER NOT NULL
            );
            CREATE TABLE "album_items" (
                "album_id" INTEGER NOT NULL REFERENCES "albums"("id") ON DELETE CASCADE,
                "path" TEXT NOT NULL,
                "bookmark" BLOB,
                "added_at" DOUBLE NOT NULL,
                PRIMARY KEY ("album_id", "path")
            );
            CREATE INDEX "idx_album_items_path" ON "album_items"("path");
            """)),

    };

    internal static void Exec(SqliteConnection c, SqliteTransaction? t, string sql)
    {
        using var cmd = c.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command whose Transaction does not match the
        // connection's active transaction, so the caller's transaction (or null) is bound before
        // running.
        cmd.Transaction = t;
        cmd.CommandText = sql;
        // A single ExecuteNonQuery runs every statement in the script, so one migration can create
        // a table and its indexes together.
        cmd.ExecuteNonQuery();
    }
}
