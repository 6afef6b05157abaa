using System.Text.Json;

namespace Belvafen.Agent.Core.Tasks;

/// <summary>One roster member's role in a task.</summary>
public sealed record PersonRow(long? MemberId, string Name, string Initials, bool IsMe, string Word, TaskTone Tone, int Done, int Total);

/// <summary>One checklist step.</summary>
public sealed record StepRow(
    int Index,
    long Id,
    string Title,
    bool Done,
    string State,
    bool CanTick,
    string Lock,
    string OwnerName,
    string OwnerInitials,
    long? OwnerId,
    bool OwnerIsMe,
    string By);
