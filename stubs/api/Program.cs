// Stand-in for the Room Booking System API server: hosts the SIMS Client proxy's own service contract
// on this machine and keeps its state in the folder named on its command line:
//   api.exe FOLDER [ADDRESS]   (ADDRESS defaults to the endpoint of SIMS Client's App.config)
// Each Set... call's list is stored as DataContract XML in FOLDER/<operation>.xml (SetClasses as
// SetClasses-<timetable>.xml, SetTimetableType in SetTimetableType.txt); sendMessage lines go to
// messages.txt, the client version to clientVersion.txt, and each finished() adds a line to finished.txt.
// GetSettings and the version calls answer from FOLDER/settings.txt ("name=value" lines; the versions
// under "Latest Version", "Config App Latest Version" and "Report Latest Modified Time"), or, for the
// Nth system of a run (N - 1 finished() calls so far), from FOLDER/settings-N.txt where it exists.
// Mono's client sends no credentials over basicHttpBinding, so nothing is authenticated.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using PelreRa.RBSTimetableAPI;

namespace RBSAPIStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, AddressFilterMode = AddressFilterMode.Any)]
    class TimetableService : ITimetable
    {
        readonly string folder;

        public TimetableService(string folder)
        {
            this.folder = folder;
        }

        string Store<T>(string operation, List<T> items, string what)
        {
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(folder, operation + ".xml"), new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(typeof(List<T>)).WriteObject(writer, items);
            }
            return items.Count + " " + what + " received";
        }

        void Append(string file, string line)
        {
            lock (this)
            {
                File.AppendAllText(Path.Combine(folder, file), line + Environment.NewLine);
            }
        }

        string Setting(string name, string defaultValue)
        {
            string value;
            return GetSettings().TryGetValue(name, out value) ? value : defaultValue;
        }

        public Dictionary<string, string> GetSettings()
        {
            string finished = Path.Combine(folder, "finished.txt");
            string file = Path.Combine(folder, "settings-" + ((File.Exists(finished) ? File.ReadAllLines(finished).Length : 0) + 1) + ".txt");
            if (!File.Exists(file)) file = Path.Combine(folder, "settings.txt");
            return (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                .Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
        }

        public string testWaitSeconds(int seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            return "Waited " + seconds + " seconds";
        }

        public string SetTimetableType(int numDays, bool includesWeekend)
        {
            File.WriteAllText(Path.Combine(folder, "SetTimetableType.txt"), numDays + " " + includesWeekend);
            return "Timetable type set to " + numDays + " days, " + (includesWeekend ? "including" : "excluding") + " the weekend";
        }

        public string SetRooms(List<Room> rooms) { return Store("SetRooms", rooms, "rooms"); }
        public string SetTimeslots(List<Timeslot> timeslots) { return Store("SetTimeslots", timeslots, "timeslots"); }
        public string SetTerms(List<Term> terms) { return Store("SetTerms", terms, "dates"); }
        public string SetTimetables(List<Timetable> timetables) { return Store("SetTimetables", timetables, "timetable models"); }
        public string SetClasses(int timetableExternalID, List<Class> classes) { return Store("SetClasses-" + timetableExternalID, classes, "classes of timetable " + timetableExternalID); }
        public string SetHolidays(List<Holiday> holidays) { return Store("SetHolidays", holidays, "holidays"); }
        public string SetSuspensions(List<Suspension> suspensions) { return Store("SetSuspensions", suspensions, "suspensions"); }
        public string SetCover(List<Cover> covers) { return Store("SetCover", covers, "covers"); }
        public string SetRoomClosures(List<RoomClosure> closures) { return Store("SetRoomClosures", closures, "room closures"); }
        public void sendMessage(string message) { Append("messages.txt", message); }
        public void finished() { Append("finished.txt", "finished " + DateTime.Now.ToString("s")); }
        public void setClientVersion(string version) { File.WriteAllText(Path.Combine(folder, "clientVersion.txt"), version); }
        public string getLatestVersion() { return Setting("Latest Version", "0.0.0.0"); }
        public string getConfigAppLatestVersion() { return Setting("Config App Latest Version", "0.0.0.0"); }
        public DateTime getReportLatestModifiedTime() { return DateTime.Parse(Setting("Report Latest Modified Time", DateTime.MinValue.ToString("s"))); }
    }

    static class Program
    {
        static TimetableService service;
        static readonly ConcurrentBag<Uri> idleHosts = new ConcurrentBag<Uri>();
        static int lastPort;

        // Mono's ServiceHost answers one call at a time, and testWaitSeconds holds its call for minutes: the address
        // hands each call to a ServiceHost of its own, on a port of this machine, that has no call in hand.
        static void Main(string[] args)
        {
            ThreadPool.SetMinThreads(200, 200);
            Directory.CreateDirectory(args[0]);
            service = new TimetableService(args[0]);
            Uri address = new Uri(args.Length > 1 ? args[1] : "http://localhost:8733/RBSTimetableAPI/Timetable.svc");
            lastPort = address.Port;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(address.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
            listener.Start();
            Console.WriteLine("Room Booking System API stand-in listening on " + address + ", keeping its state in " + Path.GetFullPath(args[0]));
            while (true)
            {
                HttpListenerContext call = listener.GetContext();
                ThreadPool.QueueUserWorkItem(state => Answer(call));
            }
        }

        static void Answer(HttpListenerContext call)
        {
            Uri host;
            if (!idleHosts.TryTake(out host))
            {
                host = new Uri("http://127.0.0.1:" + Interlocked.Increment(ref lastPort) + "/");
                ServiceHost serviceHost = new ServiceHost(service);
                serviceHost.AddServiceEndpoint(typeof(ITimetable), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max }, host);
                serviceHost.Open();
            }
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(host);
                request.Method = "POST";
                request.Proxy = null;
                request.Timeout = Timeout.Infinite;
                request.ContentType = call.Request.ContentType;
                request.Headers["SOAPAction"] = call.Request.Headers["SOAPAction"];
                using (Stream body = request.GetRequestStream()) call.Request.InputStream.CopyTo(body);
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    response = (HttpWebResponse)e.Response;
                }
                using (response)
                {
                    call.Response.StatusCode = (int)response.StatusCode;
                    call.Response.ContentType = response.ContentType;
                    response.GetResponseStream().CopyTo(call.Response.OutputStream);
                }
                call.Response.Close();
            }
            catch (Exception e) when (e is IOException || e is HttpListenerException || e is WebException)
            {
                Console.WriteLine("Call not answered: " + e.Message); // the caller gave up on it
            }
            idleHosts.Add(host);
        }
    }
}
