using System;
using System.Collections.Generic;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// A person known in this company - minimum needed to show them as a target, a
/// creator, or a project launcher.
/// </summary>
public sealed record TeamMember(
    long    MemberId,
    string  Name   = "",
    string? Role   = null,
    string? Status = null);

/// <summary>
/// A conversation the caller belongs to. Kind says whether it is a group or a
/// direct pair.
/// </summary>
public sealed record TeamConversation(
    long                 Id,
    string               Kind      = TeamConversation.GroupKind,
    string               Name      = "",
    string?              Icon      = null,
    bool                 Announce  = false,
    IReadOnlyList<TeamMember>?  Members   = null,
    // the member id of the other side of a direct conversation
    long?   WithMemberId = null,
    int     Unread    = 0,
    TeamMessage? Last = null,
    DateTimeOffset? LastAt = null,
    bool    Muted     = false,
    bool    Pinned    = false,
    bool    ReadOnly  = false)
{
    /// <summary>Typed sniff - a raw <c>conv.Kind == &quot;group&quot;</c> compare was everywhere.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsGroup => !string.Equals(Kind, DirectKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>Domain-qualified chat key.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Key => ChatKeys.Conversation(Id);

    /// <summary>
    /// These strings are the stored Kind values. IsGroup treats anything that is not "direct" as a
    /// group, including unknown kinds.
    /// </summary>
    public const string GroupKind  = "group";
    public const string DirectKind = "direct";
}
