using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Policy;

// Reflection-free JSON metadata for the policy model (NativeAOT readiness).
// Two concerns share this context:
//  - policy-cache.json written by the agent during the import-protection
//    window, where the agent cannot reach the backend for a fresh policy;
//    it is re-applied on the next WCD launch.
//  - The deployment payload: the backend DEFAULT_JSON heredoc decodes to the
//    same AgentPolicy shape (snake_case). Blocking must start within the
//    30-second first-run window - decoding that
//    payload through a reflection-built serializer would eat a large share
//    of the budget, so it routes through this context.
//
// PropertyNamingPolicy keeps schema parity with the server's Go
// encoding/json output (developer-known snake_case field names).
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(AgentPolicy))]
internal sealed partial class PolicyJsonContext : JsonSerializerContext
{
}
