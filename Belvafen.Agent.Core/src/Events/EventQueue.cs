using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Belvafen.Agent.Core.Events;

/// <summary>
/// A bounded, file-backed FIFO of events. Every operation opens its own connection under one lock,
/// so calls from different threads are serialised.
/// </summary>
public sealed class EventQueue
{
    public const int DefaultCapacity = 10000;

    private readonly string _connectionString;
    private readonly Func<bool>? _recordingAllowed;
    private readonly Lock _lock = new();

    /// <summary>
    /// A capacity below 1 throws, so a trim can never empty the table just after an insert.
    /// </summary>
    public EventQueue(string dataDirectory, int capacity = DefaultCapacity, Func<bool>? recordingAllowed = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        Capacity = capacity;
        _recordingAllowed = recordingAllowed;

        Directory.CreateDirectory(dataDirectory);
        FilePath = Path.Combine(dataDirectory, "events.db");

        // Pooling off: the handle is opened and closed inside each operation, under _lock, so no
        // connection is ever handed between threads.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();

        using var connection = Open();
        // IF NOT EXISTS lets every start reopen an existing events.db without losing its rows.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS events (
                seq         INTEGER PRIMARY KEY AUTOINCREMENT,
                id          TEXT    NOT NULL UNIQUE,
                type        TEXT    NOT NULL,
                occurred_at TEXT    NOT NULL,
                severity    TEXT    NOT NULL,
                data        TEXT    NOT NULL
            );
            """);
    }

    public string FilePath { get; }

    public int Capacity { get; }

    /// <summary>Raised (from the caller's thread) whenever <see cref="Enqueue"/> records an event.</summary>
    public event EventHandler<AgentEvent>? Enqueued;

    /// <summary>
    /// Records an event unless the operator has paused event logging.
    /// Always adds a new row and keeps only the newest <see cref="Capacity"/> - which type survives
    /// is never a judgement made here.
    /// </summary>
    public int Enqueue(AgentEvent evt) => Enqueue(evt, always: false);

    /// <summary>
    /// Records an event even while logging is paused.
    /// </summary>
    public int EnqueueAlways(AgentEvent evt) => Enqueue(evt, always: true);

    /// <summary>
    /// Validation runs before the pause check, so an invalid event throws even while logging is
    /// paused.
    /// </summary>
    private int Enqueue(AgentEvent evt, bool always)
    {
        evt.Validate();

        // Unless the caller insists, a recording switch that says no means nothing is written.
        if (!always && _recordingAllowed?.Invoke() == false) return 0;

        // The insert and the trim share one transaction, so the table is never seen above
        // Capacity.
        int evicted;
        lock (_lock)
        {
            using var connection = Open();
            // A reader never sees the new row without the trim that goes with it.
            using var tx = connection.BeginTransaction();

            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = tx;

                // IGNORE makes a repeated id a no-op rather than an error.
                insert.CommandText = """
                    INSERT OR IGNORE INTO events (id, type, occurred_at, severity, data)
                    VALUES ($id, $type, $occurred_at, $severity, $data);
                    """;
                insert.Parameters.AddWithValue("$id", evt.Id);
                insert.Parameters.AddWithValue("$type", evt.Type);
                // Round-trip format with the offset, so the stamp parses back exactly.
                insert.Parameters.AddWithValue("$occurred_at",
                    evt.OccurredAt.ToString("O", CultureInfo.InvariantCulture));
                insert.Parameters.AddWithValue("$severity", evt.Severity);
                insert.Parameters.AddWithValue("$data", evt.DataJson);
                insert.ExecuteNonQuery();
            }

            using (var trim = connection.CreateCommand())
            {
                trim.Transaction = tx;

                // Keeps only the newest Capacity rows. SQLite's LIMIT -1 stands for "no limit", so
                // OFFSET skips the newest and everything older goes.
                trim.CommandText = """
                    DELETE FROM events
                    WHERE seq IN (SELECT seq FROM events ORDER BY seq DESC LIMIT -1 OFFSET $capacity);
                    """;
                trim.Parameters.AddWithValue("$capacity", Capacity);
                // With Capacity 10000 and 10001 rows, the OFFSET skips the 10000 newest and this
                // deletes 1. A duplicate id inserts nothing, so it usually evicts 0.
                evicted = trim.ExecuteNonQuery();
            }

            tx.Commit();
        }

        // The event is raised outside the lock, so a handler that calls back into the queue cannot
        // deadlock. It fires even when the insert was ignored as a duplicate.
        Enqueued?.Invoke(this, evt);
        return evicted;
    }

    /// <summary>Oldest first - the order events happened in is the order they are told in.</summary>
    public IReadOnlyList<AgentEvent> PeekBatch(int max)
    {
        // Rows are only read, never removed, so the same batch comes back until Delete runs.
        ArgumentOutOfRangeException.ThrowIfLessThan(max, 1);
        lock (_lock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT id, type, occurred_at, severity, data FROM events ORDER BY seq LIMIT $max;
                """;
            command.Parameters.AddWithValue("$max", max);

            var batch = new List<AgentEvent>(Math.Min(max, 128));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                batch.Add(new AgentEvent(
                    Id: reader.GetString(0),
                    Type: reader.GetString(1),
                    OccurredAt: DateTimeOffset.ParseExact(reader.GetString(2), "O",
                        CultureInfo.InvariantCulture),
                    Severity: reader.GetString(3),
                    DataJson: reader.GetString(4)));
            }
            return batch;
        }
    }

    /// <summary>Removes exactly what was handed to the transport - nothing that raced in since.</summary>
    public int Delete(IEnumerable<string> ids)
    {
        lock (_lock)
        {
            using var connection = Open();
            // Deletes by id, not by seq range, so events queued after the peek survive. Ids that
            // are missing just add 0 to the count.
            using var tx = connection.BeginTransaction();

            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "DELETE FROM events WHERE id = $id;";
            var idParam = command.Parameters.Add("$id", SqliteType.Text);

            int deleted = 0;
            foreach (var id in ids)
            {
                idParam.Value = id;
                deleted += command.ExecuteNonQuery();
            }
            tx.Commit();
            return deleted;
        }
    }

    public int Count()
    {
        lock (_lock)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM events;";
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
