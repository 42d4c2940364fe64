/*
 * Gives each async flow an optional terminal id that falls back to a process-wide Default. Use
 * sets the id, and its disposable restores the previous value, so scopes nest.
 */
namespace CalleLix.Infrastructure.Persistence;

public static class TerminalScope
{
    private static readonly System.Threading.AsyncLocal<System.Guid?> Local = new();
    public static System.Guid? Default { get; set; }
    public static System.Guid? Current => Local.Value ?? Default;

    public static System.IDisposable Use(System.Guid? terminalId)
    {
        var prev = Local.Value;
        Local.Value = terminalId;
        return new Restore(prev);
    }

    private sealed class Restore(System.Guid? prev) : System.IDisposable
    {
        public void Dispose() => Local.Value = prev;
    }
}
