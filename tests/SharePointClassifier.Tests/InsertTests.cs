using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using StandIn = SqlServerStandIn.SqlServerStandIn;

namespace SharePointClassifier.Tests
{
    public class InsertTests
    {
        private const string Path1 = Workspace.Site + "/Shared Documents/Pay & rolls.txt";

        private static (string Success, string Failed) WriteCache(Workspace workspace)
        {
            string cache = Path.Combine(workspace.Dir, "DDCModule", "SPCache", "HR");
            Directory.CreateDirectory(Path.Combine(cache, "Success"));
            Directory.CreateDirectory(Path.Combine(cache, "Failed"));
            string success = Path.Combine(cache, "Success", "1.spcs"), failed = Path.Combine(cache, "Failed", "1.txt");
            File.WriteAllText(success, "<TV><pfs><pi>3</pi><srv>http://sp.test.local:8080</srv><as>AGENT</as><ap>" + Path1 + "</ap><lin>Pay & rolls.txt</lin>" +
                "<lii>12</lii><scu>" + Workspace.Site + "</scu><wu>/sites/hr</wu><ln>Documents</ln><obt>File</obt><obn>Pay & rolls.txt</obn>" +
                "<lct>2026-05-06 07:08:09</lct><do>NA</do><lmt>2026-04-05 06:07:08</lmt><ps>" +
                "<p><n>Credit Card Number</n><rl>5</rl><cf>High</cf><c>3</c><mv>100</mv><tn>PCI DSS,GDPR</tn></p>" +
                "<p><n>Email Address</n><rl>2</rl><cf>Medium</cf><c>4</c><mv>10</mv><tn>GDPR</tn></p></ps></pfs></TV>");
            File.WriteAllText(failed, "<pfs><pi>3</pi><ct>DCSP</ct><as>AGENT</as><ap>" + Workspace.Site + "/Shared Documents/Scan.pdf</ap><lin>Scan.pdf</lin>" +
                "<lii>13</lii><scu>" + Workspace.Site + "</scu><wu>/sites/hr</wu><ln>Documents</ln><obt>File</obt><obn>Scan.pdf</obn>" +
                "<em>The file could not be read</em><et>2026-05-06 07:08:09</et><cri>Low</cri><srv>http://sp.test.local:8080</srv></pfs>");
            return (success, failed);
        }

        private static string Md5(string text)
        {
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
                Assert.Contains("Count = 7 ,Compliance = N'PCI DSS ; GDPR' ," +
                    "AbsolutePathChecksum = N'" + Md5(Path1) + "' ,AbsolutePathLength = " + Path1.Length, log);
                Assert.Contains("@SharePointServer = http://sp.test.local:8080", log);
                Assert.Contains("-- bulk tblSPErrorInfo" + Environment.NewLine + "ProfileId = 3; CentralAdminURL = http://sp.test.local:8080; ClassifierType = NA; AgentServer = AGENT; " +
                    "AbsolutePath = " + Workspace.Site + "/Shared Documents/Scan.pdf; ListItemName = Scan.pdf; ListItemId = 13; SiteCollectionURL = " + Workspace.Site +
                    "; WebURL = /sites/hr; ListName = Documents; ObjectType = File; ObjectName = Scan.pdf; ErrorMessage = The file could not be read; ErrorTime = ", log);
            }
        }

        [Fact]
        public void Insert_KeepsTheRecordWhileTheServerDoesNotAnswer_AndUploadsItOnceItDoes()
        {
            using (Workspace workspace = new Workspace(false))
            {
                int port = Workspace.FreePort();
                workspace.WriteProfile("HR", 3, port: port);
                var (success, failed) = WriteCache(workspace);
                using (Process insert = workspace.Start("insert"))
                {
                    insert.StandardOutput.ReadLine();
                    Assert.False(Workspace.WaitFor(() => !File.Exists(success), 5));
                    workspace.Sql = new StandIn(port, workspace.SqlLog);
                    Assert.True(Workspace.WaitFor(() => !File.Exists(success) && !File.Exists(failed) && workspace.SqlText.Contains("-- bulk")));
                    insert.StandardInput.WriteLine();
                    Assert.True(insert.WaitForExit(30000));
                }
                Assert.Contains("AbsolutePath=N'" + Path1 + "'", workspace.SqlText);
            }
        }
    }
}
