/*
 * Builds SharePoint client credentials, defines cloneable models of groups, users, members and
 * role bindings, plus plain records for objects, member details and role assignments, and appends
 * messages to local log files. GetCredentials picks Windows or SharePoint Online credentials from
 * the shape of the user name. The Clone methods copy their lists item by item, so a cloned group
 * or site list can be changed without touching the source lists. ErrorLog writes only when a
 * marker folder sits beside the running assembly, and it deletes any of its three log files once
 * it grows past 1 MB.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using System.Collections.Generic;
using System;
using System.Security;
using System.Net;
using System.IO;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Linq;
using System.Text.RegularExpressions;
using File = System.IO.File;

namespace SharePointClassifier
{
    public static class CredentialHelper
    {
        /// <summary>
        /// Copies the plain-text password character by character into a SecureString, then returns
        /// a credential type chosen by the user name's form.
        /// </summary>
        public static ICredentials GetCredentials(string UserName, string Password)
        {
            SecureString securePassword = new SecureString();
            foreach (char c in Password)
            {
                securePassword.AppendChar(c);
            }
            if (UserName.Contains("\\"))
            {
                return new NetworkCredential(UserName, securePassword);
            }
            else
            {
                return new SharePointOnlineCredentials(UserName, securePassword);
            }
        }
        /// <summary>
        /// Unpacks an SPCredentials record and defers to the string overload; its Site value is not
        /// used here.
        /// </summary>
        public static ICredentials GetCredentials(SPCredentials CurrentUserCredentials)
        {
            return GetCredentials(CurrentUserCredentials.UserName, CurrentUserCredentials.Password);
        }
    }


    public class SPMember : ICloneable
    {
        public SPCGroup Group { get; set; }
        public SPUser User { get; set; }

        #region Object Methods
        /// <summary>
        /// Builds a fresh SPMember rather than a memberwise copy; a null Group or User stays null
        /// in the copy, and any set one is cloned through its own Clone.
        /// </summary>
        public object Clone()
        {
            SPMember oSPMemberClone = new SPMember();
            if (Group != null)
            {
                oSPMemberClone.Group = (SPCGroup)Group.Clone();
            }
            if (User != null)
            {
                oSPMemberClone.User = (SPUser)User.Clone();
            }
            return oSPMemberClone;
        }
        #endregion
    }

    public class SPRoleDefBindings : ICloneable
    {
        public string RoleName;
        public List<SPBasePermissions> Permissions;

        #region Object Methods
        public object Clone()
        {
            // MemberwiseClone copies RoleName; the next line swaps in a new Permissions list so
            // the clone does not share the source list.
            SPRoleDefBindings oSPRoleDefBindingsClone = (SPRoleDefBindings)this.MemberwiseClone();
            oSPRoleDefBindingsClone.Permissions = new List<SPBasePermissions>();
            // Permissions must be non-null here, since its Count is read; an empty list yields a
            // clone with an empty list.
            for (int i = 0; i < this.Permissions.Count; i++)
            {
                oSPRoleDefBindingsClone.Permissions.Add((SPBasePermissions)Permissions[i].Clone());
            }

            return oSPRoleDefBindingsClone;
        }
        #endregion
    }

    public class SPCGroup : ICloneable
    {
        public PrincipalType Type { get; set; }
        public string GroupName { get; set; }
        public string OwnerName { get; set; }
        public List<SPUser> Users;
        public int id { get; set; }
        public string Members { get; set; }

        #region Object Methods
        public object Clone()
        {
            // The memberwise copy carries over Type, names, id and Members; only Users is then
            // rebuilt as a separate list.
            SPCGroup oSPGroupClone = (SPCGroup)this.MemberwiseClone();
            oSPGroupClone.Users = new List<SPUser>();
            // Users must be set before cloning because the loop reads its Count; each user is
            // copied through SPUser.Clone.
            for (int i = 0; i < this.Users.Count; i++)
            {
                oSPGroupClone.Users.Add((SPUser)Users[i].Clone());
            }
            return oSPGroupClone;
        }
        #endregion
    }

    public class SPSiteGroups : ICloneable
    {
        public List<SPCGroup> SiteGroups { get; set; }

        #region Object Methods
        public object Clone()
        {
            SPSiteGroups oSPSiteGroupsClone = (SPSiteGroups)this.MemberwiseClone(); ;
            oSPSiteGroupsClone.SiteGroups = new List<SPCGroup>();
            // Each group is cloned through SPCGroup.Clone, so every group's Users list in the copy
            // is also a separate list.
            for (int i = 0; i < this.SiteGroups.Count; i++)
            {
                oSPSiteGroupsClone.SiteGroups.Add((SPCGroup)SiteGroups[i].Clone());
            }
            return oSPSiteGroupsClone;
        }
        #endregion
    }

    public class SPSiteUsers : ICloneable
    {
        public List<SPUser> SiteUsers { get; set; }

        #region Object Methods
        public object Clone()
        {
            SPSiteUsers oSPSiteUsersClone = (SPSiteUsers)this.MemberwiseClone();
            oSPSiteUsersClone.SiteUsers = new List<SPUser>();
            // Same pattern as SPSiteGroups: SiteUsers must be non-null, and each user is copied
            // through SPUser.Clone.
            for (int i = 0; i < this.SiteUsers.Count; i++)
            {
                oSPSiteUsersClone.SiteUsers.Add((SPUser)SiteUsers[i].Clone());
            }
            return oSPSiteUsersClone;
        }
        #endregion
    }

    public class SPBasePermissions : ICloneable
    {
        public string PermissionName { get; set; }

        #region Object Methods
        public object Clone()
        {
            // A shallow copy is enough because the only field is a string.
            return this.MemberwiseClone();
        }
        #endregion
    }

    public class SPCredentials
    {
        /// <summary>
        /// Site, UserName and Password are kept as plain strings; GetCredentials turns the password
        /// into a SecureString only when credentials are built.
        /// </summary>
        public string Site { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class SPObjectInfo
    {
        public string ObjectName { get; set; }
        public Guid ObjectId { get; set; }
        public int ObjectIdInt { get; set; }
        public Guid SiteId { get; set; }
        public string ClientContextUrl { get; set; }
        public string ObjectUrl { get; set; }
        public DateTime LastModified { get; set; }
        public SPSecurableObjectTypes ObjectType { get; set; }
    }

    public class SPMemberInfo
    {
        public int id { get; set; }
        public string strMemberType { get; set; }
        public string strName { get; set; }
        public string strEmail { get; set; }
        public string strLoginId { get; set; }
        public string strMembers { get; set; }
        public string strMemberof { get; set; }
        public string strOwner { get; set; }
    }

    public class SPMemberRoles
    {
        public string RoleName;
        public string Member;
        public string MemberType;
        public int MemberId;
        public string MemberLoginId;
        public string Permissions;
        public Guid ObjectId;
    }
    public class ErrorLog
    {
        /// <summary>
        /// Becomes part of the general log file name, SPDCLogs_&lt;profile&gt;.txt, so each profile
        /// writes its own general log.
        /// </summary>
        public string m_ProfileName = string.Empty;

        public ErrorLog(string strProfileName)
        {
            m_ProfileName = strProfileName;
        }
        /// <summary>
        /// Appends one line of timestamp, FilePath and Error to one of three files, then trims
        /// oversize files; every exception is swallowed, so a logging failure never reaches the
        /// caller.
        /// </summary>
        public void WriteErrorLog(string FilePath, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            try
            {
                string strLogPath = string.Empty;
                string strDirectoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                strLogPath = strDirectoryName.TrimEnd('\\') + "\\AddSPLogM2";
                // Logging is switched on only by the AddSPLogM2 folder next to the assembly;
                // without it the call writes nothing and creates no folders.
                if (Directory.Exists(strLogPath))
                {
                    // An empty LogFolderpath falls back to an SPLogs folder next to the assembly,
                    // created on first use.
                    if (string.IsNullOrEmpty(LogFolderpath))
                    {
                        LogFolderpath = strDirectoryName.TrimEnd('\\') + "\\SPLogs";
                    }
                    if (!Directory.Exists(LogFolderpath))
                    {
                        Directory.CreateDirectory(LogFolderpath);
                    }
                    // bIsFailed wins over bIsSQL: with both true, the entry goes only to
                    // SPFailedFile.txt.
                    if (bIsFailed)
                    {
                        File.AppendAllText(LogFolderpath + "\\SPFailedFile.txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                    }
                    else if (bIsSQL)
                    {
                        File.AppendAllText(LogFolderpath + "\\SPSQLInsertionLog.txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                    }
                    else
                    {
                        File.AppendAllText(LogFolderpath + "\\SPDCLogs_" + m_ProfileName + ".txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                    }
                    //max file size  1 MB
                    if (File.Exists(LogFolderpath + "\\SPDCLogs_" + m_ProfileName + ".txt"))
                    {
                        // The check is strictly greater than 1, so a file of exactly 1 MB is kept
                        // and deleted only after a later write pushes it past.
                        if (this.GetFileSizeInMB(LogFolderpath + "\\SPDCLogs_" + m_ProfileName + ".txt") > 1)
                        {
                            File.Delete(LogFolderpath + "\\SPDCLogs_" + m_ProfileName + ".txt");
                        }
                    }
                    // All three files are checked after every write, not only the one just
                    // written, so any of them can be deleted by an unrelated log call.
                    if (File.Exists(LogFolderpath + "\\SPSQLInsertionLog.txt"))
                    {
                        if (this.GetFileSizeInMB(LogFolderpath + "\\SPSQLInsertionLog.txt") > 1)
                        {
                            File.Delete(LogFolderpath + "\\SPSQLInsertionLog.txt");
                        }
                    }
                    if (File.Exists(LogFolderpath + "\\SPFailedFile.txt"))
                    {
                        if (this.GetFileSizeInMB(LogFolderpath + "\\SPFailedFile.txt") > 1)
                        {
                            File.Delete(LogFolderpath + "\\SPFailedFile.txt");
                        }
                    }
                }
            }
            catch
            {

            }
        }


        /// <summary>
        /// Converts the file length to megabytes by dividing by 1024 twice; for example 1,572,864
        /// bytes gives 1.5. Any failure, such as a missing file, returns 0, which the caller treats
        /// as too small to delete.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double dFileSizeInMB = 0;
            try
            {
                FileInfo finfo = new FileInfo(str_FilePath);
                long fileSizeInBytes = finfo.Length;
                dFileSizeInMB = (fileSizeInBytes / 1024.0f) / 1024.0f;
            }
            catch (Exception)
            {

            }
            return dFileSizeInMB;
        }
        
    }

}
