/*
 * Reads SharePoint list items and runs the profile's pattern discovery on them, and saves per-item
 * results as small XML records in temporary files. ValidateCredentialsAndGet sets the account on a
 * ClientContext and proves it with a round trip before items are read. ClassifyListItemMain joins
 * the file's text with chosen field values and hands it to dataDiscovery.Discover. It serializes
 * each found pattern with Tagging.ToXml into the caller's lists. Both the failure path and
 * SuccessReportTempfuntionForDB build a PatternSPCollection and pass it to WriteRecord, which
 * writes it to a new temp file and returns the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DDEngine;
using Microsoft.SharePoint.Client;

namespace SharePointClassifier
{
    /// <summary>
    /// Only checks that a login works; the same context is then used for further queries.
    /// </summary>
    public class ValidateAndEnumSiteCollSP
    {
        /// <summary>Gives the context the account's credentials and checks them against the site.</summary>
        public bool ValidateCredentialsAndGet(ref ClientContext clientCtx, bool isOnline, string siteURL, string userName, string password, string domain, ref string errorMessage)
        {
            try
            {
                clientCtx.Credentials = CredentialHelper.GetCredentials(userName, password);
                // Loading the Web and executing forces one request to the server, so bad
                // credentials or an unreachable site throw here and are caught below.
                clientCtx.Load(clientCtx.Web);
                clientCtx.ExecuteQuery();
                return true;
            }
            catch (Exception ex)
            {
                // The caller gets only the message text, not the exception.
                errorMessage = ex.Message;
                return false;
            }
        }
    }

    public class SharePointClassification : IDisposable
    {
        /// <summary>The scheme and host of a URL, e.g. http://sp.contoso.local</summary>
        public string GetExactSite(string url)
        {
            return new Uri(url).GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Scans a list item's file and the values of the fields in fAttribs with the profile's patterns.
        /// Returns one entry (a PatternSPDDC) per pattern found, and adds the same entries to the lists
        /// that become the compliance tag (success list) and the database record (failure list). When the
        /// item can't be read, a failed record is written and its path handed back in Fullpath.
        /// </summary>
        public List<string> ClassifyListItemMain(List<string> fAttribs, bool IsOnline, XMLManager.Profile profile, ref DataDiscovery dataDiscovery,
            ClientContext clientCtx, List list, ListItem li, Web subweb, string siteURL, bool SendMail, ref string exportlocation, ref string Fullpath,
            ref Microsoft.SharePoint.Client.File objFile, ref string TargetListItemName, ref string WebPartHTML, ref string ListItemURL,
            ref string strLastModified, ref ModifyDetails modifyDetails, ref bool IsClassifiedCompliance,
            ref List<string> ExcelRangeSuccessList, ref List<string> ExcelRangeFailuerList)
        {
            List<string> findings = new List<string>();
            try
            {
                // FileRef is the server-relative path, used to open the file stream and, on
                // failure, joined to GetExactSite to form AbsolutePath.
                ListItemURL = li.FieldValues["FileRef"].ToString();
                // These casts throw if Modified or Editor holds another type, which sends the item
                // to the failure record.
                modifyDetails.ByTime = (DateTime)li["Modified"];
                modifyDetails.ByName = (FieldUserValue)li["Editor"];
                // A sortable 24-hour form of the same time kept in modifyDetails.
                strLastModified = modifyDetails.ByTime.ToString("yyyy-MM-dd HH:mm:ss");
                StringBuilder text = new StringBuilder();
                // The file's bytes are decoded as text, so the patterns see the file's text and
                // the field values in one string.
                using (StreamReader reader = new StreamReader(Microsoft.SharePoint.Client.File.OpenBinaryDirect(clientCtx, ListItemURL).Stream))
                {
                    text.AppendLine(reader.ReadToEnd());
                }
                foreach (string field in fAttribs)
                {
                    // Convert.ToString turns a null field value into an empty line rather than
                    // failing.
                    text.AppendLine(Convert.ToString(li[field]));
                }
                // No matches leave all three lists untouched and return an empty list.
                foreach (PatternSPDDC found in dataDiscovery.Discover(text.ToString()))
                {
                    string entry = Tagging.ToXml(found);
                    findings.Add(entry);
                    ExcelRangeSuccessList.Add(entry);
                    // Both lists receive the identical string for each match.
                    ExcelRangeFailuerList.Add(entry);
                }
            }
            catch (Exception ex)
            {
                // The server name is taken from the first share folder of the profile's dataset.
                PatternSPCollection failed = new PatternSPCollection
                {
                    ProfileId = profile.ProfileID,
                    SharePointServer = profile.Dataset.Sharefolders[0].Server,
                    AbsolutePath = GetExactSite(siteURL) + li["FileRef"],
                    ListItemName = Convert.ToString(li["FileLeafRef"]),
                    ListItemId = li.Id,
                    SiteCollectionURL = siteURL,
                    WebURL = subweb.ServerRelativeUrl,
                    ListName = list.Title,
                    ObjectType = "File",
                    ObjectName = Convert.ToString(li["FileLeafRef"]),
                    ErrorMessage = ex.Message,
                    Criticality = "Low"
                };
                // Fullpath is set only here; entries already added before the exception stay in
                // findings and in both lists.
                Fullpath = WriteRecord(failed, "");
            }
            return findings;
        }

        /// <summary>Writes the success record of a classified item; exportlocation gets its path.</summary>
        public void SuccessReportTempfuntionForDB(SuccessDataTable resultRow, string strPatterns, XMLManager.Profile profile, ref string exportlocation)
        {
            PatternSPCollection record = new PatternSPCollection
            {
                ProfileId = resultRow.ProfileId,
                SharePointServer = resultRow.CentralAdminURL,
                AbsolutePath = resultRow.AbsolutePath,
                ListItemName = resultRow.ListItemName,
                ListItemId = resultRow.ListItemId,
                SiteCollectionURL = resultRow.SiteCollectionURL,
                WebURL = resultRow.WebURL,
                ListName = resultRow.ListName,
                ObjectType = resultRow.ObjectType,
                ObjectName = resultRow.ListItemName,
                LastClassifyTime = resultRow.LastClassifyTime,
                DataOwner = resultRow.DataOwner,
                LastModificationTime = resultRow.LastModifiedTime
            };
            // exportlocation is overwritten with the new temp file path on every call.
            exportlocation = WriteRecord(record, strPatterns);
        }

        /// <summary>
        /// A cache record is written raw, as DumpFailedData writes one: SPSQLInsertion escapes
        /// &amp; % " ' itself before it reads the XML.
        /// </summary>
        private static string WriteRecord(PatternSPCollection r, string strPatterns)
        {
            // Placeholder {2} is the local machine name, not a record property, and strPatterns is
            // placed last inside pfs; null properties format as empty elements.
            string record = string.Format("<TV><pfs><pi>{0}</pi><srv>{1}</srv><as>{2}</as><ap>{3}</ap><lin>{4}</lin><lii>{5}</lii><scu>{6}</scu><wu>{7}</wu><ln>{8}</ln><obt>{9}</obt><obn>{10}</obn><em>{11}</em><cri>{12}</cri><lct>{13}</lct><do>{14}</do><lmt>{15}</lmt>{16}</pfs></TV>",
                r.ProfileId, r.SharePointServer, Environment.MachineName, r.AbsolutePath, r.ListItemName, r.ListItemId, r.SiteCollectionURL, r.WebURL,
                r.ListName, r.ObjectType, r.ObjectName, r.ErrorMessage, r.Criticality, r.LastClassifyTime, r.DataOwner, r.LastModificationTime, strPatterns);
            // The "N" format gives 32 hex digits without dashes, so each call writes a new file in
            // the temp folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            System.IO.File.WriteAllText(path, record);
            return path;
        }

        /// <summary>
        /// No resources are held, so disposing does nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
