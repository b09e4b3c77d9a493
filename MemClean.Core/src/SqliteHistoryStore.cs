/*
 * Persists memory-monitoring history in a SQLite file: system-wide snapshots, per-minute top
 * process groups, and cleanup records. The constructor resolves the path, builds a pooled
 * connection string and creates or upgrades the schema before it returns, so every later call
 * finds the tables ready. Each read and write takes the _sync lock and opens its own short-lived
 * connection, so calls from several threads on one instance run one at a time. Timestamps are
 * stored as Unix milliseconds and read back shifted to an offset fixed at construction.
 * ApplyRetention deletes expired rows and folds older raw system samples into one averaged row per
 * minute, all inside a single transaction.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MemClean.Core;

public sealed class SqliteHistoryStore : IDisposable
{
    /// <summary>
    /// Built once in the constructor; every connection opened by this instance uses it, so all of
    /// them share one pool.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes all database work on this instance, including the multi-statement transactions in
    /// InsertProcessGroupsTop50 and ApplyRetention; it does not coordinate with other instances or
    /// processes using the same file.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Applied to every timestamp read back. It is captured once, so a later change in the
    /// machine's offset does not change results; with +02:00, a stored 0 ms reads back as
    /// 1970-01-01 02:00 +02:00.
    /// </summary>
    private readonly TimeSpan _localOffset;

    public string DatabasePath { get; }

    public SqliteHistoryStore(string databasePath, TimeSpan? localOffset = null)
    {
        // Resolving to a full path here fixes a relative path against the current directory once,
        // so a later change of working directory cannot move the database.
        DatabasePath = Path.GetFullPath(databasePath);
        var directory = Path.GetDirectoryName(DatabasePath);
        // GetDirectoryName returns null or empty for a root path, and CreateDirectory would throw
        // on that.
        if (!string.IsNullOrEmpty(directory))
        {
            // CreateDirectory does nothing when the folder already exists, so reopening an
            // existing store is harmless.
            Directory.CreateDirectory(directory);
        }

        _localOffset = localOffset ?? DateTimeOffset.Now.Offset;

        // ReadWriteCreate makes the file if it is missing; pooling lets the open-per-call pattern
        // reuse native handles instead of reopening the file each time.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true
        };
        _connectionString = builder.ToString();
        // Runs last so the schema exists before any insert or query can be made through this
        // instance.
        InitializeSchema();
    }

    /// <summary>
    /// The caller owns the returned connection and disposes it with using; each public method opens
    /// its own.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    private void InitializeSchema()
    {
        lock (_sync)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // WAL lets readers and the writer overlap, and that journal mode persists in the file.
            // system_samples is keyed by ts_ms alone, so raw samples and minute averages share one
            // key space. process_samples allows one row per executable key per timestamp. The
            // index on (exe_key, ts_ms) serves per-process lookups over time; the cleanups index
            // serves newest-first reads.
            cmd.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS system_samples (
                ts_ms INTEGER PRIMARY KEY,
                is_minute_avg INTEGER NOT NULL DEFAULT 0,
                total_bytes INTEGER NOT NULL,
                available_bytes INTEGER NOT NULL,
                used_percent REAL NOT NULL,
                commit_bytes INTEGER NULL,
                commit_limit_bytes INTEGER NULL,
                standby_bytes INTEGER NULL,
                modified_bytes INTEGER NULL,
                free_zero_bytes INTEGER NULL,
                system_cache_bytes INTEGER NULL,
                kernel_paged_bytes INTEGER NOT NULL DEFAULT 0,
                kernel_nonpaged_bytes INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS process_samples (
                ts_ms INTEGER NOT NULL,
                exe_key TEXT NOT NULL,
                display_name TEXT NOT NULL,
                proc_count INTEGER NOT NULL,
                working_set_bytes INTEGER NOT NULL,
                private_bytes INTEGER NOT NULL,
                page_fault_count INTEGER NULL,
                handle_count INTEGER NULL,
                PRIMARY KEY (ts_ms, exe_key)
            );

            CREATE INDEX IF NOT EXISTS idx_process_samples_key_ts
            ON process_samples (exe_key, ts_ms);

            CREATE TABLE IF NOT EXISTS cleanups (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                ts_ms INTEGER NOT NULL,
                trigger_type TEXT NOT NULL,
                actions_json TEXT NOT NULL,
                before_avail_bytes INTEGER NOT NULL,
                after_avail_bytes INTEGER NOT NULL,
                freed_bytes INTEGER NOT NULL,
                available_after_90s_bytes INTEGER NULL,
                targets INTEGER NOT NULL,
                failed INTEGER NOT NULL,
                note TEXT NULL,
                total_bytes INTEGER NOT NULL DEFAULT 0,
                failure_breakdown_json TEXT NULL,
                extra_json TEXT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_cleanups_ts
            ON cleanups (ts_ms DESC);
            """;
            cmd.ExecuteNonQuery();

            // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a database made
            // before these columns were defined lacks them; these calls add any that are missing.
            EnsureProcessSampleColumns(conn);
            EnsureCleanupColumns(conn);
        }
    }

    /// <summary>
    /// Adds page_fault_count and handle_count to an older process_samples table; on a fresh
    /// database both already exist and nothing changes.
    /// </summary>
    private static void EnsureProcessSampleColumns(SqliteConnection conn)
    {
        bool hasPageFaults = false;
        bool hasHandles = false;

        using var check = conn.CreateCommand();
        // table_info returns one row per column, with the column name at ordinal 1.
        check.CommandText = "PRAGMA table_info(process_samples);";
        using (var reader = check.ExecuteReader())
        {
            while (reader.Read())
            {
                var colName = reader.GetString(1);
                // Compared without case because SQLite treats column names case-insensitively.
                if (string.Equals(colName, "page_fault_count", StringComparison.OrdinalIgnoreCase)) hasPageFaults = true;
                else if (string.Equals(colName, "handle_count", StringComparison.OrdinalIgnoreCase)) hasHandles = true;
            }
        }

        // Columns are added as nullable, so rows written before the upgrade read back with null
        // for these values.
        if (!hasPageFaults)
        {
            using var add = conn.CreateCommand();
            add.CommandText = "ALTER TABLE process_samples ADD COLUMN page_fault_count INTEGER NULL;";
            add.ExecuteNonQuery();
        }

        if (!hasHandles)
        {
            using var add = conn.CreateCommand();
            add.CommandText = "ALTER TABLE process_samples ADD COLUMN handle_count INTEGER NULL;";
            add.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same upgrade check for cleanups, covering three columns; each missing one is added as
    /// nullable so existing rows keep working.
    /// </summary>
    private static void EnsureCleanupColumns(SqliteConnection conn)
    {
        bool hasFailureBreakdown = false;
        bool hasExtraJson = false;
        bool hasAvailable90s = false;

        using var check = conn.CreateCommand();
        check.CommandText = "PRAGMA table_info(cleanups);";
        using (var reader = check.ExecuteReader())
        {
            while (reader.Read())
            {
                var colName = reader.GetString(1);
                if (string.Equals(colName, "failure_breakdown_json", StringComparison.OrdinalIgnoreCase)) hasFailureBreakdown = true;
                else if (string.Equals(colName, "extra_json", StringComparison.OrdinalIgnoreCase)) hasExtraJson = true;
                else if (string.Equals(colName, "available_after_90s_bytes", StringComparison.OrdinalIgnoreCase)) hasAvailable90s = true;
            }
        }

        if (!hasFailureBreakdown)
        {
            using var add = conn.CreateCommand();
            add.CommandText = "ALTER TABLE cleanups ADD COLUMN failure_breakdown_json TEXT NULL;";
            add.ExecuteNonQuery();
        }

        if (!hasExtraJson)
        {
            using var add = conn.CreateCommand();
            add.CommandText = "ALTER TABLE cleanups ADD COLUMN extra_json TEXT NULL;";
            add.ExecuteNonQuery();
        }

        if (!hasAvailable90s)
        {
            using var add = conn.CreateCommand();
            add.CommandText = "ALTER TABLE cleanups ADD COLUMN available_after_90s_bytes INTEGER NULL;";
            add.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// INSERT OR REPLACE means a second sample at the same millisecond overwrites the first,
    /// including a minute-average row that already holds that timestamp.
    /// </summary>
    public void InsertSystemSample(SystemMemorySnapshot sample)
    {
        lock (_sync)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            INSERT OR REPLACE INTO system_samples (
                ts_ms, is_minute_avg, total_bytes, available_bytes, used_percent,
                commit_bytes, commit_limit_bytes, standby_bytes, modified_bytes,
                free_zero_bytes, system_cache_bytes, kernel_paged_bytes, kernel_nonpaged_bytes
            ) VALUES (
                $ts, $avg, $total, $avail, $pct,
                $commit, $commitLimit, $standby, $modified,
                $freeZero, $sysCache, $kPaged, $kNonPaged
            );
            """;
            BindSystemSampleParameters(cmd, sample);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Clearing first lets one command be rebound many times, as ApplyRetention does in its
    /// per-bucket loop.
    /// </summary>
    private static void BindSystemSampleParameters(SqliteCommand cmd, SystemMemorySnapshot s)
    {
        cmd.Parameters.Clear();
        // Stored as whole milliseconds; any finer precision in the timestamp is dropped.
        cmd.Parameters.AddWithValue("$ts", s.Timestamp.ToUnixTimeMilliseconds());
        // Stored as 0 or 1; ReadSystemSample treats any nonzero value as true.
        cmd.Parameters.AddWithValue("$avg", s.IsMinuteAverage ? 1 : 0);
        cmd.Parameters.AddWithValue("$total", s.TotalBytes);
        cmd.Parameters.AddWithValue("$avail", s.AvailableBytes);
        cmd.Parameters.AddWithValue("$pct", s.UsedPercent);
        // Nullable counters become DBNull so the column holds SQL NULL rather than a missing
        // parameter value.
        cmd.Parameters.AddWithValue("$commit", (object?)s.CommitBytes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$commitLimit", (object?)s.CommitLimitBytes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$standby", (object?)s.StandbyBytes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$modified", (object?)s.ModifiedBytes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$freeZero", (object?)s.FreeZeroBytes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sysCache", (object?)s.SystemCacheBytes ?? DBNull.Value);
        // The kernel counters are non-nullable here, matching their NOT NULL columns.
        cmd.Parameters.AddWithValue("$kPaged", s.KernelPagedBytes);
        cmd.Parameters.AddWithValue("$kNonPaged", s.KernelNonPagedBytes);
    }

    /// <summary>
    /// Keeps the 50 groups with the largest private bytes, all stamped with the timestamp floored
    /// to its minute. With 80 groups, 50 rows are written; with 12, all 12. A later call in the
    /// same minute overwrites rows with matching keys but leaves earlier rows whose keys fall
    /// outside the new top 50.
    /// </summary>
    public void InsertProcessGroupsTop50(DateTimeOffset timestamp, IReadOnlyList<ProcessGroupSnapshot> groups)
    {
        var bucketTsMs = RetentionPolicy.FloorToMinuteUnixMs(timestamp);
        // OrderByDescending is stable, so groups with equal private bytes keep their input order
        // when the cut at 50 splits them.
        var samplesToInsert = groups.OrderByDescending(g => g.PrivateBytes).Take(50).ToList();

        lock (_sync)
        {
            using var conn = OpenConnection();
            // One transaction makes the batch commit or fail as a whole and avoids a separate
            // commit per row.
            using var transaction = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
            INSERT OR REPLACE INTO process_samples (
                ts_ms, exe_key, display_name, proc_count, working_set_bytes, private_bytes, page_fault_count, handle_count
            ) VALUES (
                $ts, $key, $name, $count, $ws, $priv, $faults, $handles
            );
            """;

            // Parameters are created once with fixed types and only their values change per row,
            // so the same command is reused for every insert.
            var pTs = cmd.Parameters.Add("$ts", SqliteType.Integer);
            var pKey = cmd.Parameters.Add("$key", SqliteType.Text);
            var pName = cmd.Parameters.Add("$name", SqliteType.Text);
            var pCount = cmd.Parameters.Add("$count", SqliteType.Integer);
            var pWs = cmd.Parameters.Add("$ws", SqliteType.Integer);
            var pPriv = cmd.Parameters.Add("$priv", SqliteType.Integer);
            var pFaults = cmd.Parameters.Add("$faults", SqliteType.Integer);
            var pHandles = cmd.Parameters.Add("$handles", SqliteType.Integer);

            foreach (var g in samplesToInsert)
            {
                // Every row shares the minute bucket, so all groups from one call line up at one
                // timestamp.
                pTs.Value = bucketTsMs;
                pKey.Value = g.Key;
                pName.Value = g.Name;
                pCount.Value = g.Count;
                pWs.Value = g.WorkingSetBytes;
                pPriv.Value = g.PrivateBytes;
                // A missing page fault or handle count is written as SQL NULL.
                pFaults.Value = (object?)g.PageFaultCount ?? DBNull.Value;
                pHandles.Value = (object?)g.HandleCount ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Returns the id of the new row, which UpdateCleanupAfter90s needs later.
    /// </summary>
    public long InsertCleanup(CleanupRecord cleanup)
    {
        lock (_sync)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // The SELECT runs on the same connection right after the INSERT, so last_insert_rowid
            // returns this row's id.
            cmd.CommandText = """
            INSERT INTO cleanups (
                ts_ms, trigger_type, actions_json, before_avail_bytes, after_avail_bytes,
                freed_bytes, available_after_90s_bytes, targets, failed, note, total_bytes, failure_breakdown_json, extra_json
            ) VALUES (
                $ts, $trigger, $actions, $before, $after,
                $freed, $after90s, $targets, $failed, $note, $total, $breakdown, $extra
            );
            SELECT last_insert_rowid();
            """;

            cmd.Parameters.AddWithValue("$ts", cleanup.Timestamp.ToUnixTimeMilliseconds());
            cmd.Parameters.AddWithValue("$trigger", cleanup.Trigger);
            // Actions are stored as a JSON array and read back by GetCleanups as a list of
            // strings.
            cmd.Parameters.AddWithValue("$actions", JsonSerializer.Serialize(cleanup.Actions));
            cmd.Parameters.AddWithValue("$before", cleanup.BeforeAvailableBytes);
            cmd.Parameters.AddWithValue("$after", cleanup.AfterAvailableBytes);
            cmd.Parameters.AddWithValue("$freed", cleanup.FreedBytes);
            cmd.Parameters.AddWithValue("$after90s", (object?)cleanup.AvailableAfter90sBytes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$targets", cleanup.Targets);
            cmd.Parameters.AddWithValue("$failed", cleanup.Failed);
            cmd.Parameters.AddWithValue("$note", (object?)cleanup.Note ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$total", cleanup.TotalBytes);
            // A null breakdown is stored as SQL NULL rather than the JSON text null; the same
            // holds for Extra below.
            var breakdownJson = cleanup.FailureBreakdown is not null ? JsonSerializer.Serialize(cleanup.FailureBreakdown) : null;
            cmd.Parameters.AddWithValue("$breakdown", (object?)breakdownJson ?? DBNull.Value);
            var extraJson = cleanup.Extra is not null ? JsonSerializer.Serialize(cleanup.Extra) : null;
            cmd.Parameters.AddWithValue("$extra", (object?)extraJson ?? DBNull.Value);

            // The INSERT yields no rows, so the scalar comes from the SELECT.
            object? result = cmd.ExecuteScalar();
            // SQLite integers come back as long; Convert covers any other boxed numeric type.
            return result is long lid
                ? lid
                : Convert.ToInt64(result);
        }
    }

    /// <summary>
    /// An id that matches no row updates nothing and raises no error; passing null clears a stored
    /// value.
    /// </summary>
    public void UpdateCleanupAfter90s(long cleanupId, long? availableAfter90sBytes)
    {
        lock (_sync)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            UPDATE cleanups
            SET available_after_90s_bytes = $after90s
            WHERE id = $id;
            """;
            cmd.Parameters.AddWithValue("$after90s", (object?)availableAfter90sBytes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", cleanupId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Both bounds are inclusive and rows come back oldest first, with raw samples and minute
    /// averages mixed; the list is empty when nothing matches.
    /// </summary>
    public IReadOnlyList<SystemMemorySnapshot> GetSystemSamples(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_sync)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            SELECT ts_ms, is_minute_avg, total_bytes, available_bytes, used_percent,
                   commit_bytes, commit_limit_bytes, standby_bytes, modified_bytes,
                   free_zero_bytes, system_cache_bytes, kernel_paged_bytes, kernel_nonpaged_bytes
            FROM system_samples
            WHERE ts_ms >= $from AND ts_ms <= $to
            ORDER BY ts_ms ASC;
            """;
            cmd.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            cmd.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());

            var list = new List<SystemMemorySnapshot>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(ReadSystemSample(reader));
            }
            return list;
        }
    }

    /// <summary>
    /// Column ordinals must match the SELECT order used both in GetSystemSamples and in
    /// ApplyRetention, since both read rows through here.
    /// </summary>
    private SystemMemorySnapshot ReadSystemSample(SqliteDataReader r)
    {
        // Maps SQL NULL to a null long for the optional counters.
        long? GetNullableInt64(SqliteDataReader reader, int ordinal) =>
            reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);

        return new SystemMemorySnapshot(
            Timestamp: DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(0)).ToOffset(_localOffset),
            TotalBytes: r.GetInt64(2),
            AvailableBytes: r.GetInt64(3),
            UsedPercent: r.GetDouble(4),
            CommitBytes: GetNullableInt64(r, 5),
            CommitLimitBytes: GetNullableInt64(r, 6),
            StandbyBytes: GetNullableInt64(r, 7),
            ModifiedBytes: GetNullableInt64(r, 8),
            FreeZeroBytes: GetNullableInt64(r, 9),
            SystemCacheBytes: GetNullableInt64(r, 10),
            KernelPagedBytes: r.GetInt64(11),
            KernelNonPagedBytes: r.GetInt64(12),
            IsMinuteAverage: r.GetInt32(1) != 0
        );
    }

    /// <summary>
    /// Timestamps here are minute buckets from InsertProcessGroupsTop50; bounds are inclusive, and
    /// rows sharing one timestamp come back in no defined key order.
    /// </summary>
    public IReadOnlyList<ProcessGroupSnapshot> GetProcessSamples(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_sync)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
            SELECT ts_ms, exe_key, display_name, proc_count, working_set_bytes, private_bytes, page_fault_count, handle_count
            FROM process_samples
            WHERE ts_ms >= $from AND ts_ms <= $to
            ORDER BY ts_ms ASC;
            """;
            cmd.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            cmd.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());

            var list = new List<ProcessGroupSnapshot>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Converted to the store's fixed offset, as for system samples.
                var ts = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)).ToOffset(_localOffset);
                list.Add(new ProcessGroupSnapshot(
                    Timestamp: ts,
                    Key: reader.GetString(1),
                    Name: reader.GetString(2),
                    Count: reader.GetInt32(3),
                    WorkingSetBytes: reader.GetInt64(4),
                    PrivateBytes: reader.GetInt64(5),
                    PageFaultCount: reader.IsDBNull(6) ? null : reader.GetInt64(6),
                    HandleCount: reader.IsDBNull(7) ? null : reader.GetInt64(7)
                ));
            }
            return list;
        }
    }

    /// <summary>
    /// A missing bound becomes long.MinValue or long.MaxValue so it matches every row; results are
    /// newest first and capped by limit when one is given.
    /// </summary>
    public IReadOnlyList<CleanupRecord> GetCleanups(DateTimeOffset? from = null, DateTimeOffset? to = null, int? limit = null)
    {
        lock (_sync)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();

            var fromMs = from?.ToUnixTimeMilliseconds() ?? long.MinValue;
            var toMs = to?.ToUnixTimeMilliseconds() ?? long.MaxValue;
            // limit is an int, so interpolating it into the SQL text cannot inject anything but a
            // number.
            var limitClause = limit.HasValue ? $"LIMIT {limit.Value}" : string.Empty;

            cmd.CommandText = $"""
            SELECT id, ts_ms, trigger_type, actions_json, before_avail_bytes, after_avail_bytes,
                   freed_bytes, available_after_90s_bytes, targets, failed, note, total_bytes, failure_breakdown_json, extra_json
            FROM cleanups
            WHERE ts_ms >= $from AND ts_ms <= $to
            ORDER BY ts_ms DESC
            {limitClause};
            """;
            cmd.Parameters.AddWithValue("$from", fromMs);
            cmd.Parameters.AddWithValue("$to", toMs);

            var results = new List<CleanupRecord>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                var ts = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).ToOffset(_localOffset);
                // If the stored JSON deserializes to null, an empty list is used so callers never
                // get null Actions.
                var actions = JsonSerializer.Deserialize<List<string>>(reader.GetString(3)) ?? new List<string>();
                long? availableAfter90s = reader.IsDBNull(7) ? null : reader.GetInt64(7);
                
                CleanupFailureBreakdown? breakdown = null;
                // NULL, blank or malformed JSON all leave the breakdown null; the exception is
                // swallowed so one bad row cannot fail the whole query.
                if (!reader.IsDBNull(12))
                {
                    var json = reader.GetString(12);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        try { breakdown = JsonSerializer.Deserialize<CleanupFailureBreakdown>(json); } catch { }
                    }
                }

                CleanupExtra? extra = null;
                // Same handling for the extra JSON: NULL, blank or unreadable text yields null.
                if (!reader.IsDBNull(13))
                {
                    var json = reader.GetString(13);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        try { extra = JsonSerializer.Deserialize<CleanupExtra>(json); } catch { }
                    }
                }

                results.Add(new CleanupRecord(
                    Timestamp: ts,
                    Trigger: reader.GetString(2),
                    Actions: actions,
                    BeforeAvailableBytes: reader.GetInt64(4),
                    AfterAvailableBytes: reader.GetInt64(5),
                    FreedBytes: reader.GetInt64(6),
                    Targets: reader.GetInt32(8),
                    Failed: reader.GetInt32(9),
                    Note: reader.IsDBNull(10) ? null : reader.GetString(10),
                    TotalBytes: reader.GetInt64(11),
                    FailureBreakdown: breakdown,
                    Extra: extra,
                    AvailableAfter90sBytes: availableAfter90s,
                    Id: id
                ));
            }
            return results;
        }
    }

    /// <summary>
    /// Returns the cleanup with the greatest ts_ms, or null when the table is empty; the lock is
    /// taken inside GetCleanups.
    /// </summary>
    public CleanupRecord? GetLatestCleanup()
    {
        var cleanups = GetCleanups(limit: 1);
        return cleanups.Count > 0 ? cleanups[0] : null;
    }

    public void ApplyRetention(DateTimeOffset now)
    {
        // The raw cutoff falls on a minute boundary, so each folded minute has all its raw samples.
        var cutoffRawMs = RetentionPolicy.FloorToMinuteUnixMs(now - RetentionPolicy.RawSampleRetention);
        // Unlike the raw cutoff, these cutoffs are not floored to a minute.
        var cutoffProcessMs = (now - RetentionPolicy.ProcessSampleRetention).ToUnixTimeMilliseconds();
        var cutoffAvgMs = (now - RetentionPolicy.MinuteAverageRetention).ToUnixTimeMilliseconds();
        var cutoffCleanupMs = (now - RetentionPolicy.CleanupRetention).ToUnixTimeMilliseconds();

        lock (_sync)
        {
            using var conn = OpenConnection();
            using var transaction = conn.BeginTransaction();

            // 1. Delete old minute averages and other expired data
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Deleting old system rows first removes both raw samples and minute averages
                // older than the average cutoff, so the steps below only see rows inside that
                // window.
                cmd.CommandText = """
                DELETE FROM system_samples WHERE ts_ms < $c30d;
                DELETE FROM process_samples WHERE ts_ms < $c7d;
                DELETE FROM cleanups WHERE ts_ms < $c90d;
                """;
                cmd.Parameters.AddWithValue("$c7d", cutoffProcessMs);
                cmd.Parameters.AddWithValue("$c30d", cutoffAvgMs);
                cmd.Parameters.AddWithValue("$c90d", cutoffCleanupMs);
                cmd.ExecuteNonQuery();
            }

            // 2. Aggregate raw samples past the raw retention into 1-min averages
            var rawSamples = new List<SystemMemorySnapshot>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Selects raw rows that are past the raw cutoff but still inside the average
                // window; raw rows newer than the cutoff stay as they are.
                cmd.CommandText = """
                SELECT ts_ms, is_minute_avg, total_bytes, available_bytes, used_percent,
                       commit_bytes, commit_limit_bytes, standby_bytes, modified_bytes,
                       free_zero_bytes, system_cache_bytes, kernel_paged_bytes, kernel_nonpaged_bytes
                FROM system_samples
                WHERE is_minute_avg = 0 AND ts_ms < $c24h AND ts_ms >= $c30d
                ORDER BY ts_ms ASC;
                """;
                cmd.Parameters.AddWithValue("$c24h", cutoffRawMs);
                cmd.Parameters.AddWithValue("$c30d", cutoffAvgMs);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    rawSamples.Add(ReadSystemSample(reader));
                }
            }

            // When nothing needs folding, the delete and insert are skipped, but the commit below
            // still applies step 1.
            if (rawSamples.Count > 0)
            {
                // Delete these raw samples after reading them
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // No lower bound is needed, because rows below the average cutoff were already
                    // removed in step 1; this deletes exactly the rows just read.
                    cmd.CommandText = "DELETE FROM system_samples WHERE is_minute_avg = 0 AND ts_ms < $c24h;";
                    cmd.Parameters.AddWithValue("$c24h", cutoffRawMs);
                    cmd.ExecuteNonQuery();
                }

                // Groups by minute, for example raw samples at 12:00:05, 12:00:35 and 12:01:10
                // give a 12:00 bucket with two samples and a 12:01 bucket with one. The query is
                // lazy and runs in the loop below, after the delete, which is fine because
                // rawSamples is already in memory.
                var buckets = rawSamples.GroupBy(s => RetentionPolicy.FloorToMinuteUnixMs(s.Timestamp))
                    .Select(g => RetentionPolicy.AverageBucket(g.Key, g.ToList(), _localOffset));

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // If a row already holds a bucket's minute timestamp, that row is kept and the
                    // new average is dropped.
                    cmd.CommandText = """
                    INSERT OR IGNORE INTO system_samples (
                        ts_ms, is_minute_avg, total_bytes, available_bytes, used_percent,
                        commit_bytes, commit_limit_bytes, standby_bytes, modified_bytes,
                        free_zero_bytes, system_cache_bytes, kernel_paged_bytes, kernel_nonpaged_bytes
                    ) VALUES (
                        $ts, $avg, $total, $avail, $pct,
                        $commit, $commitLimit, $standby, $modified,
                        $freeZero, $sysCache, $kPaged, $kNonPaged
                    );
                    """;
                    foreach (var bucket in buckets)
                    {
                        // Each bucket rebinds all parameters on the same command.
                        BindSystemSampleParameters(cmd, bucket);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // If any step throws, the transaction is disposed without commit and rolled back, so
            // the deletes and inserts apply together or not at all.
            transaction.Commit();
        }
    }

    /// <summary>
    /// ClearAllPools releases pooled connections for every connection string in the process, not
    /// only this store's, so the file handles held by pooling close.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
    }
}
