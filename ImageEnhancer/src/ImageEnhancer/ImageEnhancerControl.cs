/*
 * Edits an image field in a SharePoint list form. On a postback that carries a file,
 * CreateChildControls uploads it into the picture library mapped to this field and records the
 * image folder, file name and thumbnail URL in fields of the control. The Value getter first
 * forces CreateChildControls to run, then turns that state into the stored text
 * "imagepath,thumbnailpath". Without a new file it keeps the item's current value, or gives an
 * empty string once the thumbnail is hidden. The Value setter and the delete button only show or
 * hide the thumbnail and the button, and the library mapping comes from
 * SharepointInformation.QueryCustType.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace ImageEnhancer
{
    /// <summary>
    /// Custom field control that lets the user upload an image into the
    /// picture library associated with the list and shows its thumbnail.
    /// </summary>
    [XmlRoot(Namespace = "ImageEnhancer.ImageEnhancerControl")]
    public class ImageEnhancerControl : BaseFieldControl
    {
        protected FileUpload flUpload = new FileUpload();
        /// <summary>
        /// Spare blank upload control; CreateChildControls points flUpload at it once a posted file
        /// has been read.
        /// </summary>
        protected FileUpload filenull = new FileUpload();
        protected System.Web.UI.WebControls.Image ImgThumb = new System.Web.UI.WebControls.Image();
        protected Button btnDelete = new Button();
        protected TextBox txtValue = new TextBox();
        /// <summary>
        /// httppath, filename and thumbnailpath are filled by CreateChildControls after a
        /// successful upload and read by the Value getter; httppath ends with '/', so appending
        /// filename gives the image URL.
        /// </summary>
        protected string httppath = null;
        protected string thumbnailpath = null;
        protected Label lblMessage = new Label();
        protected Label lblMessage2 = new Label();
        protected Label lblMessage3 = new Label();
        protected string filename = null;
        /// <summary>
        /// True only after a posted file was uploaded in this request; the outer catch of
        /// CreateChildControls resets it on any failure.
        /// </summary>
        protected bool hasfile = false;

        /// <summary>
        /// Specify the default rendering template for the field control. 
        /// </summary>
        protected override string DefaultTemplateName
        {
            get
            {
                // Name of the rendering template whose controls CreateChildControls looks up by ID
                // in New and Edit mode.
                return "CustomFieldRendering";
            }
        }

        /// <summary>
        /// Override the Value property to retrieve and assign the image path
        /// and thumbnail path of the field
        /// </summary>
        public override object Value
        {
            get
            {
                // Makes sure CreateChildControls has run, so a posted file is uploaded and hasfile
                // set before hasfile is read.
                this.EnsureChildControls();
                // For example, httppath "/Pics/", filename "cat.png" and thumbnail
                // "/Pics/_t/cat_png.jpg" give "/Pics/cat.png,/Pics/_t/cat_png.jpg".
                if (hasfile)
                    return httppath + filename + "," + thumbnailpath;
                else
                {
                    // No new file: a hidden thumbnail (no stored image, or the delete button
                    // clicked) clears the field; otherwise the item's current value is kept.
                    if (!ImgThumb.Visible)
                    {
                        return "";
                    }
                    else
                        return Field.FieldRenderingControl.ItemFieldValue;
                }
            }
            set
            {
                
                try
                {
                    this.EnsureChildControls();
                    // Both "," and "" count as no image. A null value throws on ToString and, like
                    // any error here, is swallowed, leaving the controls as they were.
                    if (!value.ToString().Equals(",") && !value.ToString().Equals(""))
                    {
                        // Shows the part after the first comma, the thumbnail URL:
                        // "/Pics/cat.png,/Pics/_t/cat_png.jpg" gives "/Pics/_t/cat_png.jpg". Text
                        // without a comma gives IndexOf -1, so the whole string is used.
                        ImgThumb.ImageUrl = value.ToString().Substring(value.ToString().IndexOf(',')+1);
                        ImgThumb.Visible = true;
                        btnDelete.Visible = true;
                        
                    }
                    else
                    {
                        ImgThumb.Visible = false;
                        btnDelete.Visible = false;
                    }
                }
                catch
                {
                }
            }
        }
        public override void Focus()
        {
            // In New and Edit mode, creating the child controls first makes flUpload the
            // template's control rather than the one built by the field initializer.
            this.EnsureChildControls();
            flUpload.Focus();
        }

        protected void afteritemaddinsert(object sender, EventArgs e)
        {
            
        }

        protected void btnDelete_Click(object sender, EventArgs e)
        {
            // Hiding the thumbnail makes the Value getter return an empty string when no new file
            // was posted, which clears the image on save.
            ImgThumb.Visible = false;
            btnDelete.Visible = false;
        }

        protected override void AddedControl(Control control, int index)
        {
            // Before Ajax can be used within a SharePoint application, a ScriptManager must be located in the Page that the
            // control resides in. To streamline the implementation of the sample app, the ScriptManager is dynamically placed
            // on the containing Page when the control is used and ScriptManager is not present.
            if (ScriptManager.GetCurrent(this.Page) == null && index == 0)
            {
                ScriptManager sm = new ScriptManager();
                this.Controls.Add(sm);
            }

            base.AddedControl(control, index);
        }

        /// <summary>
        /// Create the child controls in the control.
        /// </summary>
        /// 
        protected override void CreateChildControls()
        {
            Stream fullSizeImgStream = null;
            try
            {
                if (Field == null)
                    return;
                // The fixed type and key let ClientScript emit this script only once per page,
                // however many of these controls the page holds.
                Page.ClientScript.RegisterStartupScript(typeof(ImageEnhancerControl), "UpdatePanelFixup", "_spOriginalFormAction = document.forms[0].action; _spSuppressFormOnSubmitWrapper=true;", true);
                base.CreateChildControls();
                // Display mode needs only the base template; the upload, the messages and the
                // library lookup below apply to New and Edit.
                if (ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.Display)
                    return;
                if (ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.New || ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.Edit)
                {

                    // Find the controls in the container created for the field control.
                    flUpload = (FileUpload)this.TemplateContainer.FindControl("flUpload");
                    lblMessage = (Label)this.TemplateContainer.FindControl("lblMessage");
                    lblMessage2 = (Label)this.TemplateContainer.FindControl("lblMessage2");
                    lblMessage3 = (Label)this.TemplateContainer.FindControl("lblMessage3");
                    ImgThumb = (System.Web.UI.WebControls.Image)this.TemplateContainer.FindControl("ImgThumb");
                    btnDelete = (Button)this.TemplateContainer.FindControl("btnDelete");
                    txtValue = (TextBox)this.TemplateContainer.FindControl("txtValue");
                    // The template must supply controls with these IDs; without a delete button
                    // this line throws and the outer catch ends the method.
                    btnDelete.Click += new EventHandler(btnDelete_Click);
                    try
                    {
                        // Probe of the current item's stored value, whose result is discarded.
                        // With no current item or a null value the access throws, and the
                        // thumbnail and delete button are hidden.
                        SPContext.Current.Item[Field.Title].Equals("null");
                    }
                    catch (Exception ex)
                    {
                        ImgThumb.Visible = false;
                        btnDelete.Visible = false;
                    }
                    
                    // A posted file's stream and name are kept for the upload further down.
                    if (flUpload.HasFile)
                    {
                        fullSizeImgStream = flUpload.PostedFile.InputStream;
                        filename = flUpload.FileName;
                        hasfile = true;
                        flUpload.EnableViewState = false;

                        // From here flUpload refers to the spare filenull control, so the Dispose
                        // and every setting below act on that control, not on the template's one.
                        flUpload = filenull;
                        flUpload.Dispose();
                        flUpload.Enabled = false;
                    }
                    // Set the properties of the upload control.
                    flUpload.TabIndex = this.TabIndex;
                    flUpload.CssClass = this.CssClass;
                    flUpload.ToolTip = Field.Title + " Image";
                    // The list title is URL-decoded before lookup. The result's first entry is
                    // always the "0" key: "False" when no image field on the list yields a
                    // CustomImageStorage value or the lookup failed.
                    NameValueCollection names = SharepointInformation.QueryCustType(SPContext.Current.Web.Url, SPEncode.UrlDecodeAsUrl(SPContext.Current.List.ToString()), "CustomImageStorage");
                    if (names[0].Equals(bool.FalseString))
                    {
                        flUpload.Enabled = false;
                        lblMessage.Text = "Image cannot be uploaded as no Picture Library is associated with this list. In order to setup Picture Library, go to ";
                        lblMessage2.Text = "'List Settings - General Settings - Enhanced Image Picture Library' ";
                        lblMessage3.Text = "and select existing Picture Library";
                        lblMessage3.ForeColor = System.Drawing.Color.Red;
                        lblMessage.ForeColor = System.Drawing.Color.Red;
                        lblMessage2.ForeColor = System.Drawing.Color.Red;
                        lblMessage.Font.Bold = true;
                        lblMessage2.Font.Bold = true;
                        lblMessage3.Font.Bold = true;
                        lblMessage2.Font.Italic = true;
                    }
                    else
                    {
                        flUpload.Enabled = true;
                        if (lblMessage != null)
                            lblMessage.Visible = false;
                    }
                    if (hasfile)
                    {
                        bool hasLibrary = false;
                        if (names.HasKeys())
                        {
                            // A posted file is stored only when the lookup has an entry for this
                            // field's title. Keys are decoded internal names, so
                            // "Product_x0020_Image" matches the title "Product Image".
                            for (int i = 0; i < names.Count; i++)
                            {
                                if (names.GetKey(i).Equals(Field.Title))
                                {
                                    hasLibrary = true;
                                    break;
                                }

                            }
                        }
                        if (hasLibrary)
                        {
                            // Uploads into the root folder of the mapped library (empty folder
                            // argument) and gets back the thumbnail URL.
                            thumbnailpath = SharepointInformation.UploadImage(SPContext.Current.Web.Url,
                                fullSizeImgStream,
                                names[Field.Title],
                                "",
                                filename,
                                SPContext.Current.Web);
                            // Image folder URL with a trailing '/': a parent web "/sites/a" and
                            // root folder "Pics" give "/sites/a/Pics/", which the Value getter
                            // joins with the file name.
                            httppath = SPContext.Current.Web.Lists[names[Field.Title]].ParentWebUrl.TrimEnd('/') + "/" +
                                       SPContext.Current.Web.Lists[names[Field.Title]].RootFolder.Url +
                                       "/";
                        }
                        else
                            throw new InvalidOperationException("Go to List Settings - Enhanced Image Settings");
                    }
                }
            }
            catch (Exception)
            {
                // A file that could not be stored leaves the value as it was.
                hasfile = false;
            }
        }
    }
}
