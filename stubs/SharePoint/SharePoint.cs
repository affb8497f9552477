// Stands in for SharePoint's object model (Microsoft.SharePoint.dll): only the members that the
// project calls, over one XML store of the web in the site folder that SP_SITE names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Xml;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    internal static class Store
    {
        internal static string Dir => Environment.GetEnvironmentVariable("SP_SITE");
        static string FilePath => Path.Combine(Dir, "store.xml");

        internal static XmlDocument Load()
        {
            var doc = new XmlDocument();
            doc.Load(FilePath);
            return doc;
        }

        // Loads, changes and saves the store at once, under a lock file that the site and the tests share.
        internal static void Change(Action<XmlDocument> change)
        {
            for (int tries = 0; ; tries++)
            {
                FileStream held;
                try { held = new FileStream(FilePath + ".lock", FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
                catch (IOException) when (tries < 500) { Thread.Sleep(10); continue; }
                using (held)
                {
                    var doc = Load();
                    change(doc);
                    doc.Save(FilePath + ".new");
                    File.Replace(FilePath + ".new", FilePath, null);
                }
                return;
            }
        }

        // The elements that the XPath finds in the deployed TEMPLATE files of that folder and name.
        internal static IEnumerable<XmlElement> Deployed(string folder, string pattern, string xpath)
        {
            string dir = Path.Combine(Dir, "TEMPLATE", folder);
            if (!Directory.Exists(dir))
                yield break;
            foreach (string file in Directory.GetFiles(dir, pattern, SearchOption.AllDirectories))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement found in doc.SelectNodes(xpath))
                    yield return found;
            }
        }

        internal static XmlElement Child(XmlNode parent, string xpath, string attribute, string value) =>
            parent.SelectNodes(xpath).Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute(attribute) == value);
    }

    public class SPSite : IDisposable
    {
        readonly string url;
        public SPSite(string url) { this.url = url; }
        public SPWeb OpenWeb() => new SPWeb(url);
        /// <summary>
        /// Dispose does nothing in this stub, whereas SharePoint's SPSite releases the unmanaged
        /// resources it holds.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        /// <summary>
        /// Keeps only scheme, host and port, so a subsite's path is lost; SharePoint's SPWeb.Url is
        /// the full absolute URL of the web.
        /// </summary>
        internal SPWeb(string url) { Url = new Uri(url).GetLeftPart(UriPartial.Authority); }
        public string Url { get; }
        public SPListCollection Lists => new SPListCollection();
        public void Dispose() { }
    }

    public class SPListCollection
    {
        internal SPListCollection() { }
        internal IEnumerable<SPList> All => Store.Load().SelectNodes("/Web/List").Cast<XmlElement>().Select(e => new SPList(e));
        public SPList this[string title] => All.First(l => l.ToString() == title);
        public SPList this[Guid id] => All.First(l => l.ID == id);
    }

    public class SPList
    {
        internal readonly XmlElement El;
        internal SPList(XmlElement el) { El = el; }
        internal Guid ID => new Guid(El.GetAttribute("ID"));
        public override string ToString() => El.GetAttribute("Title");

        public bool EnableAttachments
        {
            get => El.GetAttribute("EnableAttachments") == "TRUE";
            // Changes this object only; Update saves it, as on the real host.
            set => El.SetAttribute("EnableAttachments", value ? "TRUE" : "FALSE");
        }

        /// <summary>
        /// Saves only EnableAttachments, unlike SharePoint's SPList.Update, which saves every
        /// changed list property.
        /// </summary>
        public void Update() => Change(list => list.SetAttribute("EnableAttachments", El.GetAttribute("EnableAttachments")));

        public SPFieldCollection Fields => new SPFieldCollection(this);
        /// <summary>
        /// Fixed at "/" in this stub; SharePoint gives the server-relative URL of the list's own
        /// web, such as "/sites/a".
        /// </summary>
        public string ParentWebUrl => "/";
        public SPFolder RootFolder => new SPFolder(El.GetAttribute("RootFolder"));
        public SPListItemCollection Items => new SPListItemCollection(this);

        // Appends an item with the next ID to a list's element.
        internal static XmlElement NewItem(XmlElement list)
        {
            var item = (XmlElement)list.AppendChild(list.OwnerDocument.CreateElement("Item"));
            item.SetAttribute("ID", (list.SelectNodes("Item/@ID").Cast<XmlNode>().Select(id => int.Parse(id.Value)).DefaultIfEmpty().Max() + 1).ToString());
            return item;
        }

        // Changes this list's element in the store.
        internal void Change(Action<XmlElement> change) =>
            Store.Change(doc => change(Store.Child(doc, "/Web/List", "ID", El.GetAttribute("ID"))));
    }

    public class SPFolder
    {
        internal SPFolder(string url) { Url = url; }
        public string Url { get; }
    }

    public class SPFile
    {
        internal SPFile(string name) { Name = name; }
        public string Name { get; }
    }

    public class SPListItemCollection
    {
        readonly SPList list;
        readonly XmlNodeList items;
        internal SPListItemCollection(SPList list) { this.list = list; items = list.El.SelectNodes("Item"); }
        public int Count => items.Count;
        public SPListItem this[int index] => new SPListItem(list, (XmlElement)items[index]);
    }

    public class SPListItem
    {
        internal readonly XmlElement El;
        internal SPListItem(SPList list, XmlElement el) { ParentList = list; El = el; }
        public SPList ParentList { get; }
        public SPFile File => new SPFile(El.GetAttribute("File"));
        // Takes the field's internal or display name.
        public object this[string name] => El.GetAttributeNode(ParentList.Fields.Get(name)?.InternalName ?? name)?.Value;
    }

    public class SPFieldCollection : IEnumerable
    {
        internal readonly SPList List;
        internal SPFieldCollection(SPList list) { List = list; }
        public string SchemaXml => List.El["Fields"].OuterXml;

        // Each field is made as the class that a deployed fldtypes file registers for its type, else as text.
        public IEnumerator GetEnumerator()
        {
            Dictionary<string, string> classes = Store.Deployed("XML", "fldtypes_*.xml", "//Field[@Name='FieldTypeClass']")
                .ToDictionary(c => c.SelectSingleNode("../Field[@Name='TypeName']").InnerText, c => c.InnerText);
            foreach (XmlElement field in List.El.SelectNodes("Fields/Field"))
            {
                string name = field.GetAttribute("Name");
                // Any type without a class in a deployed fldtypes_*.xml file comes back as
                // SPFieldText here, whereas SharePoint gives built-in types such as Number their
                // own classes, like SPFieldNumber.
                yield return classes.TryGetValue(field.GetAttribute("Type"), out string type) ? (SPField)Activator.CreateInstance(Type.GetType(type, true), this, name) : new SPFieldText(this, name);
            }
        }

        internal SPField Get(string name) => this.Cast<SPField>().FirstOrDefault(f => f.InternalName == name || f.Title == name);
    }

    public class SPField
    {
        readonly SPFieldCollection fields;
        XmlElement el;

        internal SPField(SPFieldCollection fields, string fieldName)
        {
            this.fields = fields;
            el = Store.Child(fields.List.El, "Fields/Field", "Name", fieldName);
        }

        internal SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            this.fields = fields;
            el = fields.List.El.OwnerDocument.CreateElement("Field");
            el.SetAttribute("Type", typeName);
            el.SetAttribute("Name", displayName.Replace(" ", "_x0020_"));
            el.SetAttribute("DisplayName", displayName);
        }

        // Writes this new field's element into the list's schema, in the store and in this list object.
        internal void Add()
        {
            fields.List.Change(list => list["Fields"].AppendChild(list.OwnerDocument.ImportNode(el, true)));
            fields.List.El["Fields"].AppendChild(el);
        }

        public SPList ParentList => fields.List;
        public string InternalName => el.GetAttribute("Name");
        public string Title => el.GetAttribute("DisplayName");

        // Replaces this field's element in the store.
        public string SchemaXml
        {
            get => el.OuterXml;
            set
            {
                var doc = new XmlDocument();
                doc.LoadXml(value);
                string name = InternalName;
                fields.List.Change(list =>
                {
                    XmlElement old = Store.Child(list, "Fields/Field", "Name", name);
                    old.ParentNode.ReplaceChild(list.OwnerDocument.ImportNode(doc.DocumentElement, true), old);
                });
                el = doc.DocumentElement;
            }
        }

        public virtual BaseFieldControl FieldRenderingControl => null;
        public virtual string GetValidatedString(object value) => value?.ToString();
        public virtual void OnAdded(SPAddFieldOptions op) { }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public SPFieldText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public enum SPAddFieldOptions { Default }

    public class SPListEventProperties { }

    // The web, list and item of the current request: List={guid} and ID=n in its query. One for each
    // request, as on the real host, so that a change to its list holds for the rest of the request.
    public class SPContext
    {
        public static SPContext Current => HttpContext.Current == null ? null :
            (SPContext)(HttpContext.Current.Items[typeof(SPContext)] ?? (HttpContext.Current.Items[typeof(SPContext)] = new SPContext(HttpContext.Current.Request)));

        SPContext(HttpRequest request)
        {
            Web = new SPWeb(request.Url.ToString());
            if (request.QueryString["List"] != null)
                List = Web.Lists[new Guid(request.QueryString["List"])];
            if (request.QueryString["ID"] != null)
                Item = new SPListItem(List, Store.Child(List.El, "Item", "ID", int.Parse(request.QueryString["ID"]).ToString()));
        }

        public SPWeb Web { get; }
        public SPList List { get; }
        public SPListItem Item { get; }
    }

    public class SPItemEventProperties
    {
        public string ErrorMessage { get; set; }
        public bool Cancel { get; set; }
        public string WebUrl { get; internal set; }
    }

    public class SPItemEventReceiver
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
        public virtual void ItemAttachmentAdding(SPItemEventProperties properties) { }
        public virtual void ItemAttachmentAdded(SPItemEventProperties properties) { }
        // Nothing here turns event firing off, so there is nothing to turn back on.
        protected void EnableEventFiring() { }
    }

    public class SPFeatureReceiverProperties { }

    public class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
    }
}

// Imported by the project's files, but nothing in them is called.
namespace Microsoft.SharePoint.Security { public class Placeholder { } }
namespace Microsoft.SharePoint.Workflow { public class Placeholder { } }
namespace Microsoft.SharePoint.Administration { public class Placeholder { } }
