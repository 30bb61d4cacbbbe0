// SPREDEClassification.cs reaches SysazoEncryption as SysazoDDCPro.SysazoEncryption.
global using SysazoDDCPro = SharePointClassifier;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;

namespace SharePointClassifier
{
    public class SPUser : ICloneable
    {
        /// <summary>
        /// MemberwiseClone makes a shallow copy of the runtime type; SPUser declares no fields of
        /// its own, so only the fields of a derived type are copied.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>The type of SPObjectInfo.ObjectType; no caller names a value.</summary>
    public enum SPSecurableObjectTypes
    {
    }

    public class WaitingQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> m_Queue = new Queue<T>();

        public int Count { get { return m_Queue.Count; } }

        public void Enqueue(T item)
        {
            m_Queue.Enqueue(item);
        }

        public T Dequeue()
        {
            // Throws InvalidOperationException when the queue is empty, so check Count first.
            return m_Queue.Dequeue();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Walks from oldest to newest without removing anything; an Enqueue or Dequeue during
            // the walk makes the enumerator throw InvalidOperationException.
            return m_Queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public struct SP_fileInfo
    {
        public string strfilepath;
        public string strprofilename;
    }

    public class DBConnectionString
    {
        public string ServerName { get; set; }
        public string DBName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Authentication { get; set; }
    }

    public static class SysazoEncryption
    {
        public static string DecryptString(string input)
        {
            return SPREDEClassification.DecryptString2(input);
        }
    }

    public class CommonTask
    {
        /// <summary>
        /// Encrypts with the Aes.Create defaults, CBC mode and PKCS7 padding. Key must be 16, 24 or
        /// 32 bytes and IV 16 bytes, otherwise CreateEncryptor throws. The text is written as
        /// UTF-8, so five ASCII letters give 16 bytes of output and sixteen give 32, because
        /// padding adds a full block.
        /// </summary>
        public byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Key, IV))
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(plainText);
                }
                // The writer and CryptoStream are disposed before this line because disposing
                // writes the final padded block. ToArray still works on the MemoryStream after
                // CryptoStream has closed it.
                return msEncrypt.ToArray();
            }
        }
    }

    /// <summary>A cache file: pfs records, written raw (see SharePointClassification.GetRecord).</summary>
    public class PatternSPTotalValue
    {
        /// <summary>
        /// Each record is serialized as a repeated pfs element directly under the root, with no
        /// wrapper element for the list.
        /// </summary>
        [XmlElement("pfs")]
        public List<PatternSPCollection> PatternCollection { get; set; }
    }

    /// <summary>
    /// The int elements pi and lii must hold integer text, or deserializing the cache throws
    /// InvalidOperationException.
    /// </summary>
    public class PatternSPCollection
    {
        [XmlElement("pi")] public int ProfileId { get; set; }
        [XmlElement("srv")] public string SharePointServer { get; set; }
        [XmlElement("as")] public string AgentServer { get; set; }
        [XmlElement("ap")] public string AbsolutePath { get; set; }
        [XmlElement("lin")] public string ListItemName { get; set; }
        [XmlElement("lii")] public int ListItemId { get; set; }
        [XmlElement("scu")] public string SiteCollectionURL { get; set; }
        [XmlElement("wu")] public string WebURL { get; set; }
        [XmlElement("ln")] public string ListName { get; set; }
        [XmlElement("obt")] public string ObjectType { get; set; }
        [XmlElement("obn")] public string ObjectName { get; set; }
        [XmlElement("em")] public string ErrorMessage { get; set; }
        [XmlElement("cri")] public string Criticality { get; set; }
        [XmlElement("lct")] public string LastClassifyTime { get; set; }
        [XmlElement("do")] public string DataOwner { get; set; }
        [XmlElement("lmt")] public string LastModificationTime { get; set; }
        [XmlElement("ps")] public List<PatternSPDDCSet> PatternsSP { get; set; }
    }

    /// <summary>
    /// XmlRoot names the element only when a set is the document itself, as Tagging.ToXml writes
    /// it, giving a ps element holding p elements. Inside a record, the ps name comes from
    /// PatternSPCollection.
    /// </summary>
    [XmlRoot("ps")]
    public class PatternSPDDCSet
    {
        [XmlElement("p")]
        public List<PatternSPDDC> PatternsSP { get; set; } = new List<PatternSPDDC>();
    }

    /// <summary>
    /// Null strings are left out when serialized, so a finding whose TemplateNames is null, as
    /// GetTagString writes it without templates, has no tn element.
    /// </summary>
    [XmlRoot("p")]
    public class PatternSPDDC
    {
        [XmlElement("n")] public string Name { get; set; }
        [XmlElement("rl")] public int RiskLevel { get; set; }
        [XmlElement("cf")] public string Confidence { get; set; }
        [XmlElement("c")] public int Count { get; set; }
        [XmlElement("mv")] public int Monetary { get; set; }
        /// <summary>The templates that hold the pattern, comma-separated.</summary>
        [XmlElement("tn")] public string TemplateNames { get; set; }
    }

    /// <summary>
    /// This is a value type, so a PatternElement stored in a dictionary must be read, changed and
    /// written back; changing a copy leaves the stored one as it was. GetSerializeString copies
    /// count into PatternSPDDC.Count and sets no template names.
    /// </summary>
    public struct PatternElement
    {
        public int RiskLevel;
        public string Confidence;
        public int count;
        public int Monetary;
    }

    public class SuccessDataTable
    {
        public string CentralAdminURL;
        public string DataOwner;
        public string Confidence;
        public int ProfileId;
        public string LastModifiedTime;
        public string AbsolutePath;
        public string ListItemName;
        public int ListItemId;
        public string SiteCollectionURL;
        public string WebURL;
        public string ListName;
        public string LastClassifyTime;
        public string ObjectType;
    }

    /// <summary>
    /// Tagging.TagObject writes ByTime into Modified and ByName into Editor on the on-premises path
    /// before Update, so the item keeps its last editor and time.
    /// </summary>
    public class ModifyDetails
    {
        public DateTime ByTime { get; set; }
        public FieldUserValue ByName { get; set; }
    }
}

namespace SharePointClassifier.DataAccessLayer
{
    public class DatabaseInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool WindowsAuthentication { get; set; }
    }
}
