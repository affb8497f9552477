/*
 * Helpers over a SharePoint site for the image field: list lookups through the Lists web service,
 * reading and writing a custom attribute on the schemas of a list's image fields, and uploading a
 * picture through the Imaging web service. QueryCustType reports, for each image field, the value
 * of the requested schema attribute; the field control reads the picture library name from it to
 * pick the upload target. UploadImage sends the bytes, then builds the thumbnail URL from the
 * folder part of the URL that GetPictureUrl gives for the library's last item. RunXPathQuery
 * supplies the namespace prefixes for queries on the service XML.
 */
using System;
using System.Collections.Specialized;
using System.Xml;
using System.Text;
using Microsoft.SharePoint;
using System.Net;
using Microsoft.SharePoint.Utilities;
using System.IO;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;

public class SharepointInformation
{
    public SharepointInformation()
    {

    }

    public static XmlDocument GetListColletionXML(string Url, int ServerTemplate)
    {
        ImageEnhancer.ListServiceLocal.Lists listsService = new ImageEnhancer.ListServiceLocal.Lists();

        // Pass the web services the default user credentials.
        listsService.Credentials = System.Net.CredentialCache.DefaultCredentials;
        listsService.Url = Url + "/_vti_bin/lists.asmx";

        XmlNode listNode = listsService.GetListCollection();

        // ServerTemplate is compared as text, so 5 becomes [@ServerTemplate='5']; the sp prefix is
        // bound in RunXPathQuery.
        XmlNodeList nodes = SharepointInformation.RunXPathQuery(listNode, "//sp:List[@ServerTemplate='" + ServerTemplate + "']");
        string xml = "<Lists>";
        foreach (XmlNode ln in nodes)
        {
            // Each match becomes an element named Picutres with Title and ID attributes; only the
            // title is escaped before it goes between the quotes.
            xml += "<Picutres Title='" + System.Security.SecurityElement.Escape(ln.Attributes["Title"].Value) + "' ID='" + ln.Attributes["ID"].Value + "' />";

        }
        xml += "</Lists>";

        XmlDocument returnresults = new XmlDocument();
        // When nothing matched, the result is an empty Lists element.
        returnresults.LoadXml(xml);
        return returnresults;
    }

    public static XmlNodeList RunXPathQuery(XmlNode XmlNodeToQuery, string XPathQuery)
    {
        XmlDocument xmlDoc = new XmlDocument();
        // The node is copied into a document of its own, so queries starting with // search only
        // that copy, and changes to the results do not touch the input.
        xmlDoc.LoadXml(XmlNodeToQuery.OuterXml);
        XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);

