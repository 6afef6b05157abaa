using System.Text.Json;

namespace Belvafen.Agent.Core.Backend;

/// <summary>
/// Response from a check-update call.
/// </summary>
public sealed record AgentUpdate(
    string Version,
    string Notes,
    bool Required,
    string? DownloadUrl = null,
    string? Sha256 = null,
    long? Size = null);

/// <summary>
/// One aggregated metric entry for upload.
/// </summary>
public sealed record MetricUpload(
    DateTimeOffset BucketStart,
    string Category,
    string Key,
    long Count,
    long Bytes,
    long Seconds);

/// <summary>
/// Wraps the metric batch in an object, so the JSON body is an object with a "Metrics" array rather
/// than a bare array.
/// </summary>
public sealed record MetricUploadRequest(MetricUpload[] Metrics);

/// <summary>
/// Accepted is the count the server reports taking from the batch.
/// </summary>
public sealed record MetricUploadResponse(int Accepted);

/// <summary>
/// One event entry for upload.
/// </summary>
public sealed record EventUpload(
    string Id,
    string Type,
    DateTimeOffset OccurredAt,
    string Severity,
    JsonElement Data);

/// <summary>
/// Each event's Data is a JsonElement and is written back out as the JSON it holds.
/// </summary>
public sealed record EventUploadRequest(EventUpload[] Events);
