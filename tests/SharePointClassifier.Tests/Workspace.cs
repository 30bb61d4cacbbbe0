using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using StandIn = SqlServerStandIn.SqlServerStandIn;

namespace SharePointClassifier.Tests
{
    /// <summary>
    /// A copy of the built program in a folder of its own, with the profiles, farm file, requests and
    /// cache that a test lays out beside it. The program builds its paths from the entry assembly,
    /// so it runs as a child process under Mono.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        public const string Site = "http://sp.test.local/sites/hr";
        public const string Folder = "/sites/hr/Shared Documents";
        // "StandIn-2026" and "Farm-2026" in the form that the program's DecryptString reads.
        public const string DbPassword = "E1E2D8BE8CC3A7BC9C37C197", FarmPassword = "E10B8D85B20AE1CE80";

        /// <summary>
        /// A fresh folder for each instance, so tests don't share files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "spc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null when constructed with startSql false. WriteProfile then needs an explicit port, and
        /// WriteCentralDbInfo can't be used.
        /// </summary>
        public StandIn Sql;

        public Workspace(bool startSql = true)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "Profiles"));
            Directory.CreateDirectory(Path.Combine(Dir, "dumpquery"));
            foreach (string file in new[] { "SharePointClassifier.exe", "Microsoft.SharePoint.Client.dll" })
            {
                // The exe and client library come from the test's output folder and run from Dir,
                // where the program's relative folders are looked for.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Dir, file));
            }
            if (startSql)
            {
                Sql = new StandIn(0, SqlLog);
            }
        }

        public string SqlLog => Path.Combine(Dir, "sql.log");
        public string FarmFile => Path.Combine(Dir, "farm.xml");
        /// <summary>
        /// Returns an empty string when nothing was logged, so DoesNotContain checks still work.
        /// DumpedQueries, by contrast, throws if its log is missing.
        /// </summary>
        public string SqlText => File.Exists(SqlLog) ? File.ReadAllText(SqlLog) : "";
        public string DumpedQueries => File.ReadAllText(Path.Combine(Dir, "dumpquery", "spre-declassify.log"));

        public static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free loopback port, which is read back and then
            // released for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void WriteProfile(string name, int id, string selectedSite = Site, string farmPassword = FarmPassword, int? port = null)
        {
            string db = $"<ServerName>127.0.0.1,{port ?? Sql.Port}</ServerName><DBName>SPClassification</DBName><UserName>sa</UserName><Password>{DbPassword}</Password><Authentication>0</Authentication>";
            // On the Payments content, the card expression matches both the spaced and the dashed
            // number (2 hits), and the address expression matches one address.
            XElement card = Pattern("Credit Card Number", @"\b\d{4}[ -]?\d{4}[ -]?\d{4}[ -]?\d{4}\b", 5, 100, "High");
            XElement email = Pattern("Email Address", @"[\w.]+@[\w.]+\.\w{2,}", 2, 10, "Medium");
            // The encoded farm password must match the farm account's password for the site to be
            // reached; passing another value builds the wrong-password case. GDPR holds the card
            // pattern too, so card findings name both templates.
            new XElement("Profile",
                new XElement("Name", name), new XElement("ProfileID", id), new XElement("DBConnectionString", db),
                new XElement("Dataset",
                    new XElement("Sharefolders", new XElement("Sharefolder", new XElement("FolderPath", selectedSite),
                        new XElement("SiteCollectionSelected", 1), new XElement("Server", "http://sp.test.local:8080"))),
                    new XElement("Component", "SharePoint OnPremise"), new XElement("Username", @"TEST\spadmin"), new XElement("Password", farmPassword)),
                new XElement("FileMask", new XElement("Mode", "Include Selected"), new XElement("Masks", new XElement("FileType", "*.txt")), new XElement("OCREnabled", 0)),
                new XElement("Templates", Template("PCI DSS", card), Template("GDPR", email, card)))
                .Save(Path.Combine(Dir, "Profiles", name + ".xml"));
        }

        /// <summary>dbinfo.dat: the central database, UTF-16 lines after a first one that is not read.</summary>
        public void WriteCentralDbInfo()
        {
            // UTF-16 lines in a fixed order: blank, server and port, a 0, user, encoded password,
            // database name.
            File.WriteAllLines(Path.Combine(Dir, "dbinfo.dat"), new[] { "", "127.0.0.1," + Sql.Port, "0", "sa", DbPassword, "SPClassification" }, Encoding.Unicode);
        }

        private static XElement Pattern(string name, string expression, int risk, int monetary, string confidence)
        {
            return new XElement("Pattern", new XElement("Name", name), new XElement("Expression", expression),
                new XElement("RiskLevel", risk), new XElement("Monetary", monetary), new XElement("Confidence", confidence));
        }

        private static XElement Template(string name, params XElement[] patterns)
        {
            return new XElement("Template", new XElement("Name", name),
                new XElement("Tags", new XElement("Tag", new XElement("Patterns", patterns))));
        }

        /// <summary>A farm with one site, web and list holding the items; the account TEST\spadmin / Farm-2026.</summary>
        public void WriteFarm(params XElement[] items)
        {
            // Besides the file fields, the list declares LSTag1, LSTag3 and LSTag4, which the
            // tests read back.
            new XElement("Farm",
                new XElement("Account", new XAttribute("Name", @"TEST\spadmin"), new XAttribute("Password", "Farm-2026")),
                new XElement("Site", new XAttribute("Url", Site),
                    new XElement("Web", new XAttribute("ServerRelativeUrl", "/sites/hr"),
                        new XElement("List", new XAttribute("Title", "Documents"),
                            new[] { "FileLeafRef", "FileRef", "Title", "Modified", "Editor", "LSTag1", "LSTag3", "LSTag4" }
                                .Select(f => new XElement("Field", new XAttribute("InternalName", f))),
                            items))))
                .Save(FarmFile);
        }

        public static XElement Item(int id, string name, string content, params (string Name, string Value)[] tags)
        {
            // FileRef places the file under Folder, and Title drops the extension, so Payments.txt
            // gives Payments. Extra (name, value) pairs become further Value elements.
            return new XElement("Item", new XAttribute("Id", id),
                Value("FileLeafRef", name), Value("FileRef", Folder + "/" + name), Value("Title", Path.GetFileNameWithoutExtension(name)),
                new XElement("Value", new XAttribute("Name", "Modified"), new XAttribute("Type", "DateTime"), "2026-03-04T05:06:07"),
                new XElement("Value", new XAttribute("Name", "Editor"), new XAttribute("Type", "User"), new XAttribute("LookupId", 4), "Ann Lee"),
                tags.Select(t => Value(t.Name, t.Value)),
                new XElement("Content", content));
        }

        private static XElement Value(string name, string value)
        {
            return new XElement("Value", new XAttribute("Name", name), value);
        }

        public string Field(int itemId, string name)
        {
            // The farm file is reloaded on every call, so it shows what the child process wrote.
            // Single throws when no item has that id; a missing field gives null.
            return XDocument.Load(FarmFile).Descendants("Item").Single(i => (int)i.Attribute("Id") == itemId)
                .Elements("Value").SingleOrDefault(v => (string)v.Attribute("Name") == name)?.Value;
        }

        /// <summary>A request file: (profile id, item id, item name, classification type) per document.</summary>
        public string WriteRequest(params (string ProfileId, int Id, string Name, string ContentType)[] documents)
        {
            string path = Path.Combine(Dir, "request.xml");
            // AbsolutePath joins the host, Folder and the name, the same path the reclassify tests
            // look for in SQL and in the records. Each call overwrites request.xml.
            new XElement("ArrayOfSPDeclassification", documents.Select(d => new XElement("SPDeclassification",
                new XElement("ProfileId", d.ProfileId), new XElement("CentralAdminURL", "http://sp.test.local:8080"),
                new XElement("SiteCollectionURL", Site), new XElement("WebURL", "/sites/hr"), new XElement("ListName", "Documents"),
                new XElement("ListItemId", d.Id), new XElement("ListItemName", d.Name),
                new XElement("AbsolutePath", "http://sp.test.local" + Folder + "/" + d.Name), new XElement("ContentType", d.ContentType),
                new XElement("ObjectName", d.Name), new XElement("ObjectType", "File")))).Save(path);
            return path;
        }

        public Process Start(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "SharePointClassifier.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all lets Mono resolve Windows-style paths, and SHAREPOINT_FARM_FILE
            // points the program at this workspace's farm file.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["SHAREPOINT_FARM_FILE"] = FarmFile;
            return Process.Start(start);
        }

        public void Run(params string[] args)
        {
            using (Process process = Start(args))
            {
                // Standard input is closed at once, so any read from it ends instead of waiting.
                process.StandardInput.Close();
                // 120000 ms is two minutes. Past that the process is killed and the test fails
                // with its arguments in the message.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("SharePointClassifier.exe " + string.Join(" ", args));
                }
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            // Checks every 250 ms until the deadline, then once more after it, so a condition that
            // turns true right at the end still counts. The default 60 seconds gives about 240
            // checks.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(250))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        public void Dispose()
        {
            Sql?.Dispose();
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
