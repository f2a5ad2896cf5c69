/*
 * Starts the shipped SIMS Client.exe, which is not signed, and checks that it prints its banner
 * and the refusal, exits with 1, and logs the reason in its own folder.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void UnsignedBuildIsRefused()
    {
        // The test assembly's data folder is named for "Tests". Swapping that name gives SIMS
        // Client's folder.
        string log = Path.Combine(Harness.AppData.Replace("Tests", "SIMS Client"), "SIMS Client Log.txt");
        File.Delete(log);
        using (var start = Harness.Mono("SIMS Client.exe", ""))
        {
            string output = start.StandardOutput.ReadToEnd();
            start.WaitForExit();
            Assert.StartsWith("Room Booking System SIMS Export, version 1.0.0", output);
            Assert.Contains("This file is not signed by Northwind Scheduling Ltd", output);
            Assert.Equal(1, start.ExitCode);
        }
        Assert.Contains("No digital signature, exiting...", File.ReadAllText(log));
    }
}
