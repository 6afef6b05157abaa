/*
 * Three upload results; Done is zero, so it is the default.
 */
namespace Belvafen.Agent.Core.Events;

public enum UploadOutcome
{
    Done = 0,
    NetworkError = 1,
    DeviceRejected = 2,
}
