/*
 * Runs the declassify command against a Workspace holding profiles and a farm of tagged documents,
 * then checks each document's fields and the SQL the server received. The first test drops one
 * type from a document that keeps another, and drops the only type from one that keeps none. The
 * second sends the request under a profile id whose profile does not select the site, or that no
 * profile has. It also names a document that is absent.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SharePointClassifier.Tests
{
    public class DeclassifyTests
    {
        /// <summary>
        /// Card has rl 5, c 2 and mv 100; Email has rl 2, c 1 and mv 10. The expected totals below
        /// are derived from these values.
        /// </summary>
        private const string Card = "*p>*n>Credit Card Number*/n>*rl>5*/rl>*cf>High*/cf>*c>2*/c>*mv>100*/mv>*/p>";
        private const string Email = "*p>*n>Email Address*/n>*rl>2*/rl>*cf>Medium*/cf>*c>1*/c>*mv>10*/mv>*/p>";

        /// <summary>A document tagged as reclassify tags it: LSTag1, LSTag4 and LSTag3.</summary>
        private static XElement Tagged(int id, string name, string patterns, string templates, int times)
        {
            // The LSTag4 totals are rlt 12, mvt 210 and count 3 for every document, whatever
            // patterns it is given.
            return Workspace.Item(id, name, "",
                ("LSTag1", "<div>*ps>" + patterns + "*/ps></div>"),
                ("LSTag4", "<div>*crm>*cps>" + templates + "*/cps>*rlt>12*/rlt>*mvt>210*/mvt>*count>3*/count>*/crm></div>"),
                ("LSTag3", "<div>" + times + "</div>"));
        }

        private const string Path = "http://sp.test.local/sites/hr/Shared Documents/";

        [Fact]
        public void Declassify_DropsOneType_UpdatesTagsAndRow_AndDeletesTheRowWhenNoTypeRemains()
        {
            using (Workspace workspace = new Workspace())
            {
                workspace.WriteProfile("HR", 3);
                workspace.WriteFarm(Tagged(1, "Payments.txt", Card + Email, "*t>PCI DSS*/t>*t>GDPR*/t>", 4), Tagged(2, "Contacts.txt", Email, "*t>GDPR*/t>", 1));
                workspace.Run("declassify", workspace.WriteRequest(("3", 1, "Payments.txt", "Email Address"), ("3", 2, "Contacts.txt", "Email Address")));

                Assert.Equal("<div>*ps>" + Card + "*/ps></div>", workspace.Field(1, "LSTag1"));
                // Dropping Email subtracts its values from the stored totals: rlt 12 - 2 = 10, mvt
                // 210 - 10 = 200, count 3 - 1 = 2. The template list is left unchanged.
                Assert.Equal("<div>*crm>*cps>*t>PCI DSS*/t>*t>GDPR*/t>*/cps>*rlt>10*/rlt>*mvt>200*/mvt>*count>2*/count>*/crm></div>", workspace.Field(1, "LSTag4"));
                Assert.Equal("<div>5</div>", workspace.Field(1, "LSTag3"));
                Assert.Equal("2026-03-04T05:06:07", workspace.Field(1, "Modified"));
                Assert.Contains("UPDATE tblSharePointSensitiveData SET ClassificationType = N'Credit Card Number', RiskLevel = 10, MonetaryValue = 200 ,Count =  2 ," +
                    "Compliance = N'PCI DSS;GDPR' Where AbsolutePath = N'" + Path + "Payments.txt'", workspace.SqlText);

                // Contacts.txt had only Email, so its pattern list empties and its row is removed.
                // The statement's upper-case WHERE tells it apart from the UPDATE's "Where".
                Assert.Equal("<div></div>", workspace.Field(2, "LSTag1"));
                Assert.Contains("WHERE AbsolutePath = N'" + Path + "Contacts.txt'", workspace.SqlText);
                Assert.DoesNotContain("Contacts.txt' Where", workspace.SqlText);
            }
        }

        [Theory]
        [InlineData("3")]
        [InlineData("7")]
        public void Declassify_UsesAnotherProfileThatSelectsTheSite_AndRecordsAnErrorForADocumentThatIsGone(string profileId)
        {
            using (Workspace workspace = new Workspace())
            {
                workspace.WriteProfile("HR", 3, "http://sp.test.local/sites/other");
                workspace.WriteProfile("Legal", 4);
                workspace.WriteFarm(Tagged(1, "Payments.txt", Card + Email, "*t>PCI DSS*/t>*t>GDPR*/t>", 1));
                workspace.Run("declassify", workspace.WriteRequest((profileId, 1, "Payments.txt", "Credit Card Number"), (profileId, 99, "Gone.txt", "Email Address")));

                Assert.Equal("<div>*ps>" + Email + "*/ps></div>", workspace.Field(1, "LSTag1"));
                // Removing Card leaves Email's own values in the row: RiskLevel 2, MonetaryValue
                // 10, Count 1, and GDPR as the only compliance name.
                Assert.Contains("SET ClassificationType = N'Email Address', RiskLevel = 2, MonetaryValue = 10 ,Count =  1 ,Compliance = N'GDPR'", workspace.SqlText);

                Assert.Contains("WHERE AbsolutePath = N'" + Path + "Gone.txt'", workspace.SqlText);
                // Single requires exactly one dumped line with the error insert, and that line
                // must hold the absent document's name, its id 99 and the message.
                string statement = workspace.DumpedQueries.Split('\n').Single(l => l.Contains("INSERT INTO [tblSPErrorInfo]"));
                Assert.Contains("N'Gone.txt',99,", statement);
                Assert.Contains("N'Could not declassify: Object could not be found'", statement);
            }
        }
    }
}
