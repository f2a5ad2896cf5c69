using System;
using System.Linq;
using PelreRa;

// "Tests.exe sync ARGS" runs the sync behind the signature check, joined as Main joins it; otherwise the tests run.
static class Sync
{
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "sync")
        {
            // Installed before runSync, so an exception escaping the sync reaches the program's
            // own handler.
            AppDomain.CurrentDomain.UnhandledException += Program.OnUnhandledException;
            Program.runSync(args.Skip(1).ToArray());
            return 0;
        }
        return Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
    }
}
