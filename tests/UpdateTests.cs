/*
 * Checks one run that is offered newer client, config app and report versions. Old leftover
 * binaries must be removed, and downloads that fail the authenticity check must be deleted. The
 * sync must still finish.
 */
using System.IO;
using Xunit;

public class UpdateTests
{
    [Fact]
    public void OldFilesAreRemovedAndUnsignedDownloadsRefused()
    {
        string[] old = { "SIMS Client.exe.old", "Settings.dll.old", "SIMSClient0.9.exe", "SIMSClient0.9.exe.config" };
        foreach (string file in old) File.WriteAllText(Path.Combine(Harness.Bin, file), "old");
        // The remote settings advertise versions far ahead of 1.0.0, so every update path is
        // tried.
        SyncRun run = Harness.Run(new TestSchool(), "Latest Version=99.0\nConfig App Latest Version=99.0\nReport Latest Modified Time=2999-01-01");
        Assert.All(old, file => Assert.False(File.Exists(Path.Combine(Harness.Bin, file)), file));
        Assert.Equal("1.0.0", run.File("clientVersion.txt"));
        Assert.Contains("The new version downloaded was not authentic and has been deleted.", run.Output);
        Assert.Contains("The new config app version downloaded was not authentic and has been deleted.", run.Output);
        Assert.Contains("Error downloading new report definition", run.Output);
        Assert.DoesNotContain("Downloaded new report definition", run.Output);
        Assert.False(File.Exists(Path.Combine(Harness.Bin, "SIMSClient99.0.exe")));
        Assert.Contains("Finished testschool", run.Output);
    }
}
