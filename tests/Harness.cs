using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using PelreRa;
using Xunit;

// The sync runs share the program's files (systems.xml, settings.xml, the log) and the API stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    /// <summary>
    /// A fresh GUID folder under the temp path for each test process, so runs of the suite never
    /// share folders.
    /// </summary>
    public static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sims-client-tests", Guid.NewGuid().ToString("N"))).FullName;
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Application.CommonAppDataPath ends in a folder named for the product version. Removing the
    /// version leaves the product's own folder, which is where Run clears systems.xml, settings.xml
    /// and the log.
    /// </summary>
    public static readonly string AppData = Application.CommonAppDataPath.Replace(Application.ProductVersion, "");
    public static readonly string LogFile = Path.Combine(AppData, "SIMS Client Log.txt");
    public const string Full = "Run SIMS Client=true\nRun Cover=true";
    static int folders;

    public static string NewFolder(string name)
    {
        // The shared counter makes each folder name unique within Root, so three calls with "run"
        // give run1, run2 and run3.
        return Directory.CreateDirectory(Path.Combine(Root, name + ++folders)).FullName;
    }

    public static Process Mono(string exe, string arguments, string windir = null)
    {
        // Only the program path is quoted. Arguments go through as given, so callers quote any of
        // their own that may hold spaces.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = Bin
        };
        // Lets each sync run look for SIMS.INI in a folder of its own rather than the machine's.
        if (windir != null) start.EnvironmentVariables["Windir"] = windir;
        return Process.Start(start);
    }

    public static LANREROSystem System(TestSchool school, string sysname = "testschool")
    {
        return new LANREROSystem { lanreroSysname = sysname, lanreroAPIKey = "key", simsUsername = TestSchool.User, simsPassword = school.Password, simsServer = school.Server, simsDatabase = TestSchool.Database };
    }

    public static void WriteSystems(Proxy proxy, params LANREROSystem[] systems)
    {
        // Overwrites the whole settings file, so only the systems given here are present.
        File.WriteAllText(SettingsManager.SettingsFile, new SettingsManager { systems = systems.ToList(), proxy = proxy }.Serialize());
    }

    public static SyncRun Run(TestSchool school, string settings = Full, string args = "")
    {
        // Saved first, so the child process reads this school's data when it logs in.
        school.Save();
        return Run(settings, args, true, new[] { System(school) });
    }

    // Runs "Tests.exe sync ARGS" against the API stand-in: with these systems in systems.xml, else with what prepare
    // writes; SIMS.INI under Windir names a SIMS folder holding the report tools and connectIni, if given.
    public static SyncRun Run(string settings, string args, bool freshModels, LANREROSystem[] systems, string connectIni = null, Action prepare = null, int timeoutSeconds = 120)
    {
        foreach (string file in Directory.GetFiles(Api.Folder)) File.Delete(file);
        File.WriteAllText(Path.Combine(Api.Folder, "settings.txt"), settings);
        foreach (string file in new[] { "systems.xml", "settings.xml", "SIMS Client Log.txt" }) File.Delete(Path.Combine(AppData, file));
        // Keeping this file (freshModels false) lets a run see the models of the run before.
        // SyncRunTests relies on that to check that unchanged models are not sent again.
        if (freshModels) File.Delete(Path.Combine(AppData, "timetableExternalID.txt"));
        if (systems.Length > 0) WriteSystems(new Proxy(), systems);
        // Runs after the clearing, so what it creates survives into the sync, such as an oversized
        // log or a blocking directory.
        if (prepare != null) prepare();

        SyncRun run = new SyncRun { Folder = NewFolder("run") };
        string sims = Directory.CreateDirectory(Path.Combine(run.Folder, "SIMS")).FullName;
        foreach (string tool in new[] { "commandreporter.exe", "commandreportimporter.exe" })
        {
            File.Copy(Path.Combine(Bin, tool), Path.Combine(sims, tool));
        }
        if (connectIni != null) File.WriteAllText(Path.Combine(sims, "connect.ini"), connectIni);
        File.WriteAllText(Path.Combine(run.Folder, "win\\SIMS.INI"), "[Setup]\nSIMSDotNetDirectory=" + sims + "\n");

        using (Process sync = Mono("Tests.exe", "sync " + args, Path.Combine(run.Folder, "win")))
        {
            // Stdout is read while waiting; otherwise a child that fills the pipe would block and
            // never exit. After Kill the read completes, so Result returns.
            Task<string> output = sync.StandardOutput.ReadToEndAsync();
            bool ended = sync.WaitForExit(timeoutSeconds * 1000);
            if (!ended) sync.Kill();
            run.Output = output.Result;
            // The output is captured before this check, so a hung sync still shows what it
            // printed. ExitCode is read only for a process that ended.
            Assert.True(ended, "the sync did not end:\n" + run.Output);
            run.ExitCode = sync.ExitCode;
        }
        File.WriteAllText(Path.Combine(run.Folder, "output.txt"), run.Output);
        run.Api = Directory.CreateDirectory(Path.Combine(run.Folder, "api")).FullName;
        foreach (string file in Directory.GetFiles(Api.Folder)) File.Copy(file, Path.Combine(run.Api, Path.GetFileName(file)));
        run.Log = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        return run;
    }

    public static object Call(string method, params object[] args)
    {
        // The method must be static and its name must not be overloaded, or GetMethod cannot pick
        // one. Arguments are matched by position.
        return typeof(Program).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
    }

    public static void Set(string field, object value)
    {
        // Only non-public static fields are found. Values stay set for later tests in this
        // process, so callers restore them.
        typeof(Program).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
    }
}

public class SyncRun
{
    public string Folder, Api, Output, Log;
    public int ExitCode;

    public bool Sent(string operation)
    {
        return System.IO.File.Exists(Path.Combine(Api, operation + ".xml"));
    }

    public List<T> Sent<T>(string operation)
    {
        using (XmlReader reader = XmlReader.Create(Path.Combine(Api, operation + ".xml")))
        {
            return (List<T>)new DataContractSerializer(typeof(List<T>)).ReadObject(reader);
        }
    }

    public string File(string name)
    {
        string path = Path.Combine(Api, name);
        return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
    }
}

// The API stand-in (stubs/api), started once for all the tests on a folder of its own.
static class Api
{
    /// <summary>
    /// Declared before process: static initializers run in text order, and Start needs Folder.
    /// </summary>
    public static readonly string Folder = Harness.NewFolder("api");
    static readonly Process process = Start();

    static Process Start()
    {
        Process api = Harness.Mono("api.exe", "\"" + Folder + "\"");
        ManualResetEvent listening = new ManualResetEvent(false);
        api.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.Contains("listening")) listening.Set(); };
        api.BeginOutputReadLine();
        Assert.True(listening.WaitOne(30000), "the API stand-in did not start");
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => api.Kill();
        return api;
    }
}
