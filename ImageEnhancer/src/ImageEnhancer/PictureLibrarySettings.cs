using System;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ImageEnhancer
{
    /// <summary>
    /// List Settings - General Settings - Enhanced Image Picture Library: chooses the picture library
    /// that the image columns of the list upload into.
    /// </summary>
    public class PictureLibrarySettings : Page
    {
        protected RadioButtonList lstLibraries;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsPostBack)
                return;
            string webUrl = SPContext.Current.Web.Url;
            foreach (XmlNode library in SharepointInformation.GetListColletionXML(webUrl, 109).DocumentElement.ChildNodes)
                lstLibraries.Items.Add(library.Attributes["Title"].Value);
            // Key "0" is "True" once a column has a library; the column's own key comes last.
            NameValueCollection names = SharepointInformation.QueryCustType(webUrl, new Guid(Request["List"]), "CustomImageStorage");
            if (names[0].Equals(bool.TrueString))
                lstLibraries.SelectedValue = names[names.Count - 1];
        }

        protected void btnOK_Click(object sender, EventArgs e)
        {
            SharepointInformation.ListChangeProperty(SPContext.Current.Web.Url, Request["List"], "ImageEnhancerCustomField", "CustomImageStorage", lstLibraries.SelectedValue);
            SPUtility.Redirect("listedit.aspx?List=" + Request["List"], SPRedirectFlags.RelativeToLayoutsPage, Context);
        }
    }
}
