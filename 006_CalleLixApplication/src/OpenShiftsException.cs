/*
 * A PosException subtype for open shifts that carries only a message.
 */
namespace CalleLix.Application;

public sealed class OpenShiftsException : PosException
{
    public OpenShiftsException(string message) : base(message)
    {
    }
}
