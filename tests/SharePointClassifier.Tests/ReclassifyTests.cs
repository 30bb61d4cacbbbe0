using System.IO;
using System.Linq;
using Xunit;

namespace SharePointClassifier.Tests
{
    public class ReclassifyTests
    {
        [Fact]
        public void Reclassify_TagsDocumentsWithFindings_RecordsThem_AndDeletesTheRowOfOneWithout()
        {
            using (Workspace workspace = new Workspace())
            {
                // Profile HR gets id 3, the id every request in this test names.
                workspace.WriteProfile("HR", 3);
                workspace.WriteFarm(
                    Workspace.Item(1, "Payments.txt", "Cards 4111 1111 1111 1111 and 5500-0000-0000-0004; ask pay@test.local"),
                    Workspace.Item(2, "Minutes.txt", "Nothing to see."),
                    Workspace.Item(5, "Moved.txt", "Write to hr@test.local"));
                // Moved.txt is asked for under a stale id: it is found by name.
                workspace.Run("reclassify", workspace.WriteRequest(("3", 1, "Payments.txt", ""), ("3", 2, "Minutes.txt", ""), ("3", 99, "Moved.txt", "")));

                // Payments.txt holds two card numbers and one address, so the card entry expects
                // count 2 and the address entry count 1. Risk, confidence and monetary value come
                // from the patterns in WriteProfile.
                Assert.Equal("<div>*ps>*p>*n>Credit Card Number*/n>*rl>5*/rl>*cf>High*/cf>*c>2*/c>*mv>100*/mv>*/p>" +
                    "*p>*n>Email Address*/n>*rl>2*/rl>*cf>Medium*/cf>*c>1*/c>*mv>10*/mv>*/p>*/ps></div>", workspace.Field(1, "LSTag1"));
                // The totals are each pattern's figure times its count: risk 5×2 + 2×1 = 12,
                // monetary 100×2 + 10×1 = 210, count 2 + 1 = 3. Both templates are listed because
                // the card pattern sits in both.
                Assert.Equal("<div>*crm>*cps>*t>PCI DSS*/t>*t>GDPR*/t>*/cps>*rlt>12*/rlt>*mvt>210*/mvt>*count>3*/count>*/crm></div>", workspace.Field(1, "LSTag4"));
                Assert.Equal("<div>1</div>", workspace.Field(1, "LSTag3"));
                // Tagging is expected to leave the farm's Modified value as it was.
                Assert.Equal("2026-03-04T05:06:07", workspace.Field(1, "Modified"));
                // Moved.txt has only an address, and only the GDPR template holds that pattern.
                Assert.Equal("<div>*crm>*cps>*t>GDPR*/t>*/cps>*rlt>2*/rlt>*mvt>10*/mvt>*count>1*/count>*/crm></div>", workspace.Field(5, "LSTag4"));
                // Minutes.txt matches no pattern, so no tag field is written to it.
                Assert.Null(workspace.Field(2, "LSTag1"));

                string[] records = Directory.GetFiles(Path.Combine(workspace.Dir, "DDCModule", "SPCache", "HR", "Success"), "*.spcs").Select(File.ReadAllText).ToArray();
                // One record per document with findings, so Minutes.txt adds none.
                Assert.Equal(2, records.Length);
                string payments = records.Single(r => r.Contains("<ap>http://sp.test.local/sites/hr/Shared Documents/Payments.txt</ap>"));
                Assert.Contains("<pi>3</pi><srv>http://sp.test.local:8080</srv>", payments);
                Assert.Contains("<lin>Payments.txt</lin><lii>1</lii><scu>" + Workspace.Site + "</scu><wu>/sites/hr</wu><ln>Documents</ln><obt>File</obt>", payments);
                Assert.Contains("<lmt>2026-03-04 05:06:07</lmt>", payments);
                Assert.Contains("<p><n>Credit Card Number</n><rl>5</rl><cf>High</cf><c>2</c><mv>100</mv><tn>PCI DSS,GDPR</tn></p>", payments);

                // For the document without findings, a SQL statement keyed on its absolute path is
                // expected, with the path built as in WriteRequest.
                Assert.Contains("WHERE AbsolutePath = N'http://sp.test.local/sites/hr/Shared Documents/Minutes.txt'", workspace.SqlText);
                Assert.DoesNotContain("tblSPErrorInfo", workspace.DumpedQueries);
            }
        }

        [Theory]
        [InlineData("3", 99, "Gone.txt", Workspace.FarmPassword, "Could not reclassify: Object could not be found")]
        [InlineData("3", 1, "Payments.txt", "NotTheFarmPassword", "Could not reclassify: could not contact the specified site")]
        [InlineData("7", 1, "Payments.txt", Workspace.FarmPassword, "Could not reclassify: No matching profile found")]
        public void Reclassify_RecordsAnErrorRow_WhenTheDocumentIsGone_ThePasswordIsWrong_OrNoProfileMatches(string profileId, int itemId, string name, string farmPassword, string message)
        {
            using (Workspace workspace = new Workspace())
            {
                // Each case changes one input. Item id 99 and Gone.txt name nothing in the farm,
                // the second password differs from the farm account's, and no profile file has id
                // 7.
                workspace.WriteProfile("HR", 3, farmPassword: farmPassword);
                workspace.WriteCentralDbInfo();
                workspace.WriteFarm(Workspace.Item(1, "Payments.txt", "Card 4111 1111 1111 1111"));
                workspace.Run("reclassify", workspace.WriteRequest((profileId, itemId, name, "")));

                // Single fails unless exactly one error INSERT line was logged.
                string statement = workspace.SqlText.Split('\n').Single(l => l.Contains("INSERT INTO [tblSPErrorInfo]"));
                Assert.Contains("Values (" + profileId + ", N'http://sp.test.local:8080'", statement);
                Assert.Contains("N'" + name + "',", statement);
                Assert.Contains("N'" + message + "'", statement);
                // In every case the item is left untagged.
                Assert.Null(workspace.Field(1, "LSTag1"));
            }
        }
    }
}
