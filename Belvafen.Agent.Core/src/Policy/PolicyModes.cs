/*
 * Policy modes read from and written to JSON as snake_case strings fixed by attributes.
 */
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Policy;

[JsonConverter(typeof(JsonStringEnumConverter<UsbMode>))]
public enum UsbMode
{
    /// <summary>
    /// The attribute, not the member name, sets the JSON text, so "read_only" maps to ReadOnly.
    /// </summary>
    [JsonStringEnumMemberName("allow")]
    Allow = 0,
    [JsonStringEnumMemberName("read_only")]
    ReadOnly = 1,
    [JsonStringEnumMemberName("block")]
    Block = 2,
}

[JsonConverter(typeof(JsonStringEnumConverter<WebMode>))]
public enum WebMode
{
    [JsonStringEnumMemberName("monitor")]
    Monitor = 0,
    [JsonStringEnumMemberName("block")]
    Block = 1,
}
