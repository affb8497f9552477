// Stands in for SharePoint's Utilities and WebControls (Microsoft.SharePoint.dll): only the members
// that the project calls.
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { UseSource = 1, RelativeToLayoutsPage = 2, CheckUrl = 4 }

    public static class SPUtility
    {
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            string layouts = "/_layouts/" + url;
            // Here RelativeToLayoutsPage always prefixes the root's /_layouts/, while SharePoint
            // resolves the page against the layouts folder of the current web.
            if ((flags & SPRedirectFlags.RelativeToLayoutsPage) != 0)
                url = layouts;
            if ((flags & SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(context.Request["Source"]))
                url = context.Request["Source"];
            // Only a path on this site passes the check.
            if ((flags & SPRedirectFlags.CheckUrl) != 0 && !(url.StartsWith("/") && !url.StartsWith("//")))
                url = layouts;
            context.Response.Redirect(url);
            return true;
        }
    }

    public static class SPEncode
    {
        public static string UrlEncodeAsUrl(string url) => HttpUtility.UrlPathEncode(url);
        public static string UrlDecodeAsUrl(string url) => HttpUtility.UrlDecode(url);
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Display, New, Edit }

    [ParseChildren(true)]
    public class RenderingTemplate : Control
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate Template { get; set; }
    }

    public class BaseFieldControl : WebControl, INamingContainer
    {
        public string FieldName { get; set; }
        public SPControlMode ControlMode { get; set; }
        public SPField Field => SPContext.Current.List.Fields.Get(FieldName);
        public object ItemFieldValue => SPContext.Current.Item?[FieldName];
        public virtual object Value { get; set; }
        protected virtual string DefaultTemplateName => null;
        protected Control TemplateContainer { get; private set; }

        // Instantiates the deployed rendering template named DefaultTemplateName.
        protected override void CreateChildControls()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Store.Dir, "TEMPLATE", "CONTROLTEMPLATES"), "*.ascx"))
            {
                if (Page.LoadControl("~/TEMPLATE/CONTROLTEMPLATES/" + Path.GetFileName(file)).FindControl(DefaultTemplateName) is RenderingTemplate template)
                {
                    TemplateContainer = new Control();
                    template.Template.InstantiateIn(TemplateContainer);
                    Controls.Add(TemplateContainer);
                    return;
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!Page.IsPostBack && ControlMode == SPControlMode.Edit)
                Value = ItemFieldValue;
        }
    }
}
