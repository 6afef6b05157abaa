/*
 * Immutable record that groups MemberTask items under one named section.
 */
using System.Collections.Generic;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// Record equality compares Items by list reference, not by element contents.
/// </summary>
public sealed record TaskSection(string Name, string Sub, bool Late, IReadOnlyList<MemberTask> Items);
