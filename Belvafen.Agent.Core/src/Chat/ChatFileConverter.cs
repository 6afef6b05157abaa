/*
 * Converts ChatFile values to and from JSON for System.Text.Json. Reading hands the whole parsed
 * value to ChatFiles.FromJson, so the parsing rules live in one place. Writing emits snake_case
 * keys by hand. Required fields are always written, optional ones are left out when null rather
 * than written as null, and the two sender names are nested under a sender object.
 */
using System;
using System.Text.Json;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// JSON mapping for <see cref="ChatFile"/> – the ONE wire shape, so the converter is a pure mirror of
/// <see cref="ChatFiles.FromJson"/> (tolerant read, full write) rather than a second copy of the schema
/// that could drift.
/// </summary>
public sealed class ChatFileConverter : System.Text.Json.Serialization.JsonConverter<ChatFile?>
{
    /// <summary>
    /// With HandleNull true, the serializer passes JSON null to Read and null values to Write
    /// instead of handling them itself, so both methods see nulls.
    /// </summary>
    public override bool HandleNull => true;

    public override ChatFile? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes exactly one JSON value and moves the reader past it, as Read must;
        // the using disposes the document once FromJson has returned.
        using var doc = JsonDocument.ParseValue(ref reader);
        return ChatFiles.FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ChatFile? value, JsonSerializerOptions options)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WriteString("name", value.Name);
        writer.WriteNumber("size", value.Size);
        if (value.Mime is not null) writer.WriteString("mime", value.Mime);
        writer.WriteString("kind", value.Kind);
        if (value.Caption is not null) writer.WriteString("caption", value.Caption);
        writer.WriteBoolean("risky", value.Risky);
        if (value.ExpiresAt is { } exp) writer.WriteString("expires_at", exp);
        writer.WriteBoolean("expired", value.Expired);
        if (value.Url is not null) writer.WriteString("url", value.Url);
        if (value.BatchId is not null) writer.WriteString("batch_id", value.BatchId);
        if (value.Width is { } w) writer.WriteNumber("width", w);
        if (value.Height is { } h) writer.WriteNumber("height", h);
        if (value.DurationS is { } d) writer.WriteNumber("duration_s", d);
        if (value.ThumbUrl is not null) writer.WriteString("thumb_url", value.ThumbUrl);
        // The sender object is written only when at least one name is set, so no empty object
        // appears; either name may be written alone.
        if (value.SenderName is not null || value.SenderFirst is not null)
        {
            writer.WriteStartObject("sender");
            if (value.SenderName is not null) writer.WriteString("name", value.SenderName);
            if (value.SenderFirst is not null) writer.WriteString("first_name", value.SenderFirst);
            writer.WriteEndObject();
        }
        if (value.Mine is { } m) writer.WriteBoolean("mine", m);
        if (value.Available is { } av) writer.WriteBoolean("available", av);
        if (value.State is not null) writer.WriteString("state", value.State);
        if (value.CreatedAt is { } t) writer.WriteString("created_at", t);
        if (value.Sha256 is not null) writer.WriteString("sha256", value.Sha256);
        writer.WriteEndObject();
    }
}
