using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using StandIn = SqlServerStandIn.SqlServerStandIn;

namespace SharePointClassifier.Tests
{
    public class InsertTests
    {
        /// <summary>
        /// The path holds a space and an ampersand, so the assertions also check that AbsolutePath,
        /// its checksum and its length are taken from the raw text.
        /// </summary>
        private const string Path1 = Workspace.Site + "/Shared Documents/Pay & rolls.txt";

        /// <summary>A success record of a document in Shared Documents; dataOwner "" leaves that field out.</summary>
        private static string Record(string name, string dataOwner = "<do>NA</do>")
        {
            // Each record carries two patterns: Card with c 3 and tn "PCI DSS,GDPR", and Email
            // with c 4 and tn "GDPR". The upload assertions on Count and Compliance follow from
            // these.
            return "<pfs><pi>3</pi><srv>http://sp.test.local:8080</srv><as>AGENT</as><ap>" + Workspace.Site + "/Shared Documents/" + name + "</ap><lin>" + name + "</lin>" +
                "<lii>12</lii><scu>" + Workspace.Site + "</scu><wu>/sites/hr</wu><ln>Documents</ln><obt>File</obt><obn>" + name + "</obn>" +
                "<lct>2026-05-06 07:08:09</lct>" + dataOwner + "<lmt>2026-04-05 06:07:08</lmt><ps>" +
                "<p><n>Credit Card Number</n><rl>5</rl><cf>High</cf><c>3</c><mv>100</mv><tn>PCI DSS,GDPR</tn></p>" +
                "<p><n>Email Address</n><rl>2</rl><cf>Medium</cf><c>4</c><mv>10</mv><tn>GDPR</tn></p></ps></pfs>";
        }

        private static string CacheFolder(Workspace workspace, string profile, string folder)
        {
            string path = Path.Combine(workspace.Dir, "DDCModule", "SPCache", profile, folder);
            Directory.CreateDirectory(path);
            return path;
        }

        private static (string Success, string Failed) WriteCache(Workspace workspace)
        {
            string success = Path.Combine(CacheFolder(workspace, "HR", "Success"), "1.spcs"), failed = Path.Combine(CacheFolder(workspace, "HR", "Failed"), "1.txt");
            File.WriteAllText(success, "<TV>" + Record("Pay & rolls.txt") + "</TV>");
            File.WriteAllText(failed, "<pfs><pi>3</pi><ct>DCSP</ct><as>AGENT</as><ap>" + Workspace.Site + "/Shared Documents/Scan.pdf</ap><lin>Scan.pdf</lin>" +
                "<lii>13</lii><scu>" + Workspace.Site + "</scu><wu>/sites/hr</wu><ln>Documents</ln><obt>File</obt><obn>Scan.pdf</obn>" +
                "<em>The file could not be read</em><et>2026-05-06 07:08:09</et><cri>Low</cri><srv>http://sp.test.local:8080</srv></pfs>");
            return (success, failed);
        }

        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        /// <summary>
        /// Returns empty text when the file can't be read, for example while it is still open or
        /// has just been removed. This way a wait condition retries instead of throwing.
        /// </summary>
        private static string TextOf(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return "";
            }
        }

