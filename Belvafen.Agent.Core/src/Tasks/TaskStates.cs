/*
 * Three task display enums; each numbers its members explicitly from zero.
 */
namespace Belvafen.Agent.Core.Tasks;

public enum JourneyState
{
    Past = 0,
    Now = 1,
    Next = 2,
    Ok = 3,
    Red = 4,
}

public enum TaskBucket
{
    Needs = 0,
    Wait = 1,
    Done = 2,
}

public enum TaskTone
{
    Neutral = 0,
    Needs = 1,
    Work = 2,
    Red = 3,
    Ok = 4,
    Grey = 5,
}
