namespace Belvafen.Agent.Core.Metrics;

/// <summary>
/// One aggregated metric, matching the server's <c>MetricRow</c> bare-array response.
/// </summary>
/// <param name="BucketStart">Hour bucket (UTC), exact round-trip format on the wire.</param>
/// <param name="Category">Low-cardinality metric name.</param>
/// <param name="Key">0 for totals; app name for <c>app_active_seconds</c>; 0/1/2/3 for <c>error_count</c>.</param>
/// <param name="Count">Count, or failed-submission count for <c>error_count</c>.</param>
/// <param name="Bytes">Bytes, or success count for <c>error_count</c>.</param>
/// <param name="Seconds">Seconds.</param>
public sealed record MetricRow(
    DateTimeOffset BucketStart,
    string Category,
    string Key,
    long Count,
    long Bytes,
    long Seconds);
