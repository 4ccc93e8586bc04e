/*
 * Exception with a fixed message telling the user to close Conflux, then retry.
 */
namespace Conflux.Launcher;

public sealed class ProcessInspectionException : Exception
{
    public ProcessInspectionException()
        : base("Close Conflux before checking for updates, then retry.") { }
}
