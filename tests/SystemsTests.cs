/*
 * Runs the client against settings that hold several systems, legacy settings or proxy entries. It
 * checks the output, log and message files to see how each case is handled. Each test builds its
 * own schools and passes Harness.Run the systems, remote settings and an optional prepare
 * callback.
 */
using System.IO;
using System.Net;
using PelreRa;
using Xunit;

public class SystemsTests
{
    [Fact]
    public void EachSystemOfTheSettingsFileRunsInTurnAgainstItsOwnDatabase()
    {
        TestSchool first = new TestSchool(), second = new TestSchool();
        first.Save();
        second.Save();
        // the remote settings of the first system do not carry over to the second
        SyncRun run = Harness.Run("Run SIMS Client=true", "", true, new[] { Harness.System(first, "first"), Harness.System(second, "second") },
            prepare: () => File.WriteAllText(Path.Combine(Api.Folder, "settings-2.txt"), ""));
        Assert.Contains("Running system 1 of 2", run.Output);
        Assert.Contains("Running system 2 of 2", run.Output);
        Assert.True(run.Sent("SetRooms"));
        // The remote disable message must come after the first system finished, so it applies only
        // to the second system, whose settings file is empty.
        Assert.True(run.Output.IndexOf("SIMS Client is remotely disabled from running") > run.Output.IndexOf("Finished first"));
        // Each system logs its own school's server, which shows they did not share a database.
        Assert.Contains("database server '" + first.Server + "'", run.File("messages.txt"));
        Assert.Contains("database server '" + second.Server + "'", run.File("messages.txt"));
        Assert.True(run.Output.IndexOf("Finished first") < run.Output.IndexOf("Finished second"));
    }

    [Fact]
    public void LegacySettingsFindTheDatabaseThroughSimsIniAndConnectIni()
    {
        TestSchool school = new TestSchool();
        school.Save();
        string redirected = Harness.NewFolder("connect");
        // connect.ini, in its own folder, names the school's server and database. The sims.ini
        // text passed below only redirects to that folder.
        File.WriteAllText(Path.Combine(redirected, "connect.ini"), "[SIMSConnection]\nServerName=" + school.Server + "\nDatabaseName=" + TestSchool.Database + "\n");
        Settings.LoadDefaultSettings();
        Settings.LANREROSysname = Settings.ToSecureString("legacy");
        Settings.SIMSUsername = Settings.ToSecureString(TestSchool.User);
        Settings.SIMSPassword = Settings.ToSecureString(school.Password);
        // With no systems listed, the saved legacy settings still yield exactly one system.
        SyncRun run = Harness.Run(Harness.Full, "", true, new LANREROSystem[0], "[SIMSConnection]\nRedirect=" + redirected + "\n", () => Settings.SaveSettings());
        Assert.Contains("Running system 1 of 1", run.Output);
        Assert.Contains("database server '" + school.Server + "', database name 'school'", run.Log);
        Assert.Equal(2, run.Sent<PelreRa.RBSTimetableAPI.Room>("SetRooms").Count);
    }

    [Fact]
    public void WithoutDatabaseDetailsOrASimsLoginTheNextSystemRuns()
    {
        TestSchool school = new TestSchool();
        school.Save();
        LANREROSystem unknown = Harness.System(school, "unknown"), windowsAccount = Harness.System(school, "windowsAccount");
        // Blank server and database send the lookup to connect.ini, which this run reports as
        // failed.
        unknown.simsServer = unknown.simsDatabase = "";
        // A domain-style account name is expected to fail the business objects login.
        windowsAccount.simsUsername = "SCHOOL\\admin";
        SyncRun run = Harness.Run("", "", true, new[] { unknown, windowsAccount, Harness.System(school, "known") });
        Assert.Contains("Failed to find SIMS database details from the connect.ini file", run.Output);
        Assert.DoesNotContain("Finished unknown", run.Output);
        Assert.Contains("Failed to login via business objects with the credenitals for: SCHOOL\\admin", run.Output);
        Assert.DoesNotContain("Finished windowsAccount", run.Output);
        // Neither failure stops the run: the third system still finishes.
        Assert.Contains("Finished known", run.Output);
    }

    [Theory]
    [InlineData(Proxy.ProxyType.automatic)]
    [InlineData(Proxy.ProxyType.autoDetect)]
    [InlineData(Proxy.ProxyType.manual)]
    public void TheProxyOfTheSettingsFileIsSet(Proxy.ProxyType type)
    {
        IWebProxy before = WebRequest.DefaultWebProxy;
        Harness.WriteSystems(new Proxy { proxyType = type, address = "http://127.0.0.1:3128/", username = "user", password = "pass" });
        try
        {
            // The proxy is read back from the settings file and passed to setProxy, which must
            // leave a WebProxy as the process default.
            Harness.Call("setProxy", SettingsManager.getProxy());
            WebProxy proxy = Assert.IsType<WebProxy>(WebRequest.DefaultWebProxy);
            // Auto-detect has no address to compare. Manual keeps the written address, and
            // automatic has none.
            if (type != Proxy.ProxyType.autoDetect)
            {
                Assert.Equal(type == Proxy.ProxyType.manual ? new System.Uri("http://127.0.0.1:3128/") : null, proxy.Address);
            }
            Assert.Equal(type == Proxy.ProxyType.automatic ? null : "user", proxy.Credentials == null ? null : proxy.Credentials.GetCredential(null, null).UserName);
        }
        finally
        {
            // Restoring the default proxy and deleting the settings file keeps later tests from
            // inheriting this case's proxy.
            WebRequest.DefaultWebProxy = before;
            File.Delete(SettingsManager.SettingsFile);
        }
    }
}
