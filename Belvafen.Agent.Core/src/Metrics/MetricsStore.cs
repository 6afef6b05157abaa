using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Belvafen.Agent.Core.Metrics;

/// <summary>
/// Local metrics store backed by SQLite. Rows are aggregated by hour bucket, category, and key.
/// When exceeding <see cref="Capacity"/> distinct buckets, the oldest buckets are dropped as a complete unit.
/// </summary>
public sealed class MetricsStore
{
    /// <summary>
    /// Default capacity in distinct buckets.
    /// </summary>
    public const int DefaultCapacity = 50_000;

    /// <summary>
    /// Maximum length of a key. Longer keys are truncated.
    /// </summary>
    public const int MaxKeyLength = 255;

    private readonly string _connectionString;
    private readonly Func<bool>? _recordingAllowed;
    private readonly Lock _lock = new();

    /// <summary>
    /// Initializes a metrics store at <paramref name="dataDirectory"/>/metrics.db.
    /// </summary>
    public MetricsStore(string dataDirectory, int capacity = DefaultCapacity, Func<bool>? recordingAllowed = null)
    {
        // A capacity below 1 would make the eviction query drop every bucket, including the one
        // just written.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        Capacity = capacity;
        _recordingAllowed = recordingAllowed;

        // The directory must exist before SQLite can create the file in ReadWriteCreate mode.
        Directory.CreateDirectory(dataDirectory);
        FilePath = Path.Combine(dataDirectory, "metrics.db");
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();

        // The schema is created once here, so every later Open can assume the table exists.
        using var connection = Open();
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS metrics (
                bucket_start TEXT    NOT NULL,
                category     TEXT    NOT NULL,
                key          TEXT    NOT NULL,
                count        INTEGER NOT NULL DEFAULT 0,
                bytes        INTEGER NOT NULL DEFAULT 0,
                seconds      INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (bucket_start, category, key)
            );
            """);
    }

    /// <summary>
    /// Gets the database file path.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Gets the configured capacity.
    /// </summary>
    public int Capacity { get; }

    /// <summary>
    /// Floors <paramref name="at"/> to the hour, preserving the original offset.
    /// </summary>
    public static DateTimeOffset HourBucket(DateTimeOffset at) =>
        new(at.Year, at.Month, at.Day, at.Hour, 0, 0, at.Offset);

    /// <summary>
    /// Adds a value to the bucket containing <paramref name="at"/> (now if null) for the given category/key.
    /// When <see cref="_recordingAllowed"/> returns false, does not record. Returns the number of buckets evicted.
    /// </summary>
    public int Add(
        string category,
        string key,
        long count = 1,
        long bytes = 0,
        long seconds = 0,
        DateTimeOffset? at = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // Truncation happens before the row is keyed, so keys differing only past 255 characters
        // merge into one row.
        if (key.Length > MaxKeyLength)
        {
            key = key[..MaxKeyLength];
        }

        // The gate is checked only after argument validation, so invalid arguments still throw
        // while recording is off.
        if (_recordingAllowed is not null && !_recordingAllowed())
        {
            return 0;
        }

        // Buckets are stored as round-trip "O" text and compared as strings. That ordering matches
        // time order only when every bucket carries the same offset, so every time is kept in UTC,
        // whatever offset the caller's time carries.
        var bucket = HourBucket((at ?? DateTimeOffset.UtcNow).ToUniversalTime())
            .ToString("O", CultureInfo.InvariantCulture);

        // The lock serializes writers within this process; each call still opens its own unpooled
        // connection.
        lock (_lock)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The upsert adds into an existing row instead of replacing it, so repeated calls
                // in one hour accumulate.
                command.CommandText = """
                    INSERT INTO metrics (bucket_start, category, key, count, bytes, seconds)
                    VALUES ($bucket, $category, $key, $count, $bytes, $seconds)
                    ON CONFLICT (bucket_start, category, key) DO UPDATE SET
                        count = count + excluded.count,
                        bytes = bytes + excluded.bytes,
                        seconds = seconds + excluded.seconds;
                    """;
                command.Parameters.AddWithValue("$bucket", bucket);
                command.Parameters.AddWithValue("$category", category);
                command.Parameters.AddWithValue("$key", key);
                command.Parameters.AddWithValue("$count", count);
                command.Parameters.AddWithValue("$bytes", bytes);
                command.Parameters.AddWithValue("$seconds", seconds);
                command.ExecuteNonQuery();
            }

            int evicted;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Distinct buckets are ranked newest first and everything past the first $capacity
                // is deleted. With capacity 3 and buckets 10:00 to 14:00, 10:00 and 11:00 are
                // removed with all their categories.
                command.CommandText = """
                    DELETE FROM metrics WHERE bucket_start IN (
                        SELECT bucket_start FROM (
                            SELECT bucket_start FROM metrics
                            GROUP BY bucket_start ORDER BY bucket_start DESC LIMIT -1 OFFSET $capacity
                        )
                    );
                    """;
                command.Parameters.AddWithValue("$capacity", Capacity);
                // This counts deleted rows, not buckets, because ExecuteNonQuery returns affected
                // rows.
                evicted = command.ExecuteNonQuery();
            }

            // Insert and eviction commit together, so a failure never leaves the store over
            // capacity with the new row.
            transaction.Commit();
            return evicted;
        }
    }

    /// <summary>
    /// Reads all rows, oldest bucket first (category/key order within each bucket).
    /// </summary>
    public IReadOnlyList<MetricRow> Snapshot()
    {
        lock (_lock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT bucket_start, category, key, count, bytes, seconds
                FROM metrics ORDER BY bucket_start, category, key;
                """;

            var rows = new List<MetricRow>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // ParseExact with "O" relies on every stored bucket having been written by this
                // class in that format.
                rows.Add(new MetricRow(
                    DateTimeOffset.ParseExact(
                        reader.GetString(0),
                        "O",
                        CultureInfo.InvariantCulture),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt64(3),
                    reader.GetInt64(4),
                    reader.GetInt64(5)));
            }

            return rows;
        }
    }

    /// <summary>
    /// Deletes all rows whose bucket is at or before the <paramref name="through"/> hour. Returns the number deleted.
    /// </summary>
    public int DeleteThrough(DateTimeOffset through)
    {
        // Flooring first makes any time within an hour delete that whole hour, for example 13:45
        // deletes through the 13:00 bucket.
        var bucket = HourBucket(through.ToUniversalTime()).ToString("O", CultureInfo.InvariantCulture);
        lock (_lock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // The comparison is textual, which follows the same offset rule as the stored buckets.
            command.CommandText = "DELETE FROM metrics WHERE bucket_start <= $through;";
            command.Parameters.AddWithValue("$through", bucket);
            return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Gets the number of rows in the database.
    /// </summary>
    public int Count()
    {
        lock (_lock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM metrics;";
            // COUNT(*) counts rows, not buckets, so it can exceed Capacity.
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
