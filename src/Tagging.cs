using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;

namespace SharePointClassifier
{
    /// <summary>
    /// Writes and reads the tags of a list item: LSTag1 holds a ps document (one PatternSPDDC per
    /// classification type), LSTag4 the compliance document (crm: templates and totals), LSTag3 how
    /// often the item was tagged. In a field, '&lt;' is written as '*' inside a div.
    /// </summary>
    public class Tagging : IDisposable
    {
        /// <summary>The ps document of the findings; bWithTemplates keeps their template names.</summary>
        public string GetTagString(List<string> findings, bool bWithTemplates)
        {
            if (findings.Count == 0)
            {
                return string.Empty;
            }
            PatternSPDDCSet set = new PatternSPDDCSet();
            foreach (string finding in findings)
            {
                PatternSPDDC pattern = FromXml<PatternSPDDC>(finding);
                if (!bWithTemplates)
                {
                    pattern.TemplateNames = null;
                }
                set.PatternsSP.Add(pattern);
            }
            return ToXml(set);
        }

        /// <summary>The crm document of the findings: their templates, and the totals of risk level, monetary value and count.</summary>
        public string GetComplianceTag(List<string> findings)
        {
            if (findings.Count == 0)
            {
                return string.Empty;
            }
            string templates = string.Empty;
            long riskLevel = 0, monetary = 0, count = 0;
            foreach (string finding in findings)
            {
                PatternSPDDC pattern = FromXml<PatternSPDDC>(finding);
                foreach (string template in pattern.TemplateNames.Split(','))
                {
                    if (!templates.Contains("<t>" + template + "</t>"))
                    {
                        templates += "<t>" + template + "</t>";
                    }
                }
                riskLevel += (long)pattern.RiskLevel * pattern.Count;
                monetary += (long)pattern.Monetary * pattern.Count;
                count += pattern.Count;
            }
            return "<crm><cps>" + templates + "</cps><rlt>" + riskLevel + "</rlt><mvt>" + monetary + "</mvt><count>" + count + "</count></crm>";
        }

        /// <summary>Writes the tags into the item and saves it, keeping Modified and Editor.</summary>
        public bool TagObject(bool IsOnline, XMLManager.Profile profile, ClientContext clientCtx, List list, ListItem li, string TargetListItemName,
            string WebPartHTML, Web subweb, string siteURL, string strPatternTag, string strLastModified, ModifyDetails modifyDetails, bool SendMail,
            string strComplianceTag)
        {
            try
            {
                double timesTagged = 0;
                if (!string.IsNullOrEmpty(Convert.ToString(li["LSTag3"])))
                {
                    double.TryParse(GetTagsFromSP(li["LSTag3"].ToString()), out timesTagged);
                }
                li["LSTag1"] = GetSPTag(strPatternTag);
                li["LSTag4"] = GetSPTag(strComplianceTag);
                li["LSTag3"] = GetSPTag(((long)timesTagged + 1).ToString());
                if (IsOnline)
                {
                    li.SystemUpdate();
                }
                else
                {
                    li["Modified"] = modifyDetails.ByTime;
                    li["Editor"] = modifyDetails.ByName;
                    li.Update();
                }
                clientCtx.ExecuteQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The ps document of the patterns.</summary>
        public string GetSerializeString(Dictionary<string, PatternElement> patterns, bool bIndent)
        {
            PatternSPDDCSet set = new PatternSPDDCSet();
            foreach (KeyValuePair<string, PatternElement> pattern in patterns)
            {
                set.PatternsSP.Add(new PatternSPDDC
                {
                    Name = pattern.Key,
                    RiskLevel = pattern.Value.RiskLevel,
                    Confidence = pattern.Value.Confidence,
                    Count = pattern.Value.count,
                    Monetary = pattern.Value.Monetary
                });
            }
            return ToXml(set, bIndent);
        }

        public string GetSPTag(string strTag)
        {
            return "<div>" + strTag.Replace("<", "*") + "</div>";
        }

        /// <summary>The text of a tag as GetSPTag wrote it.</summary>
        public string GetTagsFromSP(string strSPTag)
        {
            return GeDDTag(strSPTag.Replace("<div>", "").Replace("</div>", ""));
        }

        /// <summary>Turns the inside of a tag back into XML.</summary>
        public string GeDDTag(string strTag)
        {
            return strTag.Replace("*", "<");
        }

        internal static string ToXml(object value, bool bIndent = false)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = bIndent }))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
            }
            return text.ToString();
        }

        private static T FromXml<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        public void Dispose()
        {
        }
    }
}
