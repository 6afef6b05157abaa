/*
 * Holds enrollment messages: a request naming member, machine and host, and a response with device
 * id, token and a re-enrollment flag, plus rejection exceptions.
 */
namespace Belvafen.Agent.Core.Backend;

public sealed class EnrollmentRejectedException : Exception
{
    public EnrollmentRejectedException(string message, string field = "") : base(message)
    {
        // Field is empty rather than null when the caller names no field.
        Field = field;
    }

    public string Field { get; }
}

public sealed class DeviceRejectedException : Exception
{
    public DeviceRejectedException(string message) : base(message) { }
}

public sealed record EnrollRequest(
    string Email,
    string MemberId,
    string MachineId,
    string Hostname,
    string OsVersion,
    string AgentVersion,
    string Platform = "windows");

public sealed record EnrollResponse(
    long DeviceId,
    string DeviceToken,
    bool ReEnrolled);
