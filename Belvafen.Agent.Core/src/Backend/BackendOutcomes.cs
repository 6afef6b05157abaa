namespace Belvafen.Agent.Core.Backend;

/// <summary>
/// The explicit numbers fix each member's integer, so reordering the members does not change stored
/// or compared values.
/// </summary>
public enum ChatWriteOutcome
{
    Done = 0,
    Refused = 1,
    Off = 2,
    Gone = 3,
}

/// <summary>
/// The explicit values keep each outcome's integer stable if members are added or reordered.
/// </summary>
public enum FileFetchOutcome
{
    Done = 0,
    Gone = 1,
    TooBig = 2,
    Refused = 3,
}

public enum PictureOutcome
{
    Saved = 0,
    Refused = 1,
    Unsupported = 2,
}

public enum TaskActionOutcome
{
    Done = 0,
    Refused = 1,
}

public enum TodoWriteOutcome
{
    Done = 0,
    Refused = 1,
    Off = 2,
}
