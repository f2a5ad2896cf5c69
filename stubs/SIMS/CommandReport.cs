// Stand-in for SIMS .net's command line report tools, built twice from this file:
//   commandreportimporter.exe /report:FILE ... stores the report definitions of FILE (a .rptdef) with the
//     school's data, in <ServerName>/<DatabaseName>.rptdef;
//   commandreporter.exe /report:NAME ...       runs an imported report over the school's data (School.cs) and
//     prints its XML: a Record for each row of the report's table, holding the fields the report names.
// Both log in with /USER: and /PASSWORD: (or /Trusted) to the database of /ServerName: and /DatabaseName:,
// or, without /ServerName:, of the connect.ini beside them ([SIMSConnection] ServerName, DatabaseName, Redirect).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SIMS
{
    static class CommandReport
    {
        static int Main(string[] args)
        {
            Dictionary<string, string> options = args.Where(a => a.StartsWith("/"))
                .ToDictionary(a => a.Substring(1).Split(':')[0].ToUpperInvariant(), a => a.Contains(":") ? a.Substring(a.IndexOf(':') + 1).Trim('"') : "");
            string server = Option(options, "SERVERNAME"), database = Option(options, "DATABASENAME");
            if (!options.ContainsKey("SERVERNAME"))
            {
                string connect = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connect.ini");
                for (int redirects = 0; File.Exists(connect) && ReadIni(connect, "Redirect") != "" && redirects < 20; redirects++)
                {
                    connect = Path.Combine(ReadIni(connect, "Redirect"), "connect.ini");
                }
                if (!File.Exists(connect))
                {
                    return Fail("Could not read the database details from Connect.ini: " + connect);
                }
                server = ReadIni(connect, "ServerName");
                database = ReadIni(connect, "DatabaseName");
            }

            DataSet school;
            try
            {
                school = School.Open(server, database);
            }
            catch (Exception e)
            {
                return Fail("Cannot open database \"" + database + "\" on server \"" + server + "\": " + e.Message);
            }
            if (!options.ContainsKey("TRUSTED") && !School.CanLogin(school, Option(options, "USER"), Option(options, "PASSWORD")))
            {
                return Fail("Login failed for user '" + Option(options, "USER") + "'.");
            }

            string definitions = Path.Combine(server, database + ".rptdef");
            XElement imported = File.Exists(definitions) ? XElement.Load(definitions) : new XElement("ReportDefinitions");
#if IMPORTER
            if (!File.Exists(Option(options, "REPORT")))
            {
                return Fail("Report not found: " + Option(options, "REPORT"));
            }
            List<XElement> reports = XElement.Load(Option(options, "REPORT")).Elements("Report").ToList();
            imported.Elements("Report").Where(r => reports.Any(n => (string)n.Attribute("name") == (string)r.Attribute("name"))).Remove();
            imported.Add(reports);
            imported.Save(definitions);
            Console.WriteLine(reports.Count + " Report Definition Successfully Imported");
#else
            XElement report = imported.Elements("Report").FirstOrDefault(r => (string)r.Attribute("name") == Option(options, "REPORT"));
            if (report == null)
            {
                return Fail("Report '" + Option(options, "REPORT") + "' has not been imported");
            }
            Console.WriteLine(new XElement("SuperStarReport",
                from row in School.Rows(school, (string)report.Attribute("table"))
                select new XElement("Record",
                    from field in report.Elements("Field")
                    select new XElement(field.Value, School.Text(row, field.Value)))));
#endif
            return 0;
        }

        static string Option(Dictionary<string, string> options, string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : "";
        }

        static int Fail(string message)
        {
#if IMPORTER
            Console.WriteLine(message);
#else
            Console.WriteLine("<CommandReporterError>" + System.Security.SecurityElement.Escape(message) + "</CommandReporterError>");
#endif
            return 1;
        }

        // The value of key= in the [SIMSConnection] section of an INI file, else "".
        static string ReadIni(string file, string key)
        {
            string section = "";
            foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']').Trim();
                }
                else if (section.Equals("SIMSConnection", StringComparison.OrdinalIgnoreCase) && line.Contains("=")
                    && line.Substring(0, line.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return "";
        }
    }
}
