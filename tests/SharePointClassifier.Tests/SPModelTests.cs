/*
 * Calls the program's helpers in-process to test three things: which credential type a user name
 * yields, deep copies of the group, user and permission classes, and the error log's choice of
 * file and its on-off switch. Each clone check changes the copy and then asserts that the original
 * is unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.SharePoint.Client;
using Xunit;
using File = System.IO.File;

namespace SharePointClassifier.Tests
{
    public class SPModelTests
    {
        [Fact]
        public void GetCredentials_DomainUserGetsNetworkCredential_OtherNamesOnlineCredentials()
        {
            NetworkCredential domain = Assert.IsType<NetworkCredential>(CredentialHelper.GetCredentials(new SPCredentials { UserName = @"CONTOSO\ann", Password = "pw1" }));
            Assert.Equal(@"CONTOSO\ann", domain.UserName);
            Assert.Equal("pw1", domain.Password);

            SharePointOnlineCredentials online = Assert.IsType<SharePointOnlineCredentials>(CredentialHelper.GetCredentials("ann@contoso.com", "pw2"));
            Assert.Equal("ann@contoso.com", online.UserName);
            // The password is read back through GetCredential, which returns a NetworkCredential.
            Assert.Equal("pw2", online.GetCredential(null, null).Password);
        }

        [Fact]
        public void Clone_CopiesGroupsUsersAndPermissions()
        {
            SPUser user = new SPUser();
            SPCGroup group = new SPCGroup { GroupName = "Owners", Users = new List<SPUser> { user } };
            SPMember member = new SPMember { Group = group, User = user };
            SPMember memberClone = (SPMember)member.Clone();
            Assert.NotSame(group, memberClone.Group);
            Assert.NotSame(user, memberClone.User);
            // Renaming the copied group and emptying its user list must leave the original group
            // as it was.
            memberClone.Group.GroupName = "Visitors";
            memberClone.Group.Users.Clear();
            Assert.Equal("Owners", group.GroupName);
            Assert.Single(group.Users);
            // A member with no group clones to a member with a null group.
            Assert.Null(((SPMember)new SPMember().Clone()).Group);

            SPSiteGroups groups = new SPSiteGroups { SiteGroups = new List<SPCGroup> { group } };
            SPSiteGroups groupsClone = (SPSiteGroups)groups.Clone();
            // Both the list and the groups in it are copied, so the original keeps one group with
            // one user.
            groupsClone.SiteGroups[0].Users.Add(new SPUser());
            groupsClone.SiteGroups.Add(new SPCGroup());
            Assert.Single(groups.SiteGroups);
            Assert.Single(group.Users);

            SPSiteUsers users = new SPSiteUsers { SiteUsers = new List<SPUser> { user } };
            SPSiteUsers usersClone = (SPSiteUsers)users.Clone();
            Assert.NotSame(user, usersClone.SiteUsers[0]);
            usersClone.SiteUsers.Clear();
            Assert.Single(users.SiteUsers);

            SPBasePermissions read = new SPBasePermissions { PermissionName = "Read" };
            SPRoleDefBindings role = new SPRoleDefBindings { RoleName = "Reader", Permissions = new List<SPBasePermissions> { read } };
            SPRoleDefBindings roleClone = (SPRoleDefBindings)role.Clone();
            // Permission objects are copied as well, and the role name carries over.
            roleClone.Permissions[0].PermissionName = "Write";
            roleClone.Permissions.Add(new SPBasePermissions());
            Assert.Equal("Reader", roleClone.RoleName);
            Assert.Equal("Read", read.PermissionName);
            Assert.Single(role.Permissions);

            // Cloning a group whose Users list was never set throws NullReferenceException, and
            // the test holds to that behaviour.
            Assert.Throws<NullReferenceException>(() => new SPCGroup().Clone());
        }

        [Fact]
        public void WriteErrorLog_WritesOnlyBesideAddSPLogM2_ChoosesTheFile_AndRemovesALogPastOneMB()
        {
            // The AddSPLogM2 folder beside the program assembly turns logging on. The logs folder
            // is unique to this run.
            string switchFolder = Path.Combine(Path.GetDirectoryName(typeof(ErrorLog).Assembly.Location), "AddSPLogM2");
            string logs = Path.Combine(Path.GetTempPath(), "spc-log-" + Guid.NewGuid().ToString("N"));
            ErrorLog log = new ErrorLog("HR");
            try
            {
                // Without the switch folder nothing is written, and the logs folder is not even
                // created.
                log.WriteErrorLog("a.txt", "off", logs);
                Assert.False(Directory.Exists(logs));

                Directory.CreateDirectory(switchFolder);
                log.WriteErrorLog("a.txt", "profile entry", logs);
                // The two flags pick the file. Both true writes to SPFailedFile.txt; false then
                // true writes to SPSQLInsertionLog.txt; no flags writes to SPDCLogs_ plus the
                // profile name. Each entry is the name, three spaces, then the message.
                log.WriteErrorLog("b.txt", "failed entry", logs, true, true);
                log.WriteErrorLog("c.txt", "sql entry", logs, false, true);
                Assert.Contains("a.txt   profile entry", File.ReadAllText(Path.Combine(logs, "SPDCLogs_HR.txt")));
                Assert.Contains("b.txt   failed entry", File.ReadAllText(Path.Combine(logs, "SPFailedFile.txt")));
                string sql = File.ReadAllText(Path.Combine(logs, "SPSQLInsertionLog.txt"));
                Assert.Contains("c.txt   sql entry", sql);
                Assert.DoesNotContain("failed entry", sql);

                // Appending 1,048,576 bytes pushes the profile log past 1 MB. The next write is
                // expected to leave no file at that path.
                File.AppendAllText(Path.Combine(logs, "SPDCLogs_HR.txt"), new string('x', 1024 * 1024));
                log.WriteErrorLog("d.txt", "past 1 MB", logs);
                Assert.False(File.Exists(Path.Combine(logs, "SPDCLogs_HR.txt")));
            }
            finally
            {
                // Removing the switch folder means later runs beside the same assembly start with
                // logging off.
                Directory.Delete(switchFolder, true);
                Directory.Delete(logs, true);
            }
        }
    }
}
