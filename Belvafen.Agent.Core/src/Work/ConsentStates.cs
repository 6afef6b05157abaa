/*
 * ConsentChoice has no Pending; ConsentState starts there as its zero default.
 */
namespace Belvafen.Agent.Core.Work;

public enum ConsentChoice
{
    Given = 0,
    Declined = 1,
}

public enum ConsentState
{
    Pending = 0,
    Given = 1,
    Declined = 2,
}
