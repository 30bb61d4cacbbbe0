// Stand-in for the SharePoint client object model (CSOM), which no registry serves here.
// It holds only the members that the program calls. Behind it stands a plain stand-in for a
// SharePoint farm: an XML file, named by the environment variable SHAREPOINT_FARM_FILE, with
// the accounts that may sign in, the site collections, webs, lists, fields, items (field values)
// and file contents. Calls are queued as in CSOM and carried out by ExecuteQuery, which writes
// the file back after an update.
//
// <Farm>
//   <Account Name="CONTOSO\spadmin" Password="..." />
//   <Site Url="http://sp.contoso.local/sites/hr">
//     <Web ServerRelativeUrl="/sites/hr">            (webs nest for sub-webs)
//       <List Title="Documents">
//         <Field InternalName="FileLeafRef" />
//         <Item Id="1">
//           <Value Name="FileRef">/sites/hr/Shared Documents/a.txt</Value>
//           <Value Name="Modified" Type="DateTime">2026-01-05T10:00:00</Value>
//           <Value Name="Editor" Type="User" LookupId="7">Jane Doe</Value>
//           <Content>the text of the file</Content>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext
    {
        private readonly List<Action> m_Pending = new List<Action>();
        private XDocument m_Farm;
        private bool m_Changed;

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl.TrimEnd('/');
            Site = new Site(this);
            Web = Site.RootWeb;
        }

        public string Url { get; private set; }
        public Site Site { get; private set; }
        public Web Web { get; private set; }
        public ICredentials Credentials { get; set; }

        internal XDocument Farm
        {
            get
            {
                if (m_Farm == null)
                {
                    m_Farm = XDocument.Load(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE"));
                }
                return m_Farm;
            }
        }

        public void Load(ClientObject clientObject)
        {
            Queue(clientObject.Resolve);
        }

        public void ExecuteQuery()
        {
            List<Action> pending = new List<Action>(m_Pending);
            m_Pending.Clear();
            CheckCredentials();
            foreach (Action action in pending)
            {
                action();
            }
            if (m_Changed)
            {
                Farm.Save(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE"));
                m_Changed = false;
            }
        }

        internal void Queue(Action action)
        {
            m_Pending.Add(action);
        }

        internal void Changed()
        {
            m_Changed = true;
        }

        internal void CheckCredentials()
        {
            NetworkCredential credential = Credentials?.GetCredential(new Uri(Url), "Basic");
            bool known = credential != null && Farm.Root.Elements("Account").Any(a =>
                string.Equals((string)a.Attribute("Name"), credential.UserName, StringComparison.OrdinalIgnoreCase) &&
                (string)a.Attribute("Password") == credential.Password);
            if (!known)
            {
                throw new WebException("The remote server returned an error: (401) Unauthorized.");
            }
        }
    }

    public abstract class ClientObject
    {
        private readonly Func<XElement> m_Find;
        private XElement m_Node;

        internal ClientObject(ClientContext context, Func<XElement> find)
        {
            Context = context;
            m_Find = find;
        }

        internal ClientContext Context { get; private set; }

        internal XElement Node
        {
            get
            {
                // In this stub, any object reads the farm on first use, so properties such as
                // Title, Id or ServerRelativeUrl work without Load and ExecuteQuery. CSOM instead
                // throws PropertyOrFieldNotInitializedException for a property that was not
                // loaded.
                if (m_Node == null)
                {
                    Resolve();
                }
                return m_Node;
            }
        }

        internal virtual void Resolve()
        {
            m_Node = m_Find();
        }
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context)
            : base(context, () => context.Farm.Root.Elements("Site").FirstOrDefault(s =>
                string.Equals(((string)s.Attribute("Url")).TrimEnd('/'), context.Url, StringComparison.OrdinalIgnoreCase))
                ?? throw new WebException("Cannot contact site at the specified URL " + context.Url + "."))
        {
        }

        public Web RootWeb
        {
            get { return new Web(Context, () => Node.Element("Web")); }
        }

        public Web OpenWeb(string strUrl)
        {
            return new Web(Context, () => Node.Descendants("Web").FirstOrDefault(w => (string)w.Attribute("ServerRelativeUrl") == strUrl)
                ?? throw new FileNotFoundException("The web " + strUrl + " was not found."));
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, Func<XElement> find) : base(context, find)
        {
        }

        public string ServerRelativeUrl
        {
            get { return (string)Node.Attribute("ServerRelativeUrl"); }
        }

        public WebCollection Webs
        {
            get { return new WebCollection(Context, () => Node); }
        }

        public ListCollection Lists
        {
            get { return new ListCollection(Context, () => Node); }
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            File file = new File(Context, () => File.Find(Node, serverRelativeUrl));
            Context.Queue(file.Resolve);
            return file;
        }
    }

    public class WebCollection : ClientObject
    {
        internal WebCollection(ClientContext context, Func<XElement> find) : base(context, find)
        {
        }
    }

    public class ListCollection : ClientObject
    {
        internal ListCollection(ClientContext context, Func<XElement> find) : base(context, find)
        {
        }

        public List GetByTitle(string title)
        {
            return new List(Context, () => Node.Elements("List").FirstOrDefault(l => (string)l.Attribute("Title") == title)
                ?? throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + Context.Url + "'."));
        }
    }

    public class List : ClientObject
    {
        internal List(ClientContext context, Func<XElement> find) : base(context, find)
        {
        }

        public string Title
        {
            get { return (string)Node.Attribute("Title"); }
        }

        public FieldCollection Fields
        {
            get { return new FieldCollection(Context, () => Node); }
        }

        public ListItem GetItemById(int id)
        {
            return new ListItem(Context, () => Node.Elements("Item").FirstOrDefault(i => (int)i.Attribute("Id") == id)
                ?? throw new ArgumentException("Item does not exist. It may have been deleted by another user."));
        }

        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(Context, () => Node, query);
        }
    }

    public class Field
    {
        public string InternalName { get; internal set; }
    }

    public class FieldCollection : ClientObject, IEnumerable<Field>
    {
        internal FieldCollection(ClientContext context, Func<XElement> find) : base(context, find)
        {
        }

        public IEnumerator<Field> GetEnumerator()
        {
            return Node.Elements("Field").Select(f => new Field { InternalName = (string)f.Attribute("InternalName") }).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FieldUserValue
    {
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
    }

    public class ListItem : ClientObject
    {
        private readonly HashSet<string> m_Set = new HashSet<string>();

        internal ListItem(ClientContext context, Func<XElement> find) : base(context, find)
        {
        }

        public Dictionary<string, object> FieldValues { get; private set; } = new Dictionary<string, object>();

        public int Id
        {
            get { return (int)Node.Attribute("Id"); }
        }

        public object this[string fieldName]
        {
            get
            {
                object value;
                return FieldValues.TryGetValue(fieldName, out value) ? value : null;
            }
            set
            {
                FieldValues[fieldName] = value;
                m_Set.Add(fieldName);
            }
        }

        internal override void Resolve()
        {
            base.Resolve();
            FieldValues = Node.Elements("Value").ToDictionary(v => (string)v.Attribute("Name"), ReadValue);
            m_Set.Clear();
        }

        /// <summary>Saves the values set; the server stamps Modified unless it was set.</summary>
        public void Update()
        {
            // In this stub, Update stamps only Modified, with local time, when it was not set, and
            // leaves Editor alone. SharePoint also sets Editor to the calling user unless the
            // caller set it.
            if (!m_Set.Contains("Modified"))
            {
                this["Modified"] = DateTime.Now;
            }
            SystemUpdate();
        }

        /// <summary>Saves the values set, leaving Modified and Editor as they are.</summary>
        public void SystemUpdate()
        {
            Dictionary<string, object> values = m_Set.ToDictionary(n => n, n => FieldValues[n]);
            m_Set.Clear();
            Context.Queue(() =>
            {
                foreach (KeyValuePair<string, object> pair in values)
                {
                    Node.Elements("Value").Where(v => (string)v.Attribute("Name") == pair.Key).Remove();
                    Node.Add(WriteValue(pair.Key, pair.Value));
                }
                Context.Changed();
            });
        }

        private static object ReadValue(XElement value)
        {
            switch ((string)value.Attribute("Type"))
            {
                case "DateTime":
                    return DateTime.Parse(value.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "User":
                    return new FieldUserValue { LookupId = (int)value.Attribute("LookupId"), LookupValue = value.Value };
                default:
                    // In this stub, a value without a Type comes back as a string, so a number
                    // saved here reads back as text. CSOM returns number and Boolean fields typed.
                    return value.Value;
            }
        }

        private static XElement WriteValue(string name, object value)
        {
            XElement element = new XElement("Value", new XAttribute("Name", name));
            if (value is DateTime time)
            {
                element.Add(new XAttribute("Type", "DateTime"), time.ToString("s", CultureInfo.InvariantCulture));
            }
            else if (value is FieldUserValue user)
            {
                element.Add(new XAttribute("Type", "User"), new XAttribute("LookupId", user.LookupId), user.LookupValue);
            }
            else
            {
                element.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return element;
        }
    }

    public class ListItemCollection : ClientObject, IEnumerable<ListItem>
    {
        private readonly CamlQuery m_Query;
        private List<ListItem> m_Items = new List<ListItem>();

        internal ListItemCollection(ClientContext context, Func<XElement> find, CamlQuery query) : base(context, find)
        {
            m_Query = query;
        }

        public int Count
        {
            get { return m_Items.Count; }
        }

        /// <summary>Reads the query's ViewXml as XML and keeps the items whose fields equal every Eq of it.</summary>
        internal override void Resolve()
        {
            base.Resolve();
            XElement view = XElement.Parse(m_Query.ViewXml);
            string folder = (m_Query.FolderServerRelativeUrl ?? "").TrimEnd('/');
            m_Items = new List<ListItem>();
            foreach (XElement node in Node.Elements("Item"))
            {
                ListItem item = new ListItem(Context, () => node);
                item.Resolve();
                string fileRef = Convert.ToString(item["FileRef"]) ?? "";
                bool inFolder = folder == "" || fileRef.Substring(0, Math.Max(0, fileRef.LastIndexOf('/'))) == folder;
                // In this stub, only Eq conditions count and all of them are required, so Or, Neq,
                // Contains and other CAML operators, RowLimit and a recursive Scope are ignored.
                // SharePoint evaluates the whole query.
                bool matches = view.Descendants("Eq").All(eq =>
                    Convert.ToString(item[(string)eq.Element("FieldRef").Attribute("Name")], CultureInfo.InvariantCulture) == eq.Element("Value").Value);
                if (inFolder && matches)
                {
                    m_Items.Add(item);
                }
            }
        }

        public IEnumerator<ListItem> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CamlQuery
    {
        public string FolderServerRelativeUrl { get; set; }
        public string ViewXml { get; set; }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context, Func<XElement> find) : base(context, find)
        {
        }

        /// <summary>The item of the site that holds the file at a server-relative URL.</summary>
        internal static XElement Find(XElement web, string serverRelativeUrl)
        {
            XElement site = web.AncestorsAndSelf("Site").First();
            return site.Descendants("Item").FirstOrDefault(i => i.Elements("Value").Any(v =>
                       (string)v.Attribute("Name") == "FileRef" && v.Value == serverRelativeUrl))
                   ?? throw new FileNotFoundException("The file " + serverRelativeUrl + " was not found.");
        }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            context.CheckCredentials();
            XElement content = Find(context.Web.Node, serverRelativeUrl).Element("Content")
                ?? throw new FileNotFoundException("The content of " + serverRelativeUrl + " was not found.");
            // In this stub, the content is returned as the UTF-8 bytes of the element's text,
            // whereas SharePoint returns the file's stored bytes.
            return new FileInformation { Stream = new MemoryStream(Encoding.UTF8.GetBytes(content.Value)) };
        }
    }

    public class FileInformation
    {
        public Stream Stream { get; internal set; }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
            Password = password;
        }

        public string UserName { get; private set; }
        private SecureString Password { get; set; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, Password);
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    [Flags]
    public enum PrincipalType
    {
        None = 0,
        User = 1,
        DistributionList = 2,
        SecurityGroup = 4,
        SharePointGroup = 8,
        All = 15
    }
}
