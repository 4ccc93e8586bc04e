/*
 * Command-line entry point that passes an operation name and a quoted installation root to
 * RepairTransaction or SetupDestination and prints any result to standard output. Exit codes are 0
 * on success, 2 when repair-status finds a pending repair, the installer's own code for
 * run-install, and 1 for any thrown exception, whose message goes to standard error.
 */
using Conflux.Setup;

internal class Program
{
    private static int Main(string[] args) => Run(args);

    private static int Run(string[] args)
    {
        try
        {
            if (args.Length < 2 || args.Length > 3)
            {
                throw new ArgumentException("Usage: ConfluxSetupSupport validate|prepare-repair|complete-repair|repair-status|run-install <quoted root> [inner setup]");
            }

            // Only run-install may take the third, inner-setup argument.
            if (args[0] != "run-install" && args.Length != 2)
            {
                throw new ArgumentException("This operation requires exactly one quoted installation root.");
            }

            var repairs = new RepairTransaction();
            switch (args[0])
            {
                case "validate":
                    // While a repair is pending, the root is echoed back as given instead of being
                    // validated.
                    Console.WriteLine(repairs.IsPending(args[1]) ? args[1] : SetupDestination.Validate(args[1]).LauncherRoot);
                    break;

                case "prepare-repair":
                    Console.WriteLine(repairs.Prepare(args[1]).BackupDirectory);
                    break;

                case "complete-repair":
                    repairs.Complete(args[1]);
                    break;

                case "repair-status":
                    Console.WriteLine(repairs.IsPending(args[1]) ? "pending" : "complete");
                    return repairs.IsPending(args[1]) ? 2 : 0;

                // The guard sends a two-argument run-install to the default error.
                case "run-install" when args.Length == 3:
                    return repairs.RunInstaller(args[1], args[2]);

                default:
                    throw new ArgumentException("Unsupported Conflux Setup operation.");
            }

            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
