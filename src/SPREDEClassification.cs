/*
 * Reclassifies and declassifies SharePoint list items that a central SQL database records as
 * holding sensitive data, and keeps that database in step with each item's tags.
 * ClassifySelectedSP and DeClassifySP group their input records by site collection, pick a profile
 * whose share folders select that site collection, sign in through a client context, and then walk
 * the records once per absolute path. Each path is looked up by item ID, then by recorded path and
 * file name; records whose item is gone or renamed are deleted and an error row goes to
 * tblSPErrorInfo. All SQL runs through ExecuteCommand, whose connection string depends on
 * m_ObjProfile_M, so that field must be set before any database work for a site. Progress and
 * failures are appended to text logs by WriteErrorLog.
 */
using DAL;
using DDEngine;
using DistributionServer;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using XMLManager;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointClassifier
{
    /// <summary>
    /// Keeps state between calls only in m_ObjProfile_M and the credential validator, so the
    /// database used by every SQL helper depends on which site collection an entry method last set
    /// up.
    /// </summary>
    public class SPREDEClassification
    {
        public string ErrorString = "";
        /// <summary>
        /// Used by both entry methods to fill a ClientContext with credentials for a site
        /// collection before the first server round trip.
        /// </summary>
        ValidateAndEnumSiteCollSP objValidateCentralAdmin = new ValidateAndEnumSiteCollSP();
        /// <summary>
        /// Profile whose DBConnectionString GetCentralDbConnString reads; while it is null the
        /// connection details come from dbinfo.dat instead. Each entry method assigns it per site
        /// collection before any SQL runs, so later sites in a batch can switch the database used
        /// by later commands.
        /// </summary>
        private XMLManager.Profile m_ObjProfile_M;
        /// <summary>
        /// Reverses the input, reads it two characters at a time as hex bytes, XORs each with 9000
        /// and appends the low eight bits as one character. A pair that is not hex makes
        /// Convert.ToByte throw a FormatException; both entry methods catch it and match its
        /// message to fall back to the stored text. An empty input returns an empty string without
        /// entering the loop.
        /// </summary>
        private static string DecryptString(string input)
        {
            // Reversal happens before pairing, so the last two characters of the stored text
            // become the first character of the result.
            input = new string(input.Reverse().ToArray());
            int n = input.Length;
            string res = "";
            while (input.Length > 0)
            {
                // An odd-length input leaves one character at the end; it is parsed alone as a
                // single hex digit instead of a pair.
                string hex = input.Length > 1 ? input.Substring(0, 2) : input;
                input = input.Length > 2 ? input.Substring(2) : "";
                int num = Convert.ToByte(hex, 16);
                // The XOR gives an int larger than a byte can hold; the cast on the next line
                // discards everything above the low eight bits before the character is appended.
                num = num ^ 9000;
                byte num2 = (byte)num;
                res = res + (char)num2;
            }
            return res;
        }
        /// <summary>
        /// Appends one timestamped line to fileName.txt in the log folder, then deletes every .txt
        /// file in that folder larger than 1 MB, the file just written included, so each log
        /// restarts once it passes that size. The folder is never created: when it is missing,
        /// nothing is written. Every exception is swallowed, so logging never interrupts the
        /// caller.
        /// </summary>
        public void WriteErrorLog(string fileName, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            try
            {
                // An empty folder argument selects Logs\SPLog beside the executing assembly; for
                // an assembly in C:\App\bin the folder is C:\App\bin\Logs\SPLog.
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    string jobTrackerPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string logPath1 = jobTrackerPath.TrimEnd('\\');
                    LogFolderpath = logPath1 + "\\Logs\\SPLog";
                }
                if (Directory.Exists(LogFolderpath))
                {
                    // The line is the current-culture date and time, six spaces, then the message;
                    // the file is created by AppendAllText on first use.
                    System.IO.File.AppendAllText(LogFolderpath + @"\" + fileName + ".txt", System.DateTime.Now.ToString() + "      " + Error + Environment.NewLine);
                    // The size sweep runs on each call and covers every .txt file in the folder,
                    // not just the one named by fileName.
                    var files = Directory.EnumerateFiles(LogFolderpath, "*.txt");

                    foreach (string currentFile in files)
                    {

                        // A file can disappear between enumeration and this check, for example
                        // when another writer already removed it.
                        if (System.IO.File.Exists(currentFile))
                        {
                            // Threshold is strictly more than 1 MB, so a file of exactly 1,048,576
                            // bytes survives.
                            if (GetFileSizeInMB(currentFile) > 1)//MB
                            {
                                System.IO.File.Delete(currentFile);
                            }
                        }
                    }
                }

            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the file's length in megabytes as a fraction, or 0 when the length cannot be
        /// read, such as for a file deleted meanwhile, so such a file is never treated as
        /// oversized.
        /// </summary>
        double GetFileSizeInMB(string str_FilePath)
        {

            double FileSizeInMB = 0;


            try
            {
                System.IO.FileInfo objFileInfo = new System.IO.FileInfo(str_FilePath);
                long FileSizeInBytes = objFileInfo.Length;
                // Divides by 1024 twice in floating point, so 1,572,864 bytes gives 1.5 and
                // 524,288 bytes gives 0.5.
                FileSizeInMB = FileSizeInBytes / 1024.0f / 1024.0f;
            }
            catch (Exception ex)
            {
            }
            return FileSizeInMB;
        }

        /// <summary>
        /// Builds a folder path from the entry assembly's location: a backslash is appended,
        /// Directory.GetParent is applied, and the parent of that result is returned.
        /// GetCentralDbConnString looks for dbinfo.dat in the returned folder.
        /// </summary>
        internal static string GetCurrentPath
        {
            get
            {
                string location = Assembly.GetEntryAssembly().Location;

                string scheduledLocation = location.TrimEnd('\\');
                DirectoryInfo dinfo = Directory.GetParent(scheduledLocation.EndsWith("\\") ? scheduledLocation : scheduledLocation + "\\");

                string parentFolder = dinfo.Parent.FullName;

                return parentFolder;
            }
        }

        /// <summary>
        /// Decodes like DecryptString, reversing the text and XOR-ing each hex pair with 9000, but
        /// passes each resulting byte through Encoding.Convert from the system default code page to
        /// UTF-16 and appends the first output byte as the character. Any exception stops decoding
        /// and returns the characters built so far; an odd-length input, for instance, makes
        /// Substring throw on the last single character.
        /// </summary>
        internal static string DecryptString2(string inputString)
        {
            int dec;
            StringBuilder sb = new StringBuilder();

            try
            {
                string inputString2 = "";
                // Reversal is done character by character into a new string before the pairs are
                // read.
                foreach (char character in inputString.Reverse())
                    inputString2 += character;
                while (inputString2.Length > 0)
                {
                    string hex = inputString2.Substring(0, 2);
                    inputString2 = inputString2.Substring(2);

                    // Parsing through Int64 and then Int32 accepts the pair as an unsigned hex
                    // value; the byte cast below again keeps only the low eight bits after the
                    // XOR.
                    dec = Convert.ToInt32(Convert.ToInt64(hex, 16));
                    dec ^= 9000;

                    Byte[] bytes = new Byte[] { (byte)dec };
                    bytes = Encoding.Convert(Encoding.Default, Encoding.Unicode, bytes);

                    sb.Append(Convert.ToChar(bytes[0]));
                }
            }
            catch
            {
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns a SQL Server connection string built from m_ObjProfile_M when it is set,
        /// otherwise from dbinfo.dat under GetCurrentPath, and an empty string when neither source
        /// exists. An authentication flag of 0 selects a SQL login whose password passes through
        /// SysazoDDCPro.SysazoEncryption.DecryptString; any other integer keeps Windows integrated
        /// security. A non-numeric flag makes int.Parse throw to the caller, which in this class is
        /// always wrapped in a catch that logs to SPSQL.
        /// </summary>
        private string GetCentralDbConnString()
        {
            string connectionString = string.Empty;
            System.Data.SqlClient.SqlConnectionStringBuilder sqlConnection = new System.Data.SqlClient.SqlConnectionStringBuilder();

            string path = GetCurrentPath + @"\dbinfo.dat";
            if (m_ObjProfile_M != null)
            {
                String dbConnectionString = m_ObjProfile_M.DBConnectionString.ToString();
                // DBConnectionString is cut at each closing-tag opener, and each piece keeps only
                // the text after its last '>'. For <S>host</S><D>db</D><U>u</U><P>p</P><A>0</A>
                // the first five pieces yield host, db, u, p and 0, so the elements must appear in
                // the order server, database, user, password, authentication.
                String[] elements = System.Text.RegularExpressions.Regex.Split(dbConnectionString, @"</");
                string ServerName = System.Text.RegularExpressions.Regex.Split(elements[0], @">").LastOrDefault();
                string _strDBName = System.Text.RegularExpressions.Regex.Split(elements[1], @">").LastOrDefault();
                string _strUserName = System.Text.RegularExpressions.Regex.Split(elements[2], @">").LastOrDefault();
                string _strPw = System.Text.RegularExpressions.Regex.Split(elements[3], @">").LastOrDefault();
                string _strAuthentication = System.Text.RegularExpressions.Regex.Split(elements[4], @">").LastOrDefault();
                // The builder is filled only when more than three pieces were found; otherwise the
                // returned string is built from an empty builder.
                if (elements.Length > 3)
                {
                    sqlConnection.DataSource = ServerName; //Server Name
                    // Integrated security is the default and is switched off only when the flag is
                    // 0.
                    sqlConnection.IntegratedSecurity = true;
                    if (int.Parse(_strAuthentication) == 0)
                    {
                        sqlConnection.IntegratedSecurity = false;
                        sqlConnection.UserID = _strUserName;
                        sqlConnection.Password = SysazoDDCPro.SysazoEncryption.DecryptString(_strPw);
                    }
                    sqlConnection.InitialCatalog = _strDBName; //Database Name
                }
                // The builder writes Integrated Security=True or False; True is rewritten to SSPI
                // and False is removed, leaving only user ID and password for a SQL login.
                connectionString = sqlConnection.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").Replace("Integrated Security=False", "");
            }
            else if (System.IO.File.Exists(path))
            {
                string[] dat = System.IO.File.ReadAllLines(path, Encoding.Unicode);
                sqlConnection.DataSource = dat[1];
                sqlConnection.IntegratedSecurity = true;
                if (int.Parse(dat[2]) == 0)
                {
                    sqlConnection.IntegratedSecurity = false;
                    sqlConnection.UserID = dat[3];
                    sqlConnection.Password = SysazoDDCPro.SysazoEncryption.DecryptString(dat[4]);
                }
                sqlConnection.InitialCatalog = dat[5];
                connectionString = sqlConnection.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").Replace("Integrated Security=False", "");
            }
            // Empty when no profile is set and no dbinfo.dat exists; opening a connection with it
            // then fails inside the caller's catch.
            return connectionString;
        }

        /// <summary>
        /// Runs one non-query statement on a new connection, after copying the statement text to
        /// spre-declassify.log through SPSQLInsertion.DumpQueryLog. Any failure, including an empty
        /// connection string or a SQL error, is written to the SPSQL log and swallowed, so callers
        /// carry on as if the statement ran.
        /// </summary>
        private void ExecuteCommand(string sqlCommand)
        {
            try
            {
                // The statement is logged before the connection is tried, so the query log also
                // lists statements that later failed.
                SPSQLInsertion.DumpQueryLog(sqlCommand, "spre-declassify.log");//sqlCommandLogging
                using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(GetCentralDbConnString()))
                {
                    using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlCommand, connection))
                    {
                        // The using blocks close and dispose the connection even when
                        // ExecuteNonQuery throws; the explicit Close only matters on success.
                        connection.Open();
                        command.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("SPSQL", "Error " + ex.Message, "", false, false);
            }
        }

        /// <summary>
        /// Sums the stored classification rows of one absolute path into a tag shaped
        /// &lt;crm&gt;&lt;cps&gt;…&lt;/cps&gt;&lt;rlt&gt;risk&lt;/rlt&gt;&lt;mvt&gt;monetary&lt;/mvt&gt;&lt;count&gt;n&lt;/count&gt;&lt;/crm&gt;.
        /// The path is bound as a parameter, but contenttypeExclude is pasted into the NOT IN list,
        /// so it must already be a quoted, non-empty SQL list such as N'A', N'B'; an empty list
        /// makes the statement fail and the method return an empty string.
        /// </summary>
        private string ExecuteQueryGetComplianceTag(string absolutepath, string contenttypeExclude)
        {
            string sqlCommand = @"SELECT [ClassificationType], [ReservedStr1], [ReservedInt1], [PropertyValue], [ReservedInt2] FROM [tblSharePointSensitiveData] WHERE [AbsolutePath] = @AbsolutePath AND ClassificationType NOT IN (" + contenttypeExclude + ")";
            string complianceTag = string.Empty;
            string complianceLevelList = string.Empty;
            // Totals over all rows: risk is the sum of PropertyValue times ReservedInt1, monetary
            // the sum of ReservedInt2 times ReservedInt1, and count the sum of ReservedInt1.
            long riskLevelResultantValue = 0;
            long monetaryValueResultantValue = 0;
            long countInt = 0;
            try
            {
                SPSQLInsertion.DumpQueryLog(sqlCommand, "spre-declassify.log");//sqlCommandLogging
                using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(GetCentralDbConnString()))
                {
                    using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlCommand, connection))
                    {
                        // A null path is bound as an empty string, which matches only rows stored
                        // with an empty AbsolutePath.
                        command.Parameters.AddWithValue("@AbsolutePath", absolutepath ?? string.Empty);
                        connection.Open();
                        using (System.Data.SqlClient.SqlDataReader sqlDataReader = command.ExecuteReader())
                        {
                            if (sqlDataReader != null && sqlDataReader.HasRows)
                            {
                                while (sqlDataReader.Read())
                                {
                                    // Columns are visited in SELECT order, so ReservedInt1 is read
                                    // before PropertyValue and ReservedInt2 multiply by it;
                                    // reordering the SELECT list would change the totals.
                                    int visibleFieldCount = sqlDataReader.VisibleFieldCount;
                                    // Per-row defaults: until ReservedInt1 is read the multiplier
                                    // is 0, so a row without it adds nothing to risk or monetary
                                    // totals.
                                    int reservedInt1InDB = 0;
                                    int propertyValueInDb = 1;
                                    int reservedInt2InDb = 1;
                                    for (int number = 0; number < visibleFieldCount; number++)
                                    {
                                        string name = sqlDataReader.GetName(number);
                                        // A NULL column arrives as DBNull and becomes an empty
                                        // string here; Convert.ToInt32 on it then throws, which
                                        // returns an empty result from the catch.
                                        string internalValue = Convert.ToString(sqlDataReader[number]);
                                        switch (name)
                                        {
                                            // ClassificationType is selected but contributes
                                            // nothing to the tag.
                                            case "ClassificationType":
                                                {
                                                    break;
                                                }
                                            case "ReservedStr1":
                                                {
                                                    // Each ReservedStr1 value is listed once across all
                                                    // rows, in first-seen order, by checking for its
                                                    // exact <t> element.
                                                    if (!complianceLevelList.Contains("<t>" + internalValue + "</t>"))
                                                    {
                                                        complianceLevelList = complianceLevelList + "<t>" + internalValue + "</t>";
                                                    }
                                                    break;
                                                }
                                            case "ReservedInt1":
                                                {
                                                    reservedInt1InDB = Convert.ToInt32(internalValue);
                                                    countInt = countInt + reservedInt1InDB;
                                                    break;
                                                }
                                            case "PropertyValue":
                                                {
                                                    propertyValueInDb = Convert.ToInt32(internalValue);
                                                    // For rows (ReservedStr1 A, ReservedInt1 3,
                                                    // PropertyValue 2, ReservedInt2 5) and (A, 1, 4,
                                                    // 10): risk is 3*2 + 1*4 = 10, monetary 3*5 + 1*10 =
                                                    // 25, count 4, and the list holds one <t>A</t>.
                                                    riskLevelResultantValue = riskLevelResultantValue + (propertyValueInDb * reservedInt1InDB);
                                                    break;
                                                }
                                            case "ReservedInt2":
                                                {
                                                    reservedInt2InDb = Convert.ToInt32(internalValue);
                                                    // Each product is computed in int before being added
                                                    // to the long total, so a product beyond int range
                                                    // wraps before it is summed.
                                                    monetaryValueResultantValue = monetaryValueResultantValue + (reservedInt2InDb * reservedInt1InDB);
                                                    break;
                                                }
                                        }

                                    }
                                }
                            }
                        }
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("SPSQL", "Error " + ex.Message, "", false, false);
                // A failed query returns an empty string rather than a tag with zero totals, so
                // callers can tell the two apart.
                return "";
            }
            // With no matching rows the result is
            // <crm><cps></cps><rlt>0</rlt><mvt>0</mvt><count>0</count></crm>.
            complianceLevelList = "<cps>" + complianceLevelList + "</cps>";
            complianceTag = complianceLevelList + "<rlt>" + riskLevelResultantValue.ToString() + "</rlt><mvt>" + monetaryValueResultantValue.ToString() + "</mvt><count>" + countInt.ToString() + "</count>";
            complianceTag = "<crm>" + complianceTag + "</crm>";
            return complianceTag;
        }

        /// <summary>
        /// Inserts one row into tblSPErrorInfo for an object that could not be processed, stamped
        /// with the local time and with the machine name as AgentServer, through ExecuteCommand.
        /// The string arguments are passed to Replace, so a null one throws a
        /// NullReferenceException that is caught and logged to SPSQL, and no row is written.
        /// </summary>
        public void logError(int nProfileId, string CentralAdminURL, string ClassifierType, string AbsolutePath,
            string ListItemName, int id, string siteURL, string WebURL, string ListName, string ObjectName, string ObjectType, string ErrorMsg, string Criticality)
        {
            try
            {
                // Doubling single quotes lets each value sit inside an N'…' literal in the
                // statement built below, so a name such as O'Neil is stored intact.
                CentralAdminURL = CentralAdminURL.Replace("'", "''");
                ClassifierType = ClassifierType.Replace("'", "''");
                AbsolutePath = AbsolutePath.Replace("'", "''");
                ListItemName = ListItemName.Replace("'", "''");
                siteURL = siteURL.Replace("'", "''");
                WebURL = WebURL.Replace("'", "''");
                ListName = ListName.Replace("'", "''");
                ObjectName = ObjectName.Replace("'", "''");
                ObjectType = ObjectType.Replace("'", "''");
                ErrorMsg = ErrorMsg.Replace("'", "''");

                DateTime d = System.DateTime.Now;
                // Zero-padded year-month-day followed by 24-hour time, so five past nine in the
                // evening becomes 21:05:00 after the date.
                String LastModifiedTime = d.ToString("yyyy") + "-" + d.ToString("MM") + "-" + d.ToString("dd") + " " + d.ToString("HH") + ":" + d.ToString("mm") + ":" + d.ToString("ss");
                // ProfileId and ListItemId are inserted as bare numbers; every other value goes in
                // as an N'…' Unicode literal.
                string sqlCommand = string.Format("INSERT INTO [tblSPErrorInfo] (ProfileId,CentralAdminURL,ClassifierType,AgentServer,AbsolutePath,ListItemName,ListItemId,SiteCollectionURL,WebURL,ListName,ObjectType,ObjectName,ErrorMessage,ErrorTime,Criticality) Values ({0}, N'{1}', N'{2}', N'{3}', N'{4}', N'{5}',{6}, N'{7}' ,N'{8}',N'{9}',N'{10}',N'{11}',N'{12}',N'{13}',N'{14}') {15}",
                    nProfileId, CentralAdminURL, ClassifierType, Environment.MachineName, AbsolutePath, ListItemName, id, siteURL, WebURL, ListName, ObjectName, "", ErrorMsg, LastModifiedTime, Criticality, Environment.NewLine);
                // A failing insert is only logged to SPSQL by ExecuteCommand; the caller is not
                // told.
                ExecuteCommand(sqlCommand);
            }
            catch (Exception ex)
            {
                WriteErrorLog("SPSQL", "Error " + ex.Message, "", false, false);
            }
        }

        /// <summary>
        /// Turns percent-escapes back into characters, so /sites/a%20b becomes /sites/a b; the
        /// decoded form is what this class passes to OpenWeb and GetFileByServerRelativeUrl.
        /// </summary>
        private string DecodeUriRef(string uri)
        {
            return System.Uri.UnescapeDataString(uri);
        }
        /// <summary>
        /// Re-runs classification on each recorded list item, writes the new tags back to
        /// SharePoint and loads the results from export files. Records are grouped by site
        /// collection and then by absolute path, and only the first record of each path drives the
        /// work. Items that can no longer be found, or whose live name differs from the recorded
        /// one, have all database rows for their path deleted and an error row logged; items
        /// excluded by the profile's file mask or OCR setting are skipped with no database change.
        /// </summary>
        public void ClassifySelectedSP(List<SPDeclassification> pSPReclassificationDetail, Lazy<List<XMLManager.Profile>> pProfileList)
        {
            WriteErrorLog("SPReclassification", "Reclassification function entered", "", false, false);
            SharePointClassification objSPClassification;
            try
            {
                // An empty batch only writes the entry and exit log lines.
                if (pSPReclassificationDetail.Count > 0)
                {
                    // Grouping keeps the first-seen order of site collection URLs, which is the
                    // order sites are processed in.
                    var sites = pSPReclassificationDetail.ToList().GroupBy(x => x.SiteCollectionURL);
                    WriteErrorLog("SPReclassification", "Profile ID: " + pSPReclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pSPReclassificationDetail.Count.ToString(), "", false, false);
                    foreach (var site in sites)
                    {
                        string siteURL = site.FirstOrDefault().SiteCollectionURL;


                        // Profile ID and central admin URL come from the first record of the whole
                        // batch, not of this site, so the batch is treated as one profile.
                        // int.Parse sits outside the per-site try, so a non-numeric ID reaches the
                        // method-level catch and ends the whole run.
                        string profileid = pSPReclassificationDetail.FirstOrDefault().ProfileId;
                        int nProfileId = int.Parse(profileid);
                        string centralAdminURL = pSPReclassificationDetail.FirstOrDefault().CentralAdminURL;
                        WriteErrorLog("SPReclassification", "Site Collection URL: " + siteURL, "", false, false);
                        WriteErrorLog("SPReclassification", "Objects under the above Site Collection: " + site.Count().ToString(), "", false, false);
                        bool SiteCollectionSelected = false;
                        List<SPDeclassification> SPlist = new List<SPDeclassification>();
                        // Each record of this site is copied field by field into SPlist, which the
                        // rest of this iteration works on.
                        for (int i = 0; i < site.Count(); i++)
                        {
                            SPDeclassification objSPScan = new SPDeclassification();
                            objSPScan.ContentType = site.ElementAt(i).ContentType;
                            objSPScan.ListItemId = site.ElementAt(i).ListItemId;
                            objSPScan.ListName = site.ElementAt(i).ListName;
                            objSPScan.ProfileId = site.ElementAt(i).ProfileId;
                            objSPScan.SiteCollectionURL = site.ElementAt(i).SiteCollectionURL;
                            objSPScan.WebURL = site.ElementAt(i).WebURL;
                            objSPScan.AbsolutePath = site.ElementAt(i).AbsolutePath;
                            objSPScan.CentralAdminURL = site.ElementAt(i).CentralAdminURL;
                            objSPScan.ObjectName = site.ElementAt(i).ObjectName;
                            objSPScan.ObjectType = site.ElementAt(i).ObjectType;
                            objSPScan.ListItemName = site.ElementAt(i).ListItemName;
                            SPlist.Add(objSPScan);
                        }
                        try
                        {
                            // Reading Value builds the lazily loaded profile list on first access;
                            // the first profile with a matching ID is taken.
                            IEnumerable<XMLManager.Profile> query = from Profile in pProfileList.Value.AsEnumerable()
                                                                    where Profile.ProfileID == nProfileId
                                                                    select Profile;
                            XMLManager.Profile profile = query.FirstOrDefault();
                            // Assigned before any SQL runs for this site, so ExecuteCommand and
                            // logError use this profile's database, or dbinfo.dat when no profile
                            // has the ID.
                            m_ObjProfile_M = profile;
                            if (profile != null)
                            {
                                var sharefolders = profile.Dataset.Sharefolders;
                                // The site counts as selected only when a share folder's
                                // FolderPath equals the site URL exactly, case and trailing slash
                                // included, and its SiteCollectionSelected flag is 1.
                                var matchingSharefolders = sharefolders.Where(x => x.FolderPath.Equals(siteURL)).Where(y => y.SiteCollectionSelected == 1);
                                if (matchingSharefolders.Count() != 0)
                                {
                                    SiteCollectionSelected = true;
                                }
                            }
                            if (SiteCollectionSelected == true)
                            {
                                WriteErrorLog("SPReclassification", "Profile Found with site collection selected in it", "", false, false);
                                // IsClassified here is the online flag passed to
                                // ValidateCredentialsAndGet: false only for the SharePoint
                                // OnPremise component, true for every other component value.
                                bool IsClassified = true;
                                if (profile.Dataset.Component == "SharePoint OnPremise")
                                {
                                    IsClassified = false;
                                }
                                // One DataDiscovery per site collection, built from the profile
                                // and shared by every path of that site through
                                // ClassifyListItemMain.
                                DataDiscovery dataDiscovery = new DataDiscovery(profile);
                                if (pSPReclassificationDetail.Count > 0)
                                {
                                    string strUsername = profile.Dataset.Username;
                                    string strPwd = "";
                                    try
                                    {
                                        strPwd = DecryptString(profile.Dataset.Password);
                                    }

                                    catch (Exception ex)
                                    {
                                        // A stored password that is not hex fails with one of
                                        // these two messages and is then used as stored; any other
                                        // exception leaves the password empty.
                                        if (ex.Message.Contains("Could not find any recognizable digits.") || ex.Message.Contains("Additional non-parsable characters"))
                                        {
                                            strPwd = profile.Dataset.Password;
                                        }

                                    }
                                    SPCredentials credentials = new SPCredentials();
                                    credentials.Site = siteURL;
                                    credentials.UserName = strUsername;
                                    credentials.Password = strPwd;
                                    string errorMessage = "";
                                    // The context starts at the site collection URL, and the
                                    // validator below may replace it through the ref parameter.
                                    ClientContext clientCtx = new ClientContext(siteURL);
                                    // A sign-in problem surfaces at the ExecuteQuery below, which
                                    // throws into the per-site catch that writes one error row for
                                    // each path of this site.
                                    objValidateCentralAdmin.ValidateCredentialsAndGet(ref clientCtx, IsClassified, siteURL, strUsername, strPwd, "", ref errorMessage);
                                    Site siteCollection = clientCtx.Site;
                                    Microsoft.SharePoint.Client.Web rootWeb = siteCollection.RootWeb;
                                    clientCtx.Load(siteCollection);
                                    clientCtx.Load(rootWeb);
                                    WebCollection webs = rootWeb.Webs;
                                    clientCtx.Load(webs);

                                    // First server round trip: loads the site collection, its root
                                    // web and that web's subwebs in one batch.
                                    clientCtx.ExecuteQuery();
                                    WriteErrorLog("SPReclassification", "Client context successfully created", "", false, false);
                                    // Records sharing an absolute path collapse into one group;
                                    // only the group's first record supplies web, list, ID and
                                    // name, so a path is classified once however many
                                    // classification types it had.
                                    var singlepathlist = SPlist.ToList().GroupBy(x => x.AbsolutePath);
                                    objSPClassification = new SharePointClassification();
                                    try
                                    {
                                        List<string> metaDataList = new List<string>();
                                        // Count and ElementAt re-enumerate the grouping on each
                                        // pass; the groups themselves do not change during the
                                        // loop.
                                        for (int i = 0; i < singlepathlist.Count(); i++)
                                        {
                                            string WebURL = singlepathlist.ElementAt(i).ElementAt(0).WebURL;
                                            string ListName = singlepathlist.ElementAt(i).ElementAt(0).ListName;
                                            int ListItemId = singlepathlist.ElementAt(i).ElementAt(0).ListItemId;
                                            string AbsolutePath = singlepathlist.ElementAt(i).ElementAt(0).AbsolutePath;
                                            string ListItemName = singlepathlist.ElementAt(i).ElementAt(0).ListItemName;
                                            WriteErrorLog("SPReclassification", "Processing list item: " + ListItemName, "", false, false);
                                            try
                                            {
                                                // Each Load is followed by its own ExecuteQuery, so
                                                // the web and then its lists exist on the client
                                                // before GetByTitle runs.
                                                Microsoft.SharePoint.Client.Web subweb = siteCollection.OpenWeb(DecodeUriRef(WebURL));
                                                clientCtx.Load(subweb);
                                                clientCtx.ExecuteQuery();
                                                clientCtx.Load(subweb.Lists);
                                                clientCtx.ExecuteQuery();
                                                string strWebURL = subweb.ServerRelativeUrl;
                                                // GetByTitle matches the list's display title, so a
                                                // list renamed since the record was written fails on
                                                // the ExecuteQuery below and lands in the per-path
                                                // catch.
                                                List list = subweb.Lists.GetByTitle(ListName);
                                                clientCtx.Load(list);
                                                clientCtx.ExecuteQuery();
                                                ListItem li = null;
                                                try
                                                {
                                                    // The item is first fetched by its recorded ID; when
                                                    // the server reports 'Item does not exist', the
                                                    // catch falls back to a lookup by path and file
                                                    // name.
                                                    li = list.GetItemById(ListItemId);
                                                    clientCtx.Load(li);
                                                    clientCtx.ExecuteQuery();
                                                }
                                                catch (Exception ex1)
                                                {
                                                    // Any other error is ignored here and li keeps the
                                                    // item object from GetItemById, so processing
                                                    // carries on with it.
                                                    if (ex1.Message.Contains("Item does not exist"))
                                                    {
                                                        string LI = "";
                                                        try
                                                        {
                                                            using (SharePointClassification hp = new SharePointClassification())
                                                            {
                                                                string exact = hp.GetExactSite(AbsolutePath);
                                                                LI = AbsolutePath.Replace(exact, "");
                                                                LI = DecodeUriRef(LI);

                                                                // The file object is not loaded; an ExecuteQuery
                                                                // exception whose message contains 'not found' is
                                                                // taken to mean nothing exists at that URL, and any
                                                                // other outcome falls through to the name search
                                                                // below.
                                                                File file = clientCtx.Web.GetFileByServerRelativeUrl(LI);
                                                                clientCtx.ExecuteQuery();
                                                            }

                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            if (ex.Message.Contains("not found"))
                                                            {

                                                                string LCS = AbsolutePath.Replace("'", "''");
                                                                string sqlCommand1 = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LCS + "'");
                                                                // Deletes every row for the path, whichever
                                                                // classification type it held, before the error row
                                                                // is written.
                                                                ExecuteCommand(sqlCommand1);
                                                                WriteErrorLog("SPReclassification", "List Item does not exist with the same name or id", "", false, false);
                                                                logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                // continue leaves the using and try blocks and moves
                                                                // on to the next path.
                                                                continue;
                                                            }
                                                        }
                                                        // Removing the item name leaves its folder, so
                                                        // /sites/a/Docs/x y.docx gives /sites/a/Docs/ and
                                                        // scopes the name search; an empty folder leaves the
                                                        // query on the list's root folder.
                                                        LI = LI.Replace(ListItemName, "");

                                                        CamlQuery camlQuery = new CamlQuery();
                                                        if (LI != "")
                                                            camlQuery.FolderServerRelativeUrl = LI;
                                                        // Matches items whose file name equals the recorded
                                                        // name; SecurityElement.Escape turns characters such
                                                        // as & and < into entities so they cannot break the
                                                        // view XML.
                                                        string caml = "<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + SecurityElement.Escape(ListItemName) + "</Value></Eq></Where></Query></View>";
                                                        camlQuery.ViewXml = caml;
                                                        var items = list.GetItems(camlQuery);
                                                        clientCtx.Load(items);
                                                        clientCtx.ExecuteQuery();
                                                        // The first match is taken when several items in
                                                        // that folder share the name.
                                                        if (items.Count > 0)
                                                            li = items.First();
                                                        else
                                                        {
                                                            string LC = AbsolutePath.Replace("'", "''");
                                                            string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                            ExecuteCommand(sqlCommand);
                                                            WriteErrorLog("SPReclassification", "List Item does not exist with the same name or id", "", false, false);
                                                            logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                            continue;
                                                        }
                                                    }

                                                }

                                                // Loads every field of the list so their internal
                                                // names can be screened against fieldList below.
                                                FieldCollection fCol = list.Fields;
                                                List<string> fAttribs = new List<string>();
                                                clientCtx.Load(fCol);
                                                clientCtx.ExecuteQuery();
                                                // Fields whose InternalName equals one of these
                                                // entries are left out of fAttribs, the field list
                                                // handed to ClassifyListItemMain; every other field
                                                // of the list is included.
                                                List<string> fieldList = new List<string>();
                                                fieldList.Add("Description");
                                                fieldList.Add("Check in Comment");
                                                fieldList.Add("Location");
                                                fieldList.Add("Company");
                                                fieldList.Add("Business Phone");
                                                fieldList.Add("Home Phone");
                                                fieldList.Add("Email Address");
                                                fieldList.Add("Address");
                                                fieldList.Add("City");
                                                fieldList.Add("Country/Region");
                                                fieldList.Add("Fax Number");
                                                fieldList.Add("Job Title");
                                                fieldList.Add("Mobile Number");
                                                fieldList.Add("Notes");
                                                fieldList.Add("State/Province");
                                                fieldList.Add("Web Page");
                                                fieldList.Add("ZIP/Postal Code");
                                                fieldList.Add("Body");
                                                fieldList.Add("Owner Email");
                                                fieldList.Add("Category");
                                                fieldList.Add("Issue Status");
                                                fieldList.Add("Priority");
                                                fieldList.Add("Comments");
                                                fieldList.Add("ErrorsAndWarnings");
                                                fieldList.Add("StatusMessage");
                                                fieldList.Add("URL");
                                                fieldList.Add("Explanation");
                                                fieldList.Add("Remedy");
                                                fieldList.Add("Rule Settings");
                                                fieldList.Add("Severity");
                                                fieldList.Add("Type your question here…");
                                                fieldList.Add("Wiki Content");
                                                fieldList.Add("Keywords");
                                                fieldList.Add("Report Description");

                                                foreach (var val in fCol)
                                                {
                                                    if (!fieldList.Contains(val.InternalName))
                                                    {
                                                        fAttribs.Add(val.InternalName);
                                                    }
                                                }

                                                if (li != null)
                                                {
                                                    // The item is reloaded, which covers the case where
                                                    // li came from the CAML search rather than
                                                    // GetItemById.
                                                    clientCtx.Load(li);
                                                    clientCtx.ExecuteQuery();
                                                    // FileRef is the item's server-relative URL; joined
                                                    // to the exact site it forms the live URL that is
                                                    // compared with the recorded absolute path to detect
                                                    // a move or rename.
                                                    string fileRef = li.FieldValues["FileRef"].ToString();
                                                    string exactSite = objSPClassification.GetExactSite(AbsolutePath);
                                                    string itemURL = exactSite + fileRef;

                                                    #region users library fix
                                                    // When the live URL contains '_.' but the recorded
                                                    // path does not, the file name part is replaced by
                                                    // the item's Title before comparing; with Title
                                                    // Report, /Docs/12_.000 becomes /Docs/Report.
                                                    if (itemURL.Contains("_.") && !AbsolutePath.Contains("_."))
                                                    {
                                                        string LiName = li.FieldValues["FileLeafRef"].ToString();
                                                        string LiFixName = li.FieldValues["Title"].ToString();
                                                        itemURL = itemURL.Replace(LiName, LiFixName);
                                                    }

                                                    #endregion
                                                    // A differing URL means the item was moved or
                                                    // renamed, or the ID now belongs to another item;
                                                    // the recorded path is then tried directly and,
                                                    // failing that, searched by name in its folder, as
                                                    // in the missing-ID branch above.
                                                    if (itemURL != AbsolutePath)
                                                    {
                                                        WriteErrorLog("SPReclassification", "List Item moved or renamed", "", false, false);
                                                        string LI = "";
                                                        try
                                                        {
                                                            using (SharePointClassification hp = new SharePointClassification())
                                                            {
                                                                string exact = hp.GetExactSite(AbsolutePath);
                                                                LI = AbsolutePath.Replace(exact, "");
                                                                LI = DecodeUriRef(LI);

                                                                File file = clientCtx.Web.GetFileByServerRelativeUrl(LI);
                                                                clientCtx.ExecuteQuery();
                                                            }

                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Only a message containing 'not found' deletes the
                                                            // rows and skips the path; other failures go on to
                                                            // the name search.
                                                            if (ex.Message.Contains("not found"))
                                                            {

                                                                string LC = AbsolutePath.Replace("'", "''");
                                                                string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                                ExecuteCommand(sqlCommand);
                                                                WriteErrorLog("SPReclassification", "List Item does not exist with the same name or id", "", false, false);
                                                                logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                continue;
                                                            }
                                                        }
                                                        // Same folder derivation as in the missing-ID
                                                        // branch: the recorded name is removed from the
                                                        // decoded server-relative path.
                                                        LI = LI.Replace(ListItemName, "");

                                                        CamlQuery camlQuery = new CamlQuery();
                                                        if (LI != "")
                                                            camlQuery.FolderServerRelativeUrl = LI;
                                                        string caml = "<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + SecurityElement.Escape(ListItemName) + "</Value></Eq></Where></Query></View>";
                                                        camlQuery.ViewXml = caml;
                                                        var items = list.GetItems(camlQuery);
                                                        clientCtx.Load(items);
                                                        clientCtx.ExecuteQuery();

                                                        // No item of that name in the folder means the
                                                        // recorded object is gone, so its rows are deleted
                                                        // and an error row written.
                                                        if (items.Count > 0)
                                                            li = items.First();
                                                        else
                                                        {
                                                            string LC = AbsolutePath.Replace("'", "''");
                                                            string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                            ExecuteCommand(sqlCommand);
                                                            logError(nProfileId, centralAdminURL, "RCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                            continue;
                                                        }
                                                    }
                                                    // The live file name is compared with the recorded
                                                    // ListItemName. When the part after the last dot is
                                                    // all digits, as in Item_.000, the Title is used
                                                    // instead, or FileLeafRef again when Title is empty
                                                    // or missing.
                                                    string TargetListItemName = li.FieldValues["FileLeafRef"].ToString();
                                                    // With no dot in the name, LastIndexOf gives -1 and
                                                    // the whole name becomes the extension, so a purely
                                                    // numeric name such as 2023 also switches to the
                                                    // Title.
                                                    string extension = TargetListItemName.Substring(TargetListItemName.LastIndexOf('.') + 1);
                                                    int number = 0;
                                                    bool isNumber = int.TryParse(extension, out number);
                                                    if (isNumber == true)
                                                    {
                                                        try
                                                        {
                                                            TargetListItemName = li.FieldValues["Title"].ToString();
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            TargetListItemName = li.FieldValues["FileLeafRef"].ToString();
                                                        }
                                                        if (TargetListItemName == "")
                                                        {
                                                            TargetListItemName = li.FieldValues["FileLeafRef"].ToString();
                                                        }
                                                    }
                                                    WriteErrorLog("SPReclassification", "Target List Item aquired :" + TargetListItemName, "", false, false);
                                                    // Names are compared case-insensitively; a mismatch
                                                    // means the recorded item no longer exists under
                                                    // that name, so its rows are deleted and the path
                                                    // skipped.
                                                    if (TargetListItemName.ToLower() != ListItemName.ToLower())
                                                    {
                                                        string LC = AbsolutePath.Replace("'", "''");
                                                        string sqlCommand1 = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                        ExecuteCommand(sqlCommand1);
                                                        logError(nProfileId, centralAdminURL, "RCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                        continue;
                                                    }
                                                    // From here ListItemName carries the live name, so
                                                    // later error rows report it.
                                                    ListItemName = TargetListItemName;
                                                    string exportlocation = string.Empty;
                                                    string Fullpath = string.Empty;
                                                    string complianceTag = string.Empty;
                                                    string complianceTagString = string.Empty;
                                                    string metaDataString = string.Empty;
                                                    File objFile = null;
                                                    string WebPartHTML = string.Empty;
                                                    string ListItemURL = string.Empty;
                                                    bool isOnline = true;
                                                    // isOnline is true only for the SharePoint Online
                                                    // component, unlike the sign-in flag above, which is
                                                    // true for anything except SharePoint OnPremise.
                                                    if (profile.Dataset.Component == "SharePoint Online")
                                                    {
                                                        isOnline = true;
                                                    }
                                                    else
                                                    {
                                                        isOnline = false;
                                                    }
                                                    // SendMail is true on every path and is passed to
                                                    // both ClassifyListItemMain and TagObject.
                                                    bool SendMail = true;
                                                    ModifyDetails modifyDetails = new ModifyDetails();
                                                    string strLastModified = string.Empty;
                                                    bool IsClassifiedCompliance = true;

                                                    // A mask counts as wildcarded when one of these
                                                    // characters appears from its second character on;
                                                    // starting the search at index 1 means the leading *
                                                    // of *.pdf is ignored, so *.pdf is a plain extension
                                                    // while *.d?c is wildcarded.
                                                    string WildCardString = "&?[]!-#*%";
                                                    List<String> listOfWildCardedMasks = new List<string>();
                                                    List<String> listofExtensions = new List<string>();
                                                    if (profile.FileMask.Mode == "Include Selected")
                                                    {
                                                        listOfWildCardedMasks = profile.FileMask.Masks.FileTypes.FindAll(x => !(x.IndexOfAny(WildCardString.ToCharArray(), 1) == -1));
                                                        // Masks are normalised to a leading dot: *.pdf, .pdf
                                                        // and pdf all become .pdf.
                                                        foreach (string extensionString in profile.FileMask.Masks.FileTypes)
                                                        {
                                                            if (extensionString.StartsWith("*."))
                                                                listofExtensions.Add(extensionString.TrimStart('*'));
                                                            else if (extensionString.StartsWith("."))
                                                                listofExtensions.Add(extensionString);
                                                            else
                                                                listofExtensions.Add("." + extensionString);

                                                        }
                                                        // Except removes entries equal to a wildcarded mask
                                                        // and also collapses duplicates, so each extension
                                                        // appears once.
                                                        listofExtensions = listofExtensions.Except(listOfWildCardedMasks).ToList();
                                                    }
                                                    else if (profile.FileMask.Mode == "Exclude Selected")
                                                    {

                                                        // Builds the same two lists as Include Selected;
                                                        // only the test applied to the item further down
                                                        // differs. Any other mode leaves both lists empty
                                                        // and applies no mask.
                                                        listOfWildCardedMasks = profile.FileMask.Masks.FileTypes.FindAll(x => !(x.IndexOfAny(WildCardString.ToCharArray(), 1) == -1));
                                                        foreach (string extensionString in profile.FileMask.Masks.FileTypes)
                                                        {
                                                            if (extensionString.StartsWith("*."))
                                                                listofExtensions.Add(extensionString.TrimStart('*'));
                                                            else if (extensionString.StartsWith("."))
                                                                listofExtensions.Add(extensionString);
                                                            else
                                                                listofExtensions.Add("." + extensionString);
                                                        }
                                                        listofExtensions = listofExtensions.Except(listOfWildCardedMasks).ToList();
                                                    }



                                                    // Image extensions skipped when OCR is disabled in
                                                    // the profile's file mask; entries are matched
                                                    // case-insensitively against the item's extension.
                                                    List<string> strImageExtensions = new List<string>() { ".png", ".jpg", ".bmp", ".tif", ".gif", ".ico", ".tga", ".pcx", ".wbmp", ".wmf", ".jp2", ".jpc", ".pgx", ".pnm", ".ras", ".mng", ".ska", ".raw", ".psd", ".tiff", ".jpeg", ".pcx", ".ska", ".emf", ".webp", ".heif", ".svg", ".ai", ".eps", ".jpe", ".jif" };
                                                    // Despite its name, contentType holds the item's
                                                    // FileRef URL, from which the extension is taken.
                                                    string contentType = li.FieldValues["FileRef"].ToString();
                                                    if (!string.IsNullOrEmpty(contentType))
                                                    {
                                                        // extension1 keeps the dot, such as .docx, to match
                                                        // the normalised mask list, while extension drops it
                                                        // for the numeric test. A FileRef without a dot
                                                        // makes Substring(-1) throw, which ends in the
                                                        // per-path catch.
                                                        string extension1 = contentType.Substring(contentType.LastIndexOf('.')).ToLower();
                                                        extension = contentType.Substring(contentType.LastIndexOf('.') + 1).ToLower();
                                                        // IsClassified is reused here: it becomes true when
                                                        // the extension is all digits, such as 000, and such
                                                        // items bypass the file-mask test but not the OCR
                                                        // test.
                                                        IsClassified = int.TryParse(extension, out number);
                                                        if (IsClassified == false)
                                                        {
                                                            if (profile.FileMask.Mode == "Include Selected")
                                                            {
                                                                // Include Selected: an extension absent from the
                                                                // list skips the item.
                                                                if (listofExtensions.FindIndex(x => x.Equals(extension1, StringComparison.OrdinalIgnoreCase)) == -1)
                                                                {
                                                                    // continue leaves the item and its database rows
                                                                    // untouched and writes no log line or error row.
                                                                    continue;
                                                                }


                                                            }
                                                            else if (profile.FileMask.Mode == "Exclude Selected")
                                                            {
                                                                // Exclude Selected: an extension present in the list
                                                                // skips the item.
                                                                if (listofExtensions.FindIndex(x => x.Equals(extension1, StringComparison.OrdinalIgnoreCase)) != -1)
                                                                {
                                                                    continue;
                                                                }


                                                            }

                                                        }
                                                        if (profile.FileMask.OCREnabled == 0)
                                                        {
                                                            // With OCR off, an image extension skips the item
                                                            // even when the mask would include it.
                                                            if (strImageExtensions.FindIndex(x => x.Equals(extension1, StringComparison.OrdinalIgnoreCase)) != -1)
                                                            {
                                                                continue;
                                                            }
                                                        }
                                                    }
                                                    // Filled through ref by ClassifyListItemMain; the
                                                    // success list feeds the compliance string and the
                                                    // failure list the metadata string below.
                                                    List<string> ExcelRangeSuccessList = new List<string>();
                                                    List<string> ExcelRangeFailuerList = new List<string>();
                                                    // Returns the metadata list and fills every ref
                                                    // argument; exportlocation and Fullpath, when set,
                                                    // name the success and failure files loaded after
                                                    // tagging. dataDiscovery is shared by all paths of
                                                    // this site.
                                                    metaDataList = objSPClassification.ClassifyListItemMain(fAttribs, isOnline, profile, ref dataDiscovery, clientCtx, list, li, subweb, siteURL, SendMail, ref exportlocation, ref Fullpath, ref objFile, ref TargetListItemName, ref WebPartHTML, ref ListItemURL, ref strLastModified, ref modifyDetails, ref IsClassifiedCompliance, ref ExcelRangeSuccessList, ref ExcelRangeFailuerList);
                                                    WriteErrorLog("SPReclassification", "tag created", "", false, false);
                                                    fAttribs.Clear();
                                                    // An empty metadata list means nothing was detected,
                                                    // so the else branch below deletes the path's rows.
                                                    if (metaDataList.Count != 0)
                                                    {
                                                        Tagging objTag = new Tagging();
                                                        try
                                                        {
                                                            // Three strings come from Tagging: the tag from the
                                                            // metadata list, the compliance string from the
                                                            // success ranges, and the metadata string from the
                                                            // failure ranges.
                                                            complianceTag = objTag.GetTagString(metaDataList, false);
                                                            complianceTagString = objTag.GetComplianceTag(ExcelRangeSuccessList);
                                                            metaDataString = objTag.GetTagString(ExcelRangeFailuerList, true);
                                                            // Tags are written only when both the tag and the
                                                            // compliance string are non-empty; otherwise nothing
                                                            // is written, no error row is added and no database
                                                            // row changes.
                                                            if (!string.IsNullOrEmpty(complianceTag) && !string.IsNullOrEmpty(complianceTagString))
                                                            {
                                                                // TagObject receives the target name, modify details
                                                                // and last-modified text gathered during
                                                                // classification; a false result counts as an access
                                                                // failure.
                                                                if (objTag.TagObject(isOnline, profile, clientCtx, list, li, TargetListItemName, WebPartHTML, subweb, siteURL, complianceTag, strLastModified, modifyDetails, SendMail, complianceTagString) == true)
                                                                {
                                                                    SuccessDataTable resultRow = new SuccessDataTable();
                                                                    string fullUrl = string.Empty;
                                                                    fullUrl = objSPClassification.GetExactSite(siteURL);
                                                                    fullUrl += ListItemURL;
                                                                    if (TargetListItemName != "" && fullUrl.LastIndexOf('/') != -1)
                                                                    {
                                                                        fullUrl = fullUrl.Substring(0, fullUrl.LastIndexOf('/') + 1);
                                                                        fullUrl += TargetListItemName;
                                                                    }
                                                                    // CentralAdminURL is taken from the profile's first
                                                                    // share folder, whichever folder matched this site.
                                                                    resultRow.CentralAdminURL = profile.Dataset.Sharefolders[0].Server;
                                                                    resultRow.DataOwner = "NA";
                                                                    resultRow.Confidence = "Low";
                                                                    resultRow.ProfileId = profile.ProfileID;
                                                                    resultRow.LastModifiedTime = strLastModified;
                                                                    resultRow.AbsolutePath = fullUrl;
                                                                    resultRow.ListItemName = TargetListItemName;
                                                                    // The row records the live item's ID and web, which
                                                                    // can differ from the recorded ones after a move.
                                                                    resultRow.ListItemId = li.Id;
                                                                    resultRow.SiteCollectionURL = siteURL;
                                                                    resultRow.WebURL = subweb.ServerRelativeUrl;
                                                                    resultRow.ListName = list.Title;
                                                                    DateTime d = System.DateTime.Now;
                                                                    // Same zero-padded year-month-day and 24-hour time
                                                                    // form as in logError.
                                                                    resultRow.LastClassifyTime = d.ToString("yyyy") + "-" + d.ToString("MM") + "-" + d.ToString("dd") + " " + d.ToString("HH") + ":" + d.ToString("mm") + ":" + d.ToString("ss");
                                                                    resultRow.ObjectType = "File";
                                                                    // Writes the row together with the failure metadata
                                                                    // string and may set exportlocation through ref,
                                                                    // which the block after tagging then loads.
                                                                    objSPClassification.SuccessReportTempfuntionForDB(resultRow, metaDataString, profile, ref exportlocation);
                                                                    WriteErrorLog("SPReclassification", "Reclassification data saved in local folder", "", false, false);
                                                                }
                                                                else
                                                                {
                                                                    // continue skips loading any export files for this
                                                                    // path; the finally below still disposes the Tagging
                                                                    // object.
                                                                    logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: Object could not be accessed", "Low");
                                                                    continue;
                                                                }
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            // Runs on continue as well, so the Tagging object is
                                                            // released on every path through this block.
                                                            if (objTag != null)
                                                                objTag.Dispose();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        string LC = AbsolutePath.Replace("'", "''");
                                                        string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                        // Nothing detected any more, so every row for the
                                                        // path is removed from tblSharePointSensitiveData.
                                                        ExecuteCommand(sqlCommand);
                                                    }
                                                    // Success and failure files are loaded through
                                                    // SPDbManager under the profile's name and then
                                                    // cleared, so the next path starts without stale
                                                    // file paths.
                                                    if (!string.IsNullOrEmpty(exportlocation))
                                                    {
                                                        SPDbManager.LoadSPDataSuccessIntoFile(exportlocation, profile.Name, ".txt");
                                                        exportlocation = string.Empty;
                                                        WriteErrorLog("SPReclassification", "Success records processed", "", false, false);
                                                    }
                                                    if (!string.IsNullOrEmpty(Fullpath))
                                                    {
                                                        SPDbManager.LoadSPDataFailedIntoFile(Fullpath, profile.Name, ".txt");
                                                        Fullpath = string.Empty;
                                                        WriteErrorLog("SPReclassification", "Failed records processed", "", false, false);
                                                    }
                                                }
                                                else
                                                {
                                                    // Reached only when li is still null after the ID
                                                    // and name lookups.
                                                    logError(nProfileId, centralAdminURL, "RCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: Cannot retrieve list item", "Low");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteErrorLog("SPReclassification", "Error " + ex.Message, "", false, false);
                                                // 'Item does not exist' at this level also deletes
                                                // the path's rows; every failure here is logged as
                                                // not found and the loop moves on.
                                                if (ex.Message.Contains("Item does not exist"))
                                                {
                                                    string LC = AbsolutePath.Replace("'", "''");
                                                    string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                    ExecuteCommand(sqlCommand);
                                                }
                                                logError(nProfileId, centralAdminURL, "RCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                continue;
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // Disposes the classification helper once all paths are
                                        // done, and also when an exception leaves the loop.
                                        if (objSPClassification != null)
                                            objSPClassification.Dispose();
                                    }
                                }
                                // Reached only when the block above finishes without an exception;
                                // an exception goes straight to the per-site catch.
                                dataDiscovery.Dispose();
                            }
                            else
                            {
                                // Without a profile that selects this site collection, each path
                                // of the site gets one error row and nothing else changes.
                                var singlepathlist = SPlist.ToList().GroupBy(x => x.AbsolutePath);
                                WriteErrorLog("SPReclassification", "No profile found with the same id or with the same site collection selected", "", false, false);
                                for (int i = 0; i < singlepathlist.Count(); i++)
                                {
                                    string WebURL = singlepathlist.ElementAt(i).ElementAt(0).WebURL;
                                    string ListName = singlepathlist.ElementAt(i).ElementAt(0).ListName;
                                    int ListItemId = singlepathlist.ElementAt(i).ElementAt(0).ListItemId;
                                    string AbsolutePath = singlepathlist.ElementAt(i).ElementAt(0).AbsolutePath;
                                    string ListItemName = singlepathlist.ElementAt(i).ElementAt(0).ListItemName;
                                    logError(nProfileId, centralAdminURL, "RCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: No matching profile found", "Low");
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in this site's setup, such as sign-in or the first round
                            // trip, writes one error row per path; unreachable-site messages get a
                            // fixed text, all others carry the exception message.
                            var singlepathlist = SPlist.ToList().GroupBy(x => x.AbsolutePath);
                            for (int i = 0; i < singlepathlist.Count(); i++)
                            {
                                string WebURL = singlepathlist.ElementAt(i).ElementAt(0).WebURL;
                                string ListName = singlepathlist.ElementAt(i).ElementAt(0).ListName;
                                int ListItemId = singlepathlist.ElementAt(i).ElementAt(0).ListItemId;
                                string AbsolutePath = singlepathlist.ElementAt(i).ElementAt(0).AbsolutePath;
                                string ListItemName = singlepathlist.ElementAt(i).ElementAt(0).ListItemName;
                                if (ex.Message.Contains("Cannot contact site") || ex.Message.Contains("The remote server returned an error"))
                                {
                                    logError(nProfileId, centralAdminURL, "RCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: could not contact the specified site", "Low");
                                }
                                else
                                {
                                    logError(nProfileId, centralAdminURL, "RCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not reclassify: " + ex.Message, "Low");
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // This file name differs in spelling from SPReclassification, so these lines land
                // in a separate log file.
                WriteErrorLog("SPReclassificaiton", "Error " + ex.Message, "", false, false);
            }
            WriteErrorLog("SPReclassification", "Function Exit", "", false, false);
            // Forces a full garbage collection after each batch, whether it succeeded or not.
            GC.Collect();
        }

        /// <summary>
        /// Removes the requested classification types from each item's stored tags and rewrites the
        /// database rows to match. Records are grouped by site collection and then by absolute
        /// path, and each ContentType in a path's group names one classification to remove. When
        /// nothing remains the path's rows are deleted; otherwise they are updated with the
        /// recomputed policy names, risk, monetary value, count and compliance templates. Missing
        /// or renamed items are handled as in ClassifySelectedSP, with DCSP error rows.
        /// </summary>
        public void DeClassifySP(List<SPDeclassification> pSPDeclassificationDetail, Lazy<List<XMLManager.Profile>> pProfileList)
        {
            try
            {
                WriteErrorLog("SPDeclassification", "Declassification function entered", "", false, false);
                if (pSPDeclassificationDetail.Count > 0)
                {
                    WriteErrorLog("SPDeclassification", "Profile ID: " + pSPDeclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pSPDeclassificationDetail.Count.ToString(), "", false, false);
                    // Grouping keeps the first-seen order of site collection URLs.
                    var sites = pSPDeclassificationDetail.ToList().GroupBy(x => x.SiteCollectionURL);

                    foreach (var site in sites)
                    {
                        string siteURL = site.FirstOrDefault().SiteCollectionURL;

                        WriteErrorLog("SPDeclassification", "Site Collection URL: " + siteURL, "", false, false);
                        WriteErrorLog("SPDeclassification", "Objects under the above Site Collection: " + site.Count().ToString(), "", false, false);
                        // As in ClassifySelectedSP, central admin URL and profile ID come from the
                        // batch's first record; a non-numeric ID reaches the outer catch and ends
                        // the whole run.
                        string centralAdminURL = pSPDeclassificationDetail.FirstOrDefault().CentralAdminURL;
                        string profileid = pSPDeclassificationDetail.FirstOrDefault().ProfileId;
                        int nProfileId = int.Parse(profileid);
                        bool SiteCollectionSelected = false;
                        List<SPDeclassification> SPlist = new List<SPDeclassification>();
                        // Each record of this site is copied field by field into SPlist, which
                        // drives the rest of this iteration.
                        for (int i = 0; i < site.Count(); i++)
                        {
                            SPDeclassification objSPScan = new SPDeclassification();
                            objSPScan.ContentType = site.ElementAt(i).ContentType;
                            objSPScan.ListItemId = site.ElementAt(i).ListItemId;
                            objSPScan.ListName = site.ElementAt(i).ListName;
                            objSPScan.ProfileId = site.ElementAt(i).ProfileId;
                            objSPScan.SiteCollectionURL = site.ElementAt(i).SiteCollectionURL;
                            objSPScan.WebURL = site.ElementAt(i).WebURL;
                            objSPScan.AbsolutePath = site.ElementAt(i).AbsolutePath;
                            objSPScan.CentralAdminURL = site.ElementAt(i).CentralAdminURL;
                            objSPScan.ObjectName = site.ElementAt(i).ObjectName;
                            objSPScan.ObjectType = site.ElementAt(i).ObjectType;
                            objSPScan.ListItemName = site.ElementAt(i).ListItemName;
                            SPlist.Add(objSPScan);
                        }
                        try
                        {
                            IEnumerable<XMLManager.Profile> query = from Profile in pProfileList.Value.AsEnumerable()
                                                                    where Profile.ProfileID == nProfileId
                                                                    select Profile;
                            XMLManager.Profile profile = query.FirstOrDefault();
                            // Set before any SQL for this site; the fallback below replaces it
                            // only while it is null, so the database can come from a different
                            // profile than the one used to sign in.
                            m_ObjProfile_M = profile;
                            if (profile != null)
                            {
                                var sharefolders = profile.Dataset.Sharefolders;
                                // Same exact, case-sensitive FolderPath match and selected flag as
                                // in ClassifySelectedSP.
                                var matchingSharefolders = sharefolders.Where(x => x.FolderPath.Equals(siteURL)).Where(y => y.SiteCollectionSelected == 1);
                                if (matchingSharefolders.Count() != 0)
                                {
                                    SiteCollectionSelected = true;
                                    WriteErrorLog("SPDeclassification", "Profile found with site collection selected in it", "", false, false);
                                }
                            }
                            // When the ID's profile does not select this site collection, the
                            // first profile in list order with a selecting share folder is used
                            // instead.
                            if (SiteCollectionSelected == false)
                            {
                                var query1 = pProfileList.Value.AsEnumerable().Select(item => item);
                                WriteErrorLog("SPDeclassification", "Profile with above ID and site collection selected not found. Fetching in other profiles", "", false, false);
                                foreach (var existingprofile in query1)
                                {
                                    // Stops scanning profiles once the inner loop found a match.
                                    if (SiteCollectionSelected == true)
                                    {
                                        break;
                                    }
                                    foreach (var sharefolder in existingprofile.Dataset.Sharefolders)
                                    {
                                        if (sharefolder.FolderPath == siteURL && sharefolder.SiteCollectionSelected == 1)
                                        {
                                            profile = existingprofile;
                                            if (m_ObjProfile_M == null)
                                            {
                                                m_ObjProfile_M = existingprofile;
                                            }
                                            SiteCollectionSelected = true;
                                            WriteErrorLog("SPDeclassification", "Site collection selected in another profile with ID: " + existingprofile.ProfileID.ToString(), "", false, false);
                                            break;
                                        }
                                    }
                                }
                            }
                            if (SiteCollectionSelected == true)
                            {
                                WriteErrorLog("SPDeclassification", "Profile matched", "", false, false);
                                string strUsername = profile.Dataset.Username;
                                string strPwd = "";
                                bool isOnline = true;
                                // isOnline is false only for SharePoint OnPremise and true for
                                // every other component value.
                                if (profile.Dataset.Component == "SharePoint OnPremise")
                                {
                                    isOnline = false;
                                }
                                try
                                {
                                    strPwd = DecryptString(profile.Dataset.Password);
                                    // An empty decode result also falls back to the stored text,
                                    // as does a hex parse failure caught below.
                                    if (String.IsNullOrEmpty(strPwd))
                                    {
                                        strPwd = profile.Dataset.Password;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message.Contains("Could not find any recognizable digits.") || ex.Message.Contains("Additional non-parsable characters"))
                                    {
                                        strPwd = profile.Dataset.Password;
                                    }

                                }

                                SPCredentials credentials = new SPCredentials();
                                credentials.Site = siteURL;
                                credentials.UserName = strUsername;
                                credentials.Password = strPwd;
                                string errormessage = "";
                                ClientContext clientCtx = new ClientContext(siteURL);
                                // Sign-in problems surface at the ExecuteQuery below and are
                                // handled by the per-site catch.
                                objValidateCentralAdmin.ValidateCredentialsAndGet(ref clientCtx, isOnline, siteURL, strUsername, strPwd, "", ref errormessage);
                                Site siteCollection = clientCtx.Site;

                                Microsoft.SharePoint.Client.Web rootWeb = siteCollection.RootWeb;
                                clientCtx.Load(siteCollection);
                                clientCtx.Load(rootWeb);
                                WebCollection webs = rootWeb.Webs;
                                clientCtx.Load(webs);
                                // First round trip: loads the site collection, its root web and
                                // the root web's subwebs together.
                                clientCtx.ExecuteQuery();
                                WriteErrorLog("SPDeclassification", "Context created with credentials", "", false, false);
                                // All records sharing an absolute path form one group; the first
                                // supplies web, list, ID and name, while all of them supply
                                // content types to remove.
                                var singlepathlist = SPlist.ToList().GroupBy(x => x.AbsolutePath);
                                for (int i = 0; i < singlepathlist.Count(); i++)
                                {
                                    string WebURL = singlepathlist.ElementAt(i).ElementAt(0).WebURL;
                                    string ListName = singlepathlist.ElementAt(i).ElementAt(0).ListName;
                                    int ListItemId = singlepathlist.ElementAt(i).ElementAt(0).ListItemId;
                                    string AbsolutePath = singlepathlist.ElementAt(i).ElementAt(0).AbsolutePath;
                                    string ListItemName = singlepathlist.ElementAt(i).ElementAt(0).ListItemName;
                                    WriteErrorLog("SPDeclassification", "Declassifying: " + ListItemName, "", false, false);

                                    try
                                    {
                                        // Unlike ClassifySelectedSP, the web's lists are not
                                        // loaded first; GetByTitle is resolved in the same round
                                        // trip that loads the list.
                                        Microsoft.SharePoint.Client.Web subweb = siteCollection.OpenWeb(DecodeUriRef(WebURL));
                                        clientCtx.Load(subweb);
                                        clientCtx.ExecuteQuery();
                                        string strWebURL = subweb.ServerRelativeUrl;
                                        List list = subweb.Lists.GetByTitle(ListName);

                                        clientCtx.Load(list);
                                        clientCtx.ExecuteQuery();
                                        ListItem li = null;
                                        try
                                        {
                                            // Lookup by recorded ID first; 'Item does not exist'
                                            // switches to the path check and name search in the
                                            // catch, any other error leaves li as returned by
                                            // GetItemById.
                                            li = list.GetItemById(ListItemId);
                                            clientCtx.Load(li);
                                            clientCtx.ExecuteQuery();
                                        }
                                        catch (Exception ex1)
                                        {
                                            if (ex1.Message.Contains("Item does not exist"))
                                            {
                                                WriteErrorLog("SPDeclassification", "List Item does not exist with same ID", "", false, false);
                                                string LI = "";
                                                try
                                                {
                                                    using (SharePointClassification hp = new SharePointClassification())
                                                    {
                                                        // Whatever prefix GetExactSite returns is cut from
                                                        // the recorded path and the rest percent-decoded
                                                        // into a server-relative URL for the file check.
                                                        string exact = hp.GetExactSite(AbsolutePath);
                                                        LI = AbsolutePath.Replace(exact, "");
                                                        LI = DecodeUriRef(LI);

                                                        File file = clientCtx.Web.GetFileByServerRelativeUrl(LI);
                                                        clientCtx.ExecuteQuery();
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    // Only a 'not found' message deletes the rows and
                                                    // skips the path; other failures continue to the
                                                    // name search.
                                                    if (ex.Message.Contains("not found"))
                                                    {
                                                        WriteErrorLog("SPDeclassification", "List Item does not exist with same ID or name", "", false, false);
                                                        string LC1 = AbsolutePath.Replace("'", "''");
                                                        string sqlCommand1 = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC1 + "'");
                                                        ExecuteCommand(sqlCommand1);
                                                        logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                        continue;
                                                    }
                                                }
                                                // Removing the item name leaves the folder that
                                                // scopes the name search; an empty result searches
                                                // the list's root folder.
                                                LI = LI.Replace(ListItemName, "");

                                                CamlQuery camlQuery = new CamlQuery();
                                                if (LI != "")
                                                    camlQuery.FolderServerRelativeUrl = LI;
                                                // Searches by exact file name with XML-escaped text,
                                                // as in ClassifySelectedSP.
                                                string caml = "<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + SecurityElement.Escape(ListItemName) + "</Value></Eq></Where></Query></View>";
                                                camlQuery.ViewXml = caml;
                                                var items = list.GetItems(camlQuery);
                                                clientCtx.Load(items);
                                                clientCtx.ExecuteQuery();
                                                if (items.Count > 0)
                                                    li = items.First();
                                                else
                                                {
                                                    WriteErrorLog("SPDeclassification", "List Item does not exist with same ID or name", "", false, false);
                                                    string LC = AbsolutePath.Replace("'", "''");
                                                    string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                    ExecuteCommand(sqlCommand);
                                                    logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                    continue;
                                                }

                                            }
                                        }
                                        // li is non-null here whenever the ID lookup returned an
                                        // item object or the name search found a match.
                                        if (li != null)
                                        {
                                            clientCtx.Load(li);
                                            clientCtx.ExecuteQuery();
                                            WriteErrorLog("SPDeclassification", "Target List Item id Exists", "", false, false);
                                            // hp serves the exact-site lookup and is disposed in
                                            // the outer finally, also when continue leaves the
                                            // block.
                                            SharePointClassification hp = new SharePointClassification();
                                            try
                                            {
                                                string fileRef = li.FieldValues["FileRef"].ToString();
                                                string exactSite = hp.GetExactSite(AbsolutePath);
                                                string itemURL = exactSite + fileRef;
                                                // Same Title substitution as in ClassifySelectedSP,
                                                // applied before comparing the live URL with the
                                                // recorded one.
                                                if (itemURL.Contains("_.") && !AbsolutePath.Contains("_."))
                                                {
                                                    string LiName = li.FieldValues["FileLeafRef"].ToString();
                                                    string LiFixName = li.FieldValues["Title"].ToString();
                                                    itemURL = itemURL.Replace(LiName, LiFixName);
                                                }
                                                // A differing URL sends the item through the same
                                                // direct path check and name search as a missing ID.
                                                if (itemURL != AbsolutePath)
                                                {
                                                    WriteErrorLog("SPDeclassification", "List Item may have been moved or renamed", "", false, false);
                                                    string LI = "";
                                                    try
                                                    {
                                                        using (SharePointClassification hps = new SharePointClassification())
                                                        {
                                                            string exact = hps.GetExactSite(AbsolutePath);
                                                            LI = AbsolutePath.Replace(exact, "");
                                                            LI = DecodeUriRef(LI);

                                                            File file = clientCtx.Web.GetFileByServerRelativeUrl(LI);
                                                            clientCtx.ExecuteQuery();
                                                        }

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        if (ex.Message.Contains("not found"))
                                                        {
                                                            WriteErrorLog("SPDeclassification", ListItemName + "Item does not exist", "", false, false);
                                                            string LC = AbsolutePath.Replace("'", "''");
                                                            string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                            ExecuteCommand(sqlCommand);
                                                            logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                            continue;
                                                        }
                                                    }
                                                    LI = LI.Replace(ListItemName, "");

                                                    CamlQuery camlQuery = new CamlQuery();
                                                    if (LI != "")
                                                        camlQuery.FolderServerRelativeUrl = LI;
                                                    string caml = "<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + SecurityElement.Escape(ListItemName) + "</Value></Eq></Where></Query></View>";
                                                    camlQuery.ViewXml = caml;
                                                    var items = list.GetItems(camlQuery);
                                                    clientCtx.Load(items);
                                                    clientCtx.ExecuteQuery();

                                                    if (items.Count > 0)
                                                        li = items.First();
                                                    else
                                                    {
                                                        WriteErrorLog("SPDeclassification", "List Item does not exist with same ID or name", "", false, false);
                                                        string LC = AbsolutePath.Replace("'", "''");
                                                        string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                        ExecuteCommand(sqlCommand);
                                                        logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                        continue;
                                                    }
                                                }
                                                // Same live-name resolution as in
                                                // ClassifySelectedSP: a numeric extension, as in
                                                // Item_.000, switches to Title, falling back to
                                                // FileLeafRef when Title is empty or missing.
                                                string TargetListItemName = li.FieldValues["FileLeafRef"].ToString();
                                                string extension = TargetListItemName.Substring(TargetListItemName.LastIndexOf('.') + 1);
                                                int number = 0;
                                                bool isNumber = int.TryParse(extension, out number);
                                                if (isNumber == true)
                                                {
                                                    try
                                                    {
                                                        TargetListItemName = li.FieldValues["Title"].ToString();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        TargetListItemName = li.FieldValues["FileLeafRef"].ToString();
                                                    }

                                                    if (TargetListItemName == "")
                                                    {
                                                        TargetListItemName = li.FieldValues["FileLeafRef"].ToString();
                                                    }
                                                }
                                                WriteErrorLog("SPDeclassification", "List Item aquired: " + TargetListItemName, "", false, false);
                                                // Case-insensitive comparison; a different live name
                                                // deletes the path's rows and logs the object as not
                                                // found.
                                                if (TargetListItemName.ToLower() != ListItemName.ToLower())
                                                {
                                                    string LC = AbsolutePath.Replace("'", "''");
                                                    string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                    ExecuteCommand(sqlCommand);
                                                    logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                    continue;
                                                }
                                                // From here ListItemName carries the live name.
                                                ListItemName = TargetListItemName;
                                                List<string> contentTypes = new List<string>();
                                                bool First = true;
                                                string inClause = string.Empty;

                                                // Every record sharing this path contributes its
                                                // ContentType, so all of the path's requested
                                                // classifications are removed in one update.
                                                for (int j = 0; j < singlepathlist.ElementAt(i).Count(); j++)
                                                {
                                                    string ContentType = singlepathlist.ElementAt(i).ElementAt(j).ContentType;
                                                    contentTypes.Add(ContentType);

                                                    string LCS = ContentType.Replace("'", "''");

                                                    if (First)
                                                    {
                                                        inClause = "N'" + LCS + "'";
                                                        First = false;
                                                    }
                                                    else
                                                    {
                                                        inClause += ", " + "N'" + LCS + "'";
                                                    }


                                                }
                                                // One Tagging object per path, released in the
                                                // finally below even when continue leaves early.
                                                Tagging objTag = new Tagging();
                                                try
                                                {
                                                    // Holds the item's Modified time and Editor captured
                                                    // before the update.
                                                    ModifyDetails modifyDetails = new ModifyDetails();
                                                    string LSTag;
                                                    string LSTag4;
                                                    try
                                                    {
                                                        // An item lacking LSTag1 or LSTag4, or holding null
                                                        // there, throws; it is treated as untagged, its rows
                                                        // are deleted and the path skipped without an error
                                                        // row.
                                                        LSTag = li["LSTag1"].ToString();
                                                        LSTag4 = li["LSTag4"].ToString();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        string LC = AbsolutePath.Replace("'", "''");
                                                        string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                                        ExecuteCommand(sqlCommand);
                                                        continue;
                                                    }
                                                    // LSTag3 holds how many times the item was tagged;
                                                    // an unparsable value restarts the count at 0, and
                                                    // the write below adds 1.
                                                    long timesTagged = 0;
                                                    string LSTag3 = string.Empty;
                                                    if (!string.IsNullOrEmpty(li["LSTag3"].ToString()))
                                                    {
                                                        LSTag3 = li["LSTag3"].ToString();

                                                        LSTag3 = objTag.GetTagsFromSP(LSTag3);
                                                        try
                                                        {
                                                            timesTagged = (long)Convert.ToDouble(LSTag3);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            timesTagged = 0;
                                                        }

                                                    }
                                                    else
                                                    {
                                                        LSTag3 = string.Empty;
                                                    }
                                                    WriteErrorLog("SPDeclassification", "Existing Tag retrieved", "", false, false);
                                                    // The stored value is cut to begin at '*ps' and
                                                    // stripped of </div> before GeDDTag turns it into
                                                    // text for the XML reader; a value without '*ps'
                                                    // makes Substring throw into the per-path catch.
                                                    LSTag = LSTag.Substring(LSTag.IndexOf("*ps"));
                                                    LSTag = LSTag.Replace("</div>", "");
                                                    // Modified and Editor are captured before any field
                                                    // is changed so the on-premise branch can write them
                                                    // back.
                                                    modifyDetails.ByTime = (DateTime)li["Modified"];
                                                    modifyDetails.ByName = (FieldUserValue)li["Editor"];
                                                    string LSTagInternalString = objTag.GeDDTag(LSTag);
                                                    string newclasstag = "";

                                                    // LSTag4 is cut the same way from '*crm'; a value
                                                    // without it makes Substring throw into the per-path
                                                    // catch.
                                                    LSTag4 = LSTag4.Substring(LSTag4.IndexOf("*crm"));
                                                    LSTag4 = LSTag4.Replace("</div>", "");
                                                    string LSTagInternalString1 = objTag.GeDDTag(LSTag4);
                                                    string newcomplianceTag = "";

                                                    PatternSPDDCSet listOfPatternSets = null;
                                                    Dictionary<string, PatternElement> patterns = new Dictionary<string, PatternElement>();
                                                    XmlRootAttribute xRoot = new XmlRootAttribute();
                                                    // Line breaks are removed before deserialising with
                                                    // ps as the root element name.
                                                    LSTagInternalString = LSTagInternalString.Replace("\n", "");
                                                    LSTagInternalString = LSTagInternalString.Replace("\r", "");
                                                    xRoot.ElementName = "ps";
                                                    xRoot.IsNullable = true;

                                                    List<PatternSPDDC> patternsspddc = new List<PatternSPDDC>();
                                                    XmlSerializer serializer = new XmlSerializer(typeof(PatternSPDDCSet), xRoot);
                                                    using (StringReader stringReader = new StringReader(LSTagInternalString))
                                                    {
                                                        // Malformed XML makes Deserialize throw, which
                                                        // reaches the per-path catch and leaves the item
                                                        // unchanged.
                                                        listOfPatternSets = (PatternSPDDCSet)serializer.Deserialize(stringReader);

                                                        patternsspddc = listOfPatternSets.PatternsSP.ToList();

                                                        // Iterates a snapshot so matching patterns can be
                                                        // removed from patternsspddc; the name match is
                                                        // exact and case-sensitive.
                                                        foreach (var pattern in listOfPatternSets.PatternsSP.ToList())
                                                        {
                                                            if (contentTypes.Contains(pattern.Name))
                                                            {
                                                                patternsspddc.Remove(pattern);
                                                            }
                                                        }

                                                    }

                                                    long riskLevelResultantValue = 0;
                                                    long monetaryValueResultantValue = 0;
                                                    long tempCount = 0;
                                                    string PolicyNameString = "";
                                                    PatternElement patternElement = new PatternElement();
                                                    // Each remaining named pattern adds risk times
                                                    // count, monetary times count and its count once; a
                                                    // repeated name counts only the first time. For A
                                                    // (risk 3, monetary 10, count 2) and B (risk 1,
                                                    // monetary 0, count 5): risk 11, monetary 20, count
                                                    // 7, names ' ; A ; B'.
                                                    foreach (var pattern in patternsspddc)
                                                    {
                                                        if (!string.IsNullOrEmpty(pattern.Name))
                                                        {
                                                            patternElement.RiskLevel = pattern.RiskLevel;
                                                            patternElement.Confidence = pattern.Confidence;
                                                            patternElement.count = pattern.Count;
                                                            patternElement.Monetary = pattern.Monetary;
                                                            if (!patterns.ContainsKey(pattern.Name))
                                                            {
                                                                patterns.Add(pattern.Name, patternElement);
                                                                PolicyNameString += " ; " + pattern.Name;
                                                                riskLevelResultantValue = riskLevelResultantValue + (patternElement.RiskLevel * patternElement.count);
                                                                monetaryValueResultantValue = monetaryValueResultantValue + (patternElement.Monetary * patternElement.count);
                                                                tempCount = tempCount + patternElement.count;
                                                            }
                                                        }
                                                    }
                                                    if (patterns.Count != 0)
                                                    {
                                                        // With no patterns left newclasstag stays empty, and
                                                        // the empty value is what LSTag1 receives below.
                                                        newclasstag = objTag.GetSerializeString(patterns, false);
                                                    }
                                                    string complianceLevelList = string.Empty;
                                                    string complianceNames = string.Empty;
                                                    // A template is listed once when any pattern in any
                                                    // of its tags is still present; its name goes into a
                                                    // <t> element and into the ;-joined list for the
                                                    // Compliance column.
                                                    foreach (Template templ in profile.Templates.TemplateList)
                                                    {
                                                        foreach (Tag tag in templ.Tags.TagList)
                                                        {
                                                            foreach (Pattern cp in tag.Patterns.PatternList)
                                                            {
                                                                if (patterns.ContainsKey(cp.Name))
                                                                {
                                                                    string templateElement = "<t>" + templ.Name + "</t>";
                                                                    if (!complianceLevelList.Contains(templateElement))
                                                                    {
                                                                        complianceLevelList += templateElement;
                                                                        complianceNames = complianceNames + ";" + templ.Name;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    complianceLevelList = "<cps>" + complianceLevelList + "</cps>";

                                                    // For the example above with template T1 the tag is
                                                    // <crm><cps><t>T1</t></cps><rlt>11</rlt><mvt>20</mvt><count>7</count></crm>.
                                                    string riskString = "<rlt>" + riskLevelResultantValue.ToString() + "</rlt><mvt>" + monetaryValueResultantValue.ToString() + "</mvt><count>" + tempCount.ToString() + "</count>";
                                                    complianceLevelList = complianceLevelList + riskString;
                                                    complianceLevelList = "<crm>" + complianceLevelList + "</crm>";
                                                    newcomplianceTag = complianceLevelList;

                                                    WriteErrorLog("SPDeclassification", "Modified tag prepared", "", false, false);
                                                    // Each tag field is written through GetSPTag; LSTag3
                                                    // receives the incremented tag count.
                                                    li["LSTag1"] = String.Empty;
                                                    li["LSTag1"] = objTag.GetSPTag(newclasstag);
                                                    li["LSTag4"] = String.Empty;
                                                    li["LSTag4"] = objTag.GetSPTag(newcomplianceTag);
                                                    timesTagged = timesTagged + 1;
                                                    li["LSTag3"] = objTag.GetSPTag(timesTagged.ToString());
                                                    // On SharePoint Online, SystemUpdate writes the
                                                    // fields without changing Modified or Editor; on
                                                    // premise the captured values are written back
                                                    // explicitly before Update.
                                                    if (profile.Dataset.Component == "SharePoint Online")
                                                    {
                                                        li.SystemUpdate();
                                                    }
                                                    else
                                                    {
                                                        li["Modified"] = modifyDetails.ByTime;
                                                        li["Editor"] = modifyDetails.ByName;
                                                        li.Update();
                                                    }
                                                    clientCtx.Load(li);
                                                    // The update is sent here; until then the field
                                                    // changes exist only on the client.
                                                    clientCtx.ExecuteQuery();
                                                    clientCtx.Load(list);
                                                    clientCtx.ExecuteQuery();
                                                    WriteErrorLog("SPDeclassification", "Tag value of List Item updated", "", false, false);
                                                    string LC1 = AbsolutePath.Replace("'", "''");
                                                    char[] specialChars = new char[] { ';', ' ' };
                                                    // Trimming ';' and spaces removes the leading
                                                    // separators, so ' ; A ; B' becomes 'A ; B' and
                                                    // ';T1' becomes 'T1'.
                                                    PolicyNameString = PolicyNameString.TrimStart(specialChars);
                                                    complianceNames = complianceNames.TrimStart(specialChars);
                                                    string sqlCommand1 = "";
                                                    // No names and all totals zero means no
                                                    // classification remains, so the path's rows are
                                                    // deleted; otherwise every row of the path gets the
                                                    // same new values.
                                                    if(PolicyNameString == "" && riskLevelResultantValue == 0 && monetaryValueResultantValue == 0 && tempCount == 0)
                                                    {
                                                        sqlCommand1 = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC1 + "'");
                                                    }
                                                    else
                                                    {
                                                        sqlCommand1 = "UPDATE tblSharePointSensitiveData SET ClassificationType = N'" + PolicyNameString.Replace("'", "''") + "', RiskLevel = " + riskLevelResultantValue +
                                                                             ", MonetaryValue = " + monetaryValueResultantValue + " ,Count =  " + tempCount + " ,Compliance = N'" + complianceNames.Replace("'", "''") + "' Where AbsolutePath = N'" + LC1 + "'";
                                                    }
                                                    // The database is changed only after the SharePoint
                                                    // update succeeded; a failed SQL statement is just
                                                    // logged to SPSQL.
                                                    ExecuteCommand(sqlCommand1);
                                                    WriteErrorLog("SPDeclassification", "classification type rows deleted from DB", "", false, false);
                                                }
                                                finally
                                                {
                                                    if (objTag != null)
                                                        objTag.Dispose();
                                                }
                                            }
                                            finally
                                            {
                                                // Disposes hp on every path through the block,
                                                // including continue and exceptions.
                                                if (hp != null)
                                                    hp.Dispose();
                                            }
                                        }
                                        else
                                        {
                                            WriteErrorLog("SPDeclassification", "Error: Cannot retrieve List Item", "", false, false);
                                            logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: cannot retrieve List Item", "Low");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteErrorLog("SPDeclassification", "Error " + ex.Message, "", false, false);
                                        // 'Item does not exist' deletes the path's rows; every
                                        // failure here adds a DCSP error row with the exception
                                        // text and the loop continues with the next path.
                                        if (ex.Message.Contains("Item does not exist"))
                                        {
                                            string LC = AbsolutePath.Replace("'", "''");
                                            string sqlCommand = string.Format(@"DELETE FROM [tblSharePointSensitiveData]
                                                                WHERE AbsolutePath = N'" + LC + "'");
                                            ExecuteCommand(sqlCommand);
                                        }
                                        logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: " + ex.Message, "Low");
                                    }
                                }


                            }
                            else
                            {
                                // Without a profile that selects this site collection, each path
                                // gets one DCSP error row and nothing else changes.
                                var singlepathlist = SPlist.ToList().GroupBy(x => x.AbsolutePath);
                                WriteErrorLog("SPDeclassification", "Profile not found", "", false, false);
                                for (int i = 0; i < singlepathlist.Count(); i++)
                                {
                                    string WebURL = singlepathlist.ElementAt(i).ElementAt(0).WebURL;
                                    string ListName = singlepathlist.ElementAt(i).ElementAt(0).ListName;
                                    int ListItemId = singlepathlist.ElementAt(i).ElementAt(0).ListItemId;
                                    string AbsolutePath = singlepathlist.ElementAt(i).ElementAt(0).AbsolutePath;
                                    string ListItemName = singlepathlist.ElementAt(i).ElementAt(0).ListItemName;
                                    logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: No matching profile found.", "Low");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in this site's setup writes one error row per path;
                            // unreachable-site messages get a fixed text, others carry the
                            // exception message.
                            var singlepathlist = SPlist.ToList().GroupBy(x => x.AbsolutePath);
                            for (int i = 0; i < singlepathlist.Count(); i++)
                            {
                                string WebURL = singlepathlist.ElementAt(i).ElementAt(0).WebURL;
                                string ListName = singlepathlist.ElementAt(i).ElementAt(0).ListName;
                                int ListItemId = singlepathlist.ElementAt(i).ElementAt(0).ListItemId;
                                string AbsolutePath = singlepathlist.ElementAt(i).ElementAt(0).AbsolutePath;
                                string ListItemName = singlepathlist.ElementAt(i).ElementAt(0).ListItemName;
                                if (ex.Message.Contains("Cannot contact site") || ex.Message.Contains("The remote server returned an error"))
                                {
                                    logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: could not contact the specified site", "Low");
                                }
                                else
                                {
                                    logError(nProfileId, centralAdminURL, "DCSP", AbsolutePath, ListItemName, ListItemId, siteURL, WebURL, ListName, "", "", "Could not declassify: " + ex.Message, "Low");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("SPDeclassification", "Error " + ex.Message, "", false, false);
            }
            WriteErrorLog("SPDeclassification", "DeclassifySP function exit", "", false, false);
            // Forces a full garbage collection after each batch, whether it succeeded or not.
            GC.Collect();
        }
    }
}