        private static string Md5(string text)
        {
            // Gives lower-case hex of the MD5 of the UTF-8 bytes, the form the
            // AbsolutePathChecksum assertion compares with.
            return string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void Insert_UploadsTheSuccessAndFailedRecords_AndDeletesThem()
        {
            using (Workspace workspace = new Workspace())
            {
                workspace.WriteProfile("HR", 3);
                var (success, failed) = WriteCache(workspace);
                using (Process insert = workspace.Start("insert"))
                {
                    // The wait needs both cache files gone and a bulk entry in the SQL log,
                    // because the failed record reaches tblSPErrorInfo by bulk copy.
                    Assert.True(Workspace.WaitFor(() => !File.Exists(success) && !File.Exists(failed) && workspace.SqlText.Contains("-- bulk")));
                    insert.StandardInput.WriteLine();
                    Assert.True(insert.WaitForExit(30000));
                }
                string log = workspace.SqlText;
                Assert.Contains("CREATE DATABASE \"SPClassification\"", log);
                Assert.Contains("@DBName = SPClassification", log);
                Assert.Contains("CREATE TABLE [dbo].[tblSharePointSensitiveData]", log);
                Assert.Contains("CREATE TABLE [tblSPErrorInfo]", log);
                Assert.Contains("CREATE TABLE [dbo].[SharePointServerDetails]", log);
                Assert.Contains("update tblSharePointSensitiveData set _when = '2026-05-06 07:08:09' , CentralAdminURL = N'http://sp.test.local:8080', " +
                    "ClassificationType = N'Credit Card Number ; Email Address',RiskLevel = 23, DataOwner =N'NA'", log);
                Assert.Contains("LastAccessTime= '2026-04-05 06:07:08',AbsolutePath=N'" + Path1 + "',ListItemName = N'Pay & rolls.txt'", log);
                Assert.Contains("MonetaryValue = 340,", log);
                // Count 7 is 3 + 4 from the two patterns. The names "PCI DSS,GDPR" and "GDPR"
                // merge into "PCI DSS ; GDPR", with GDPR once.
                Assert.Contains("Count = 7 ,Compliance = N'PCI DSS ; GDPR' ," +
                    "AbsolutePathChecksum = N'" + Md5(Path1) + "' ,AbsolutePathLength = " + Path1.Length, log);
                Assert.Contains("@SharePointServer = http://sp.test.local:8080", log);
                // The expected text stops at "ErrorTime = ", so the logged time is not compared.
                Assert.Contains("-- bulk tblSPErrorInfo" + Environment.NewLine + "ProfileId = 3; CentralAdminURL = http://sp.test.local:8080; ClassifierType = NA; AgentServer = AGENT; " +
                    "AbsolutePath = " + Workspace.Site + "/Shared Documents/Scan.pdf; ListItemName = Scan.pdf; ListItemId = 13; SiteCollectionURL = " + Workspace.Site +
                    "; WebURL = /sites/hr; ListName = Documents; ObjectType = File; ObjectName = Scan.pdf; ErrorMessage = The file could not be read; ErrorTime = ", log);
            }
        }

        [Fact]
        public void Insert_KeepsTheRecordWhileTheServerDoesNotAnswer_AndUploadsItOnceItDoes()
        {
            // With false, no server answers on the profile's port until the test creates one
            // there, on a port FreePort picks.
            using (Workspace workspace = new Workspace(false))
            {
                int port = Workspace.FreePort();
                workspace.WriteProfile("HR", 3, port: port);
                var (success, failed) = WriteCache(workspace);
                using (Process insert = workspace.Start("insert"))
                {
                    insert.StandardOutput.ReadLine();
                    // During the shorter wait the success file must remain, since nothing answers
                    // on the port yet.
                    Assert.False(Workspace.WaitFor(() => !File.Exists(success), 5));
                    // The server starts on the same port and log while the process keeps running,
                    // so the process must reconnect and upload without a restart.
                    workspace.Sql = new StandIn(port, workspace.SqlLog);
                    Assert.True(Workspace.WaitFor(() => !File.Exists(success) && !File.Exists(failed) && workspace.SqlText.Contains("-- bulk")));
                    insert.StandardInput.WriteLine();
                    Assert.True(insert.WaitForExit(30000));
                }
                Assert.Contains("AbsolutePath=N'" + Path1 + "'", workspace.SqlText);
            }
        }

        [Fact]
        public void Insert_KeepsEveryRecordItCannotUpload_AndSendsARefusedFileAgainWhole()
        {
            using (Workspace workspace = new Workspace())
            {
                workspace.WriteProfile("HR", 3);
                string success = WriteCache(workspace).Success, folder = Path.GetDirectoryName(success);
                string noOwner = Path.Combine(folder, "2.spcs"), hundreds = Path.Combine(folder, "3.spcs");
                File.WriteAllText(noOwner, "<TV>" + Record("Owner.txt") + Record("No owner.txt", "") + "</TV>");
                // This writes 101 records, R001 to R101. With three-digit names, the refused text
                // "R001.txt" matches only the first record.
                File.WriteAllText(hundreds, "<TV>" + string.Concat(Enumerable.Range(1, 101).Select(i => Record("R" + i.ToString("000") + ".txt"))) + "</TV>");
                workspace.Sql.Refuse = "R001.txt";
                using (Process insert = workspace.Start("insert"))
                {
                    // The batch of the first hundred records is refused in two rounds: the file is kept, and nothing after that batch is sent.
                    Assert.True(Workspace.WaitFor(() => !File.Exists(success) && Count(workspace.SqlText, "ListItemName = N'R001.txt'") >= 2));
                    Assert.True(File.Exists(hundreds));
                    Assert.DoesNotContain("R101.txt", workspace.SqlText);
                    // Once refusals stop, the file may be deleted only after every record, R101
                    // included, has been sent.
                    workspace.Sql.Refuse = null;
                    Assert.True(Workspace.WaitFor(() => !File.Exists(hundreds)));
                    Assert.Contains("ListItemName = N'R101.txt'", workspace.SqlText);
                    // A file with a record that lacks the data owner its statement needs is kept, not deleted as uploaded.
                    Assert.True(File.Exists(noOwner));
                    insert.StandardInput.WriteLine();
                    Assert.True(insert.WaitForExit(30000));
                }
            }
        }

        [Fact]
        public void Insert_WritesAnErrorRecordTheServerRefuses_BackIntoItsProfilesFolderOnce_AndMakesTheListedProfilesFolders()
        {
            using (Workspace workspace = new Workspace())
            {
                workspace.WriteProfile("HR", 3);
                var (success, failed) = WriteCache(workspace);
                // Without a success record no table is made, so the server refuses the error record's bulk copy.
                File.Delete(success);
                // The list names HR and Legal, but only HR has a profile written. Even so, the run
                // must create Legal's Failed folder.
                File.WriteAllLines(Path.Combine(workspace.Dir, "SharePointProfileinfo.dat"), new[] { "HR", "Legal" });
                using (Process insert = workspace.Start("insert"))
                {
                    // The folder must end with exactly one file under a new name, holding a single
                    // Scan.pdf record. So the refused record is written back once and the original
                    // file is gone.
                    Assert.True(Workspace.WaitFor(() => Directory.GetFiles(Path.GetDirectoryName(failed)) is string[] files && files.Length == 1 && files[0] != failed
                        && TextOf(files[0]) is string text && Count(text, "<pfs>") == 1 && text.Contains("<ap>" + Workspace.Site + "/Shared Documents/Scan.pdf</ap>")));
                    Assert.True(Directory.Exists(Path.Combine(workspace.Dir, "DDCModule", "SPCache", "Legal", "Failed")));
                    insert.StandardInput.WriteLine();
                    Assert.True(insert.WaitForExit(30000));
                }
            }
        }

        [Fact]
        public void Insert_QueuesEachOfMoreThanTwentyRecordsOnce()
        {
            using (Workspace workspace = new Workspace())
            {
                workspace.WriteProfile("HR", 3);
                Directory.CreateDirectory(Path.Combine(workspace.Dir, "AddSPDBLog"));
                string folder = CacheFolder(workspace, "HR", "Success");
                for (int i = 1; i <= 25; i++)
                {
                    File.WriteAllText(Path.Combine(folder, i + ".spcs"), "<TV>" + Record("R" + i + ".txt") + "</TV>");
                }
                using (Process insert = workspace.Start("insert"))
                {
                    Assert.True(Workspace.WaitFor(() => Directory.GetFiles(folder).Length == 0));
                    insert.StandardInput.WriteLine();
                    Assert.True(insert.WaitForExit(30000));
                }
                string log = File.ReadAllText(Path.Combine(workspace.Dir, "Logs", "SharePoint_SQLInsertion_log.txt"));
                // The log must report the waiting list exactly once, with 25 entries: every file
                // queued in one pass and none twice.
                Assert.Equal(new[] { "25" }, Regex.Matches(log, @"insertQueryWaitingList : (\d+)").Cast<Match>().Select(m => m.Groups[1].Value));
            }
        }
    }
}
