// Stands in for the SharePoint host around the project's parts: feature activation at start, stored
// files in any letter case, the list item form, the list settings page and the lists.asmx and
// Imaging.asmx web services, all over the stand-in's store.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace SharePointHost
{
    public class Global : HttpApplication
    {
        // Activates each deployed feature that names a receiver.
        protected void Application_Start()
        {
            // Every application start activates each deployed feature that names a receiver. The
            // real host calls FeatureActivated only when a feature is activated, with properties
            // that describe that feature.
            foreach (XmlElement feature in Store.Deployed("FEATURES", "Feature.xml", "/Feature[@ReceiverClass]"))
                ((SPFeatureReceiver)Create(feature.GetAttribute("ReceiverClass"), feature.GetAttribute("ReceiverAssembly"))).FeatureActivated(new SPFeatureReceiverProperties());
        }

        // Stored files answer their URLs in any letter case, as on the real host.
        protected void Application_BeginRequest()
        {
            string found = Store.Dir, path = "";
            foreach (string part in Request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                found = Directory.Exists(found) ? Directory.GetFileSystemEntries(found).FirstOrDefault(p => string.Equals(Path.GetFileName(p), part, StringComparison.OrdinalIgnoreCase)) : null;
                if (found == null)
                    return;
                path += "/" + Path.GetFileName(found);
            }
            if (path != Request.Path)
                Context.RewritePath(path);
        }

        internal static object Create(string className, string assembly) => Activator.CreateInstance(Type.GetType(className + ", " + assembly, true));

        internal static HtmlForm Form(Page page, string title)
        {
            var form = new HtmlForm();
            page.Controls.Add(new LiteralControl("<html><body><h1>" + HttpUtility.HtmlEncode(title) + "</h1>"));
            page.Controls.Add(form);
            page.Controls.Add(new LiteralControl("</body></html>"));
            return form;
        }
    }

    // /_layouts/listform.aspx?List={guid}[&ID=n][&Source=url]: a new item without ID, an edit form with it.
    public class ListForm : Page
    {
        readonly List<KeyValuePair<SPField, Control>> inputs = new List<KeyValuePair<SPField, Control>>();
        readonly Label message = new Label { ForeColor = Color.Red };
        FileUpload attachment;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPContext context = SPContext.Current;
            HtmlForm form = Global.Form(this, context.List.ToString());
            foreach (SPField field in context.List.Fields)
            {
                form.Controls.Add(new LiteralControl("<p>" + HttpUtility.HtmlEncode(field.Title) + " "));
                BaseFieldControl control = field.FieldRenderingControl;
                Control input = control ?? (Control)new TextBox { Text = (string)context.Item?[field.InternalName] };
                input.ID = field.InternalName;
                if (control != null)
                    control.ControlMode = context.Item == null ? SPControlMode.New : SPControlMode.Edit;
                form.Controls.Add(input);
                if (control != null && !IsPostBack && !inputs.Any(i => i.Value is BaseFieldControl))
                    control.Focus();
                inputs.Add(new KeyValuePair<SPField, Control>(field, input));
            }
            // Read anew: a field's rendering control may have turned the list's attachments off.
            if (SPContext.Current.List.EnableAttachments)
            {
                form.Controls.Add(new LiteralControl("<p>Attachment "));
                form.Controls.Add(attachment = new FileUpload { ID = "attachment" });
            }
            var save = new Button { ID = "save", Text = "Save" };
            save.Click += Save;
            form.Controls.Add(new LiteralControl("<p>"));
            form.Controls.Add(save);
            form.Controls.Add(message);
        }

        void Save(object sender, EventArgs e)
        {
            SPList list = SPContext.Current.List;
            var values = inputs.ToDictionary(i => i.Key.InternalName, i => i.Key.GetValidatedString(i.Value is BaseFieldControl control ? control.Value : ((TextBox)i.Value).Text));
            string id = SPContext.Current.Item?.El.GetAttribute("ID");
            if (id == null)
            {
                if (Fire("ItemAdding", (r, p) => r.ItemAdding(p)))
                    return;
                list.Change(l => id = Set(SPList.NewItem(l), values));
                Fire("ItemAdded", (r, p) => r.ItemAdded(p));
            }
            else
            {
                list.Change(l => Set(Store.Child(l, "Item", "ID", id), values));
                Fire("ItemUpdated", (r, p) => r.ItemUpdated(p));
                if (attachment != null && attachment.HasFile && !Fire("ItemAttachmentAdding", (r, p) => r.ItemAttachmentAdding(p)))
                {
                    string folder = Path.Combine(Store.Dir, list.RootFolder.Url, "Attachments", id);
                    Directory.CreateDirectory(folder);
                    attachment.SaveAs(Path.Combine(folder, Path.GetFileName(attachment.FileName)));
                    Fire("ItemAttachmentAdded", (r, p) => r.ItemAttachmentAdded(p));
                }
            }
            if (message.Text == "")
                SPUtility.Redirect("listedit.aspx", SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, Context);
        }

        static string Set(XmlElement item, Dictionary<string, string> values)
        {
            foreach (var value in values)
                item.SetAttribute(value.Key, value.Value ?? "");
            return item.GetAttribute("ID");
        }

        // Calls the event on each receiver that a deployed Elements.xml registers for the list's
        // template, and shows the message of a cancelled event; true where it is cancelled.
        bool Fire(string type, Action<SPItemEventReceiver, SPItemEventProperties> call)
        {
            var properties = new SPItemEventProperties { WebUrl = SPContext.Current.Web.Url };
            string template = SPContext.Current.List.El.GetAttribute("ServerTemplate");
            foreach (XmlElement receiver in Store.Deployed("FEATURES", "Elements.xml", "//Receivers[@ListTemplateId='" + template + "']/Receiver[Type='" + type + "']"))
            {
                // As on the real host, the request's context reaches the receiver's constructor, not its event.
                var created = (SPItemEventReceiver)Global.Create(receiver["Class"].InnerText, receiver["Assembly"].InnerText);
                HttpContext current = HttpContext.Current;
                HttpContext.Current = null;
                try { call(created, properties); }
                finally { HttpContext.Current = current; }
            }
            if (properties.Cancel)
                message.Text = HttpUtility.HtmlEncode(properties.ErrorMessage);
            return properties.Cancel;
        }
    }

    // /_layouts/listedit.aspx?List={guid}: the list's settings; without List, the web's lists.
    public class ListEdit : Page
    {
        readonly TextBox name = new TextBox { ID = "name" };
        readonly DropDownList type = new DropDownList { ID = "type" };

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPList list = SPContext.Current.List;
            HtmlForm form = Global.Form(this, list == null ? "Lists" : list + " Settings");
            if (list == null)
            {
                foreach (SPList each in SPContext.Current.Web.Lists.All)
                    form.Controls.Add(new LiteralControl(string.Format("<p>{0}: <a href=\"listform.aspx?List={1:B}\">New item</a> <a href=\"listedit.aspx?List={1:B}\">Settings</a>", HttpUtility.HtmlEncode(each), each.ID)));
                return;
            }
            foreach (XmlElement action in Store.Deployed("FEATURES", "Elements.xml", "//CustomAction[@Location='Microsoft.SharePoint.ListEdit']"))
                form.Controls.Add(new LiteralControl(string.Format("<p><a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(action["UrlAction"].GetAttribute("Url").Replace("{ListId}", list.ID.ToString("B"))), HttpUtility.HtmlEncode(action.GetAttribute("Title")))));
            form.Controls.Add(new LiteralControl("<p>Columns: " + HttpUtility.HtmlEncode(string.Join(", ", list.Fields.Cast<SPField>().Select(f => f.Title))) + "<p>New column "));
            type.Items.Add("Text");
            foreach (XmlElement fieldType in Store.Deployed("XML", "fldtypes_*.xml", "//Field[@Name='TypeName']"))
                type.Items.Add(fieldType.InnerText);
            var add = new Button { ID = "add", Text = "Add" };
            add.Click += AddColumn;
            form.Controls.Add(name);
            form.Controls.Add(type);
            form.Controls.Add(add);
        }

        void AddColumn(object sender, EventArgs e)
        {
            var field = new SPFieldText(SPContext.Current.List.Fields, type.SelectedValue, name.Text);
            field.Add();
            SPContext.Current.List.Fields.Get(field.InternalName).OnAdded(SPAddFieldOptions.Default);
            Response.Redirect(Request.RawUrl);
        }
    }

    [WebService(Namespace = Namespace)]
    public class Lists : WebService
    {
        internal const string Namespace = "http://schemas.microsoft.com/sharepoint/soap/";

        /// <summary>
        /// Only GetListCollection is served here; the real lists.asmx also offers GetList,
        /// GetListItems, UpdateList and many other methods.
        /// </summary>
        [WebMethod]
        public XmlNode GetListCollection()
        {
            var doc = new XmlDocument();
            XmlElement lists = doc.CreateElement("Lists", Namespace);
            foreach (SPList list in new SPListCollection().All)
            {
                var element = (XmlElement)lists.AppendChild(doc.CreateElement("List", Namespace));
                // Each List element here carries only ID, Title and ServerTemplate, while the real
                // service returns many more attributes for each list.
                element.SetAttribute("ID", list.ID.ToString("B"));
                element.SetAttribute("Title", list.ToString());
                element.SetAttribute("ServerTemplate", list.El.GetAttribute("ServerTemplate"));
            }
            return lists;
        }
    }

    /// <summary>
    /// Only Upload is served here; the real Imaging.asmx also offers methods such as Download,
    /// Delete, Rename and ListPictureLibrary.
    /// </summary>
    [WebService(Namespace = Lists.Namespace)]
    public class Imaging : WebService
    {
        // Stores the file in the library's folder, adds an item for it and writes its thumbnail
        // _t/<name>_<extension>.jpg.
        [WebMethod]
        public XmlNode Upload(string strListName, string strFolder, byte[] bytes, string fileName, bool fOverWriteIfExist)
        {
            SPList list = new SPListCollection()[strListName];
            string url = Path.Combine(list.RootFolder.Url, strFolder ?? "", fileName), path = Path.Combine(Store.Dir, url);
            if (!fOverWriteIfExist && File.Exists(path))
                throw new IOException(url + " exists already");
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(path), "_t"));
            File.WriteAllBytes(path, bytes);
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(new MemoryStream(bytes)))
            {
                double scale = Math.Min(1, 160.0 / Math.Max(image.Width, image.Height));
                using (var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                    thumbnail.Save(Path.Combine(Path.GetDirectoryName(path), "_t", Path.GetFileNameWithoutExtension(fileName) + Path.GetExtension(fileName).Replace('.', '_') + ".jpg"), ImageFormat.Jpeg);
            }
            list.Change(l => SPList.NewItem(l).SetAttribute("File", fileName));
            XmlElement result = new XmlDocument().CreateElement("Upload", Lists.Namespace);
            result.SetAttribute("Url", url);
            return result;
        }
    }
}
