/*
 * Integration tests that drive the running site through its HTTP forms and then read store.xml
 * from disk to check what was saved. xUnit makes a new instance for each test, so the constructor
 * restores the seed store every time, and parallel runs are turned off because all tests share
 * that one file and site. Get keeps the body of the page it fetched. Post replays that page's
 * hidden fields as multipart data, the way a browser posts the same form back, so a Post needs the
 * form to have been fetched first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs, through HTTP against the site that ./run test started, each on a fresh copy of the seed store.
public class Jobs
{
    /// <summary>
    /// List IDs from the seed store, in the brace form that both the URLs and the store use.
    /// </summary>
    const string Announcements = "{6f1a3e52-0c4d-4b8e-9a51-3d2c7b104001}", Products = "{6f1a3e52-0c4d-4b8e-9a51-3d2c7b100001}", Contacts = "{6f1a3e52-0c4d-4b8e-9a51-3d2c7b100002}";
    const string Warning = "Announcements can not be deleted from this list", CatValue = "/PICTURES/CAT.PNG,/PICTURES/_T/CAT_PNG.JPG";
    /// <summary>
    /// Both come from the environment the run sets up: the site's base URL and the folder that
    /// holds its store.xml.
    /// </summary>
    static readonly string Url = Environment.GetEnvironmentVariable("SP_URL"), Site = Environment.GetEnvironmentVariable("SP_SITE");
    /// <summary>
    /// Redirects are not followed, so a test can assert 302 Found and read the Location header of a
    /// save.
    /// </summary>
    readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };
    /// <summary>
    /// The body of the last Get or Post; Post reads its hidden inputs from here.
    /// </summary>
    string page;

    public Jobs()
    {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.xml"), Path.Combine(Site, "store.xml"), true);
    }

    string Get(string url) => page = client.GetStringAsync(url).Result;

    // Posts the last page's form back with its hidden fields and these values; a byte[] is a file.
    HttpResponseMessage Post(string url, params (string name, object value)[] values)
    {
        var form = new MultipartFormDataContent();
        // This matches only hidden inputs whose attributes come in the order type, name, id,
        // value; each value is HTML-decoded before it is posted again.
        foreach (Match hidden in Regex.Matches(page, "type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
            form.Add(new StringContent(WebUtility.HtmlDecode(hidden.Groups[2].Value)), "\"" + hidden.Groups[1].Value + "\"");
        foreach (var (name, value) in values)
        {
            // Every file part is sent under the name cat.png, which CatValue and the thumbnail
            // URLs in the asserts rely on.
            if (value is byte[] file)
                form.Add(new ByteArrayContent(file), "\"" + name + "\"", "cat.png");
            else
                form.Add(new StringContent((string)value), "\"" + name + "\"");
        }
        // The response body replaces page. A second Post can therefore follow straight after one
        // that drew the form again, as Delete does, but not after a redirect, whose body has no
        // form.
        HttpResponseMessage response = client.PostAsync(url, form).Result;
        page = response.Content.ReadAsStringAsync().Result;
        return response;
    }

    static XmlElement List(string id)
    {
        var store = new XmlDocument();
        store.Load(Path.Combine(Site, "store.xml"));
        // The store is read from disk on each call, so it shows what the site has written; the
        // result is null when no list has the ID.
        return (XmlElement)store.SelectSingleNode("/Web/List[@ID='" + id + "']");
    }

    /// <summary>
    /// The image column's stored value on item 1 of the Products list.
    /// </summary>
    static string CatItemValue() => ((XmlElement)List(Products).SelectSingleNode("Item[@ID='1']")).GetAttribute("Product_x0020_Image");

    /// <summary>
    /// A blank 40 by 30 bitmap saved as PNG: a valid image that the upload's thumbnail code can
    /// open.
    /// </summary>
    static byte[] Png()
    {
        using (var bitmap = new Bitmap(40, 30))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }

    // Associates the library and saves the file as cat.png through the Products new form; returns the first item's edit form.
    string SaveCat(string library = "Pictures", byte[] file = null)
    {
        // Sets the library on the Products image columns in-process, without going through the
        // settings page.
        SharepointInformation.ListChangeProperty(Url, Products, "ImageEnhancerCustomField", "CustomImageStorage", library);
        string url = "/_layouts/listform.aspx?List=" + Products;
        Get(url);
        // A successful save answers with a 302. The file field's name carries the image control's
        // naming prefix, Product_x0020_Image$.
        Assert.Equal(HttpStatusCode.Found, Post(url, ("Title", "Cat"), ("Product_x0020_Image$flUpload", file ?? Png()), ("save", "Save")).StatusCode);
        return url + "&ID=1";
    }

    [Fact]
    public void NewAnnouncementRedirectsToListSettingsOrToSourceOnTheSiteAndAddsNothing()
    {
        // Each pair is a Source value and the Location expected for it. An empty Source falls back
        // to listedit.aspx, a path on the site is kept, and the protocol-relative //example.com/
        // fails CheckUrl and falls back as well.
        foreach (var (source, target) in new[] { ("", "/_layouts/listedit.aspx"), ("/_layouts/listedit.aspx?List=x", "/_layouts/listedit.aspx?List=x"), ("//example.com/", "/_layouts/listedit.aspx") })
        {
            string url = "/_layouts/listform.aspx?List=" + Announcements + "&Source=" + Uri.EscapeDataString(source);
            Get(url);
            Assert.Equal(target, Post(url, ("Title", "New"), ("save", "Save")).Headers.Location.OriginalString);
        }
        Assert.Equal(2, List(Announcements).SelectNodes("Item").Count);
    }

    [Fact]
    public void EditedAnnouncementIsSavedAndShowsTheWarning()
    {
        string url = "/_layouts/listform.aspx?List=" + Announcements + "&ID=1";
        Get(url);
        // ListForm writes the update before it fires ItemUpdated, so the warning shows while the
        // change stays in the store.
        Post(url, ("Title", "Changed"), ("save", "Save"));
        Assert.Contains(Warning, page);
        Assert.Equal("Changed", ((XmlElement)List(Announcements).SelectSingleNode("Item[@ID='1']")).GetAttribute("Title"));
    }

    [Fact]
    public void AttachmentToAnAnnouncementIsRefusedAndNotStored()
    {
        string url = "/_layouts/listform.aspx?List=" + Announcements + "&ID=2";
        Get(url);
        // The attachment event is cancelled, so Save skips the SaveAs and creates no Attachments
        // folder.
        Post(url, ("attachment", Png()), ("save", "Save"));
        Assert.Contains(Warning, page);
        Assert.False(Directory.Exists(Path.Combine(Site, "Lists", "Announcements", "Attachments")));
    }

    [Fact]
    public void ImageColumnAddedOnListSettingsTurnsAttachmentsOff()
    {
        string url = "/_layouts/listedit.aspx?List=" + Contacts;
        Get(url);
        // Field type names come from the deployed fldtypes_*.xml files. The space in the name
        // becomes _x0020_ in the internal name checked below.
        Post(url, ("name", "Photo Shot"), ("type", "ImageEnhancerCustomField"), ("add", "Add"));
        XmlElement list = List(Contacts);
        Assert.Equal("ImageEnhancerCustomField", ((XmlElement)list.SelectSingleNode("Fields/Field[@Name='Photo_x0020_Shot']")).GetAttribute("Type"));
        // FALSE is written by the image field's OnAdded, which AddColumn calls after adding the
        // field.
        Assert.Equal("FALSE", list.GetAttribute("EnableAttachments"));
    }

    [Fact]
    public void PictureLibraryChosenOnListSettingsIsStoredPreselectedAndEnablesTheUpload()
    {
        Get("/_layouts/listedit.aspx?List=" + Products);
        // The link comes from the deployed CustomAction for list settings, with {ListId} filled
        // in; the href is HTML-decoded before it is used.
        string settings = WebUtility.HtmlDecode(Regex.Match(page, "href=\"([^\"]+)\">Enhanced Image Picture Library<").Groups[1].Value);
        Get(settings);
        // The radio labels are library titles, decoded so that the apostrophe in Team's Photos
        // compares equal.
        Assert.Equal(new[] { "Pictures", "Team's Photos" }, Regex.Matches(page, "<label for=\"\\w+\">([^<]*)<").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)));
        Assert.Equal(HttpStatusCode.Found, Post(settings, ("lstLibraries", "Pictures"), ("btnOK", "OK")).StatusCode);
        Assert.Equal("Pictures", ((XmlElement)List(Products).SelectSingleNode("Fields/Field[@Name='Product_x0020_Image']")).GetAttribute("CustomImageStorage"));
        // Reloading the page shows the stored library selected, through the QueryCustType lookup
        // in Page_Load.
        Assert.Contains("value=\"Pictures\" checked=\"checked\"", Get(settings));
        // With a library set, the upload control is no longer drawn disabled.
        Assert.DoesNotContain("disabled=\"disabled\"", Get("/_layouts/listform.aspx?List=" + Products));
    }

    [Fact]
    public void NewProductFormWithoutLibraryDisablesTheUploadAndSaysWhereToChooseOne()
    {
        Get("/_layouts/listform.aspx?List=" + Products);
        Assert.Contains("name=\"Product_x0020_Image$flUpload\" disabled=\"disabled\"", page);
        // With no library, three red bold messages appear, and they name the settings path.
        Assert.Equal(3, Regex.Matches(page, "style=\"color:Red;font-weight:bold;[^\"]*\">[^<]+<").Count);
        Assert.Contains("'List Settings - General Settings - Enhanced Image Picture Library' ", page);
    }

    [Fact]
    public void ImageSavedOnTheNewFormIsStoredWithItsThumbnail()
    {
        SaveCat();
        // The value is the image URL and the thumbnail URL joined by a comma. The thumbnail is
        // fetched in upper case, which Application_BeginRequest resolves to the stored _t file.
        Assert.Equal(CatValue, CatItemValue());
        Assert.True(File.Exists(Path.Combine(Site, "Pictures", "cat.png")));
        Assert.Equal("image/jpeg", client.GetAsync("/PICTURES/_T/CAT_PNG.JPG").Result.Content.Headers.ContentType.MediaType);
    }

    [Fact]
    public void ImageThatCannotBeStoredLeavesNoValue()
    {
        // One save names a library that is not among those listed, and the other sends bytes that
        // are not an image; both items end up with an empty value.
        SaveCat("Old Photos");
        SaveCat("Pictures", new byte[] { 1, 2, 3 });
        Assert.Equal(new[] { "", "" }, List(Products).SelectNodes("Item/@Product_x0020_Image").Cast<XmlNode>().Select(a => a.Value));
    }

    [Fact]
    public void EditFormShowsTheThumbnailKeepsTheValueOnSaveAndDeleteEmptiesIt()
    {
        string url = SaveCat();
        Assert.Contains("src=\"/PICTURES/_T/CAT_PNG.JPG\"", Get(url));
        // Saving the edit form without a new file keeps the value. Delete draws the form again,
        // and the following Save then writes the empty value.
        Post(url, ("save", "Save"));
        Assert.Equal(CatValue, CatItemValue());
        Get(url);
        Post(url, ("Product_x0020_Image$btnDelete", "Delete"));
        Post(url, ("save", "Save"));
        Assert.Equal("", CatItemValue());
    }
}
