/*
 * Checks the sync's logging: an oversized log is cut down before new lines are added, new lines go
 * both to the file and to the API's message list, and an unhandled exception is logged and ends
 * the run with exit code 1.
 */
using System.IO;
using Xunit;

public class LoggingTests
{
    [Fact]
    public void TheSyncLogsToTheFileAndTheApiAndCutsALogOver30MB()
    {
        TestSchool school = new TestSchool();
        school.Save();
        SyncRun run = Harness.Run("", "", true, new[] { Harness.System(school) }, prepare: () =>
        {
            using (StreamWriter log = new StreamWriter(Harness.LogFile))
            {
                // Each line is 100 characters plus a newline, so 320000 lines come to about 32.3
                // million bytes. That is just over 30 MB (31,457,280 bytes).
                for (int line = 1; line <= 320000; line++) log.WriteLine("old line {0:000000} {1}", line, new string('-', 84));
            }
        });
        // After the cut the file is between 5 and 6 MB. The oldest lines are dropped and the
        // newest kept, as the next two checks show.
        Assert.InRange(new FileInfo(Harness.LogFile).Length, 5 * 1024 * 1024, 6 * 1024 * 1024);
        Assert.DoesNotContain("old line 000001 ", run.Log);
        Assert.Contains("old line 320000 ", run.Log);
        Assert.Contains("Running sync as '", run.Log);
        Assert.Contains("Running sync as '", run.File("messages.txt"));
    }

    [Fact]
    public void AnUnhandledExceptionIsLoggedAndEndsTheSync()
    {
        // "soon" cannot be parsed as a number of days. The FormatException goes unhandled and
        // reaches Program.OnUnhandledException.
        SyncRun run = Harness.Run(new TestSchool(), "Run SIMS Client=true\nCover Days Ahead=soon");
        Assert.Contains("There was an error running the SIMS Client. Please contact support.", run.Output);
        Assert.Equal(1, run.ExitCode);
        Assert.Contains("Unhandled Exception Message: Input string was not in a correct format.", run.Log);
        Assert.Contains("Unhandled Exception Message: Input string was not in a correct format.", run.File("messages.txt"));
    }
}
