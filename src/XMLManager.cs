/*
 * Binds scan profiles and selection lists to XML through XmlSerializer. A profile holds templates,
 * each template holds tags, each tag holds patterns, and each pattern holds a regular expression
 * with its scores. XMLParser reads any of these types from a file, and SPDeclassification is the
 * record type of the list Program reads. Element names follow the property names, and lists marked
 * XmlElement are written flat, without a wrapper element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>A scan profile, read from Profiles\&lt;Name&gt;.xml beside the program.</summary>
    public class Profile
    {
        public string Name { get; set; }
        public int ProfileID { get; set; }
        /// <summary>&lt;ServerName&gt;…&lt;/ServerName&gt;&lt;DBName&gt;…&lt;/DBName&gt;&lt;UserName&gt;…&lt;/UserName&gt;&lt;Password&gt;…&lt;/Password&gt;&lt;Authentication&gt;…&lt;/Authentication&gt;</summary>
        public string DBConnectionString { get; set; }
        public Dataset Dataset { get; set; }
        public FileMask FileMask { get; set; }
        public Templates Templates { get; set; }
    }

    public class Dataset
    {
        public List<Sharefolder> Sharefolders { get; set; }
        /// <summary>"SharePoint Online" or "SharePoint OnPremise".</summary>
        public string Component { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class Sharefolder
    {
        /// <summary>The site collection URL.</summary>
        public string FolderPath { get; set; }
        public int SiteCollectionSelected { get; set; }
        /// <summary>The SharePoint server (central administration URL).</summary>
        public string Server { get; set; }
    }

    public class FileMask
    {
        /// <summary>"Include Selected", "Exclude Selected", or anything else for all files.</summary>
        public string Mode { get; set; }
        public Masks Masks { get; set; }
        public int OCREnabled { get; set; }
    }

    public class Masks
    {
        [XmlElement("FileType")]
        public List<string> FileTypes { get; set; }
    }

    public class Templates
    {
        /// <summary>
        /// Template elements sit directly inside Templates; DataDiscovery walks TemplateList,
        /// TagList and PatternList in that order.
        /// </summary>
        [XmlElement("Template")]
        public List<Template> TemplateList { get; set; }
    }

    public class Template
    {
        public string Name { get; set; }
        public Tags Tags { get; set; }
    }

    public class Tags
    {
        [XmlElement("Tag")]
        public List<Tag> TagList { get; set; }
    }

    public class Tag
    {
        public Patterns Patterns { get; set; }
    }

    public class Patterns
    {
        [XmlElement("Pattern")]
        public List<Pattern> PatternList { get; set; }
    }

    public class Pattern
    {
        /// <summary>
        /// DataDiscovery keys patterns by Name, so the first pattern seen with a name supplies the
        /// expression and scores for every template that repeats it.
        /// </summary>
        public string Name { get; set; }
        /// <summary>The regular expression that finds the pattern in a document's text.</summary>
        public string Expression { get; set; }
        /// <summary>
        /// RiskLevel and Monetary are weighted by match count in Tagging.GetComplianceTag: a
        /// RiskLevel of 3 found 4 times adds 12 to the total. Both must be integer text in the
        /// file.
        /// </summary>
        public int RiskLevel { get; set; }
        public int Monetary { get; set; }
        public string Confidence { get; set; }
    }

    public static class XMLParser
    {
        public static object ParseXML(string path, Type type)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                // The root element must match the type, such as Profile for a profile, or
                // Deserialize throws InvalidOperationException. Callers cast the returned object.
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}

namespace DistributionServer
{
    /// <summary>One document selected for reclassification or declassification.</summary>
    public class SPDeclassification
    {
        /// <summary>
        /// Program reads these as a List&lt;SPDeclassification&gt;, whose root element is
        /// ArrayOfSPDeclassification. ProfileId is text here, though Profile.ProfileID is an int.
        /// </summary>
        public string ProfileId { get; set; }
        public string CentralAdminURL { get; set; }
        public string SiteCollectionURL { get; set; }
        public string WebURL { get; set; }
        public string ListName { get; set; }
        public int ListItemId { get; set; }
        public string ListItemName { get; set; }
        public string AbsolutePath { get; set; }
        /// <summary>A classification type: the name of a pattern.</summary>
        public string ContentType { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
    }
}