        namespaceManager.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");
        namespaceManager.AddNamespace("z", "#RowsetSchema");
        namespaceManager.AddNamespace("y", "http://schemas.microsoft.com/sharepoint/soap/ois/");
        namespaceManager.AddNamespace("w", "http://schemas.microsoft.com/WebPart/v2");
        // Queries must use these prefixes for namespaced elements; unprefixed names, as in
        // "//Fields/Field", match only elements in no namespace.
        namespaceManager.AddNamespace("d", "http://schemas.microsoft.com/sharepoint/soap/directory/"); return xmlDoc.SelectNodes(XPathQuery, namespaceManager);
    }
    /// <summary>
    /// Writes PictureLibrarytoAim into the named attribute of the schema of every field on the list
    /// whose runtime type name equals CustomFieldName. The attribute is created when it is missing.
    /// Schema errors reach the caller.
    /// </summary>
    public static void ListChangeProperty(string SiteUrl, string CurrentListId, string CustomFieldName, string AttributeName, string PictureLibrarytoAim)
    {
        using (SPSite site = new SPSite(SiteUrl))
        {
            using (SPWeb web = site.OpenWeb())
            {

                // A list ID written as "{guid}" is reduced to the bare GUID text; text that is not
                // a GUID makes the Guid constructor throw.
                string guidname = CurrentListId.Replace('{', ' ').Trim();
                guidname = guidname.Replace('}', ' ').Trim();
                Guid listId = new Guid(guidname);
                SPList list = web.Lists[listId];
                try
                {
                    foreach (SPField field in list.Fields)
                    {
                        // Matches the field's .NET class name, not the Type attribute of its
                        // schema, so CustomFieldName must be a class name.
                        if (field.GetType().Name.Equals(CustomFieldName))
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(field.SchemaXml);
                            // Works on the schema's root Field element: an existing attribute is
                            // overwritten, otherwise one is appended. Each matching field's schema
                            // is written back as soon as it changes.
                            if (doc.FirstChild.Attributes.GetNamedItem(AttributeName) != null)
                            {
                                doc.FirstChild.Attributes[AttributeName].Value = PictureLibrarytoAim;
                                field.SchemaXml = doc.InnerXml;
                            }
                            else
                            {
                                // Create a new attribute.
                                XmlAttribute attr = doc.CreateAttribute(AttributeName);
                                attr.InnerText = PictureLibrarytoAim;
                                doc.FirstChild.Attributes.Append(attr);
                                field.SchemaXml = doc.InnerXml;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
        }
    }
    public static NameValueCollection QueryCustType(string siteurl, string listname, string Attribute)
    {
        NameValueCollection values = new NameValueCollection();
        // Set first, so it is the collection's first entry: callers read names[0] and get "True"
        // once any image field yields a value.
        values["0"] = bool.FalseString;
        try
        {

            using (SPSite site = new SPSite(siteurl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // The list is found by title; a title with no list throws, and the catch below
                    // returns the collection with "0" still "False".
                    SPList list = web.Lists[listname];

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(list.Fields.SchemaXml);

                    // Only fields whose schema Type is ImageEnhancerCustomField are read; "NODES"
                    // records that at least one exists.
                    XmlNodeList nodes = RunXPathQuery(doc, "//Fields/Field[@Type='ImageEnhancerCustomField']");
                    foreach (XmlNode field in nodes)
                    {
                        values["NODES"] = bool.TrueString;
                        // Both tests look at the field's whole XML text, not at particular
                        // attributes. If the attribute named by Attribute is missing, its indexer
                        // gives null, reading Value throws, and the catch returns the entries
                        // gathered so far.
                        if (field.OuterXml.Contains("CustomImageStorage") && field.OuterXml.Contains("Name"))
                        {
                            // The key is the decoded internal name: a field "Product_x0020_Image"
                            // whose requested attribute is "Pics" adds "Product Image" = "Pics".
                            values[DecodeEscapeChars(field.Attributes["Name"].Value)] = field.Attributes[Attribute].Value;
                            values["0"] = bool.TrueString;

                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return values;
        }
        return values;
    }  
    
    public static string DecodeEscapeChars(string escaped)
    {
        try
        {
            if (escaped.Contains("_"))
            {
                // Only the first underscore is examined: the seven characters starting there name
                // the code, and every occurrence of that one code is replaced. "A_x0020_B_x0020_C"
                // becomes "A B C", but "A_x0020_B_x0026_C" keeps its "_x0026_".
                switch (escaped.Substring(escaped.IndexOf('_'), 7))
                {
                    case "_x0020_":
                        escaped = escaped.Replace("_x0020_", " ");
                        break;
                    case "_x0026_":
                        escaped = escaped.Replace("_x0026_", "&");
                        break;
                    case "_x0027_":
                        escaped = escaped.Replace("_x0027_", "'");
                        break;
                    case "_x002d_":
                        escaped = escaped.Replace("_x002d_", "-");
                        break;
                    case "_x005f_":
                        escaped = escaped.Replace("_x005f_", "_");
                        break;
                    case "_x007b_":
                        escaped = escaped.Replace("_x007b_", "{");
                        break;
                    case "_x007d_":
                        escaped = escaped.Replace("_x007d_", "}");
                        break;
                }
            }
        }
        catch (Exception ex)
        {
        }

        // When fewer than seven characters start at the first underscore, as in "Due_Date",
        // Substring throws and the input comes back unchanged; an unlisted code is also left as it
        // is.
        return escaped;
    }

    /// <summary>
    /// Same lookup as the title overload, but the list is found by ID and keys stay undecoded, e.g.
    /// "Product_x0020_Image".
    /// </summary>
    public static NameValueCollection QueryCustType(string siteurl, Guid listId, string Attribute)
    {
        NameValueCollection values = new NameValueCollection();
        values["0"] = bool.FalseString;
        try
        {

            using (SPSite site = new SPSite(siteurl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists[listId];

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(list.Fields.SchemaXml);

                    XmlNodeList nodes = RunXPathQuery(doc, "//Fields/Field[@Type='ImageEnhancerCustomField']");
                    foreach (XmlNode field in nodes)
                    {
                        values["NODES"] = bool.TrueString;
                        if (field.OuterXml.Contains("CustomImageStorage") && field.OuterXml.Contains("Name"))
                        {
                            values[field.Attributes["Name"].Value] = field.Attributes[Attribute].Value;
                            values["0"] = bool.TrueString;

                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return values;
        }
        return values;
    }

    public static string UploadImage(string serviceurl, Stream fs, string picturelibrary, string folder, string filename, SPWeb web)
    {
        string thumbnail = null;
        try
        {
            if (serviceurl.Trim().EndsWith("/"))
                serviceurl += "_vti_bin/Imaging.asmx";
            else
                serviceurl += "/_vti_bin/Imaging.asmx";

            // The whole stream is read into one buffer sized by Length, so the stream must report
            // its length.
            byte[] content = new byte[fs.Length];
            fs.Read(content, 0, (int)fs.Length);

            {
                ImageEnhancer.ImageServiceLocal.Imaging imagingService = new ImageEnhancer.ImageServiceLocal.Imaging();
                imagingService.Url = serviceurl;

                // Pass the web services the default user credentials.
                imagingService.Credentials = System.Net.CredentialCache.DefaultCredentials;

                // Send the image to the webservice for upload
                try
                {
                    // Upload errors reach the caller. The last item in the library is taken to be
                    // the new upload.
                    imagingService.Upload(picturelibrary, folder, content, filename, true);
                }
                catch (Exception ex)
                {
                    throw;
                }

                // Get the thumbnail for displaying the resulting image
                thumbnail = GetPictureUrl(web.Lists[picturelibrary].Items[web.Lists[picturelibrary].Items.Count - 1], ImageSize.Thumbnail);
                // The imaging service names thumbnails "<name>_<ext>.jpg" in the "_t" folder. For
                // example, "cat.png" becomes "_t/cat_png.jpg", and "a.b.png" gives "a.b_png.jpg".
                filename = Path.GetFileNameWithoutExtension(filename) + Path.GetExtension(filename).Replace('.', '_');
                // Keeps everything up to and including the last '/', e.g. "/Pics/_t/"; the file
                // part comes from the uploaded name, not from the last item.
                thumbnail = thumbnail.Substring(0, thumbnail.LastIndexOf("/") + 1);
                // Encoded so that a name with spaces stays a valid URL; for "cat.png" the result
                // is "/Pics/_t/cat_png.jpg".
                thumbnail += SPEncode.UrlEncodeAsUrl(filename) + ".jpg";
            }
        }
        catch (Exception exc)
        {
            // Every failure above, the rethrown upload error included, leaves the method as this
            // exception, with the original kept as InnerException and the first 20 characters of
            // its text added to the message.
            throw new Exception("You dont have permissions to open/modify that picture, pick one with permissions" + exc.ToString().Substring(0, 20), exc);
        }
        return thumbnail;
    }

    public static string GetPictureUrl(SPListItem listItem, ImageSize imageSize)
    {
        StringBuilder builder = new StringBuilder();
        // The web URL loses its trailing '/', so the root web "/" adds nothing before the
        // separator: "/" and root folder "Pics" give "/Pics/", and "/sites/a" gives
        // "/sites/a/Pics/".
        builder.Append(SPEncode.UrlEncodeAsUrl(listItem.ParentList.ParentWebUrl.TrimEnd('/')));
        builder.Append('/');
        builder.Append(SPEncode.UrlEncodeAsUrl(listItem.ParentList.RootFolder.Url));
        builder.Append('/');

        string pictureFileName = listItem.File.Name;

        // The full size links straight to the stored file, e.g. "/sites/a/Pics/cat.png".
        if (imageSize == ImageSize.Full)
        {
            builder.Append(SPEncode.UrlEncodeAsUrl(pictureFileName));
        }
        else
        {
            // Retrieve the filenameprefex and filenamesuffex for the image.  We can skip this step when we are looking at a
            // full sized image because we can always link to that directly.
            string pictureName = Path.GetFileNameWithoutExtension(pictureFileName);
            string pictureFileExtension = Path.GetExtension(pictureFileName);

            // Build a path to the thumbnail by using the naming convention employed by the imaging webservice.
            string imageSizeSuffix = (imageSize == ImageSize.Thumbnail) ? "_t/" : "_w/";

            builder.Append(imageSizeSuffix);
            builder.Append(SPEncode.UrlEncodeAsUrl(pictureName));
            // The dot of the extension becomes '_' and every rendition is a .jpg: "cat.png" as
            // Thumbnail gives "/sites/a/Pics/_t/cat_png.jpg".
            builder.Append(SPEncode.UrlEncodeAsUrl(pictureFileExtension).Replace('.', '_'));
            builder.Append(".jpg");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Captures the various image sizes of a managed picture.
    /// </summary>
    public enum ImageSize
    {
        /// <summary>
        /// Represents the thumbnail version of a managed picture.
        /// </summary>
        Thumbnail,
        /// <summary>
        /// Represents the web size version of a managed picture.
        /// </summary>
        Large,
        /// <summary>
        /// Represents the full sized version of the managed picture.
        /// </summary>
        Full
    }
}
