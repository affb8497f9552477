/*
 * Unit tests that call the project's classes in-process, against a store.xml that the constructor
 * writes into the test binary folder. SP_SITE points there during each test, and Dispose restores
 * the value that the served site uses. The store holds one Products list with a text column and
 * two image columns, so the tests can see that a setting reaches each image column and that column
 * titles and internal names come back differently.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint;
using Xunit;

// The rules that the jobs rest on, through the project's classes on a store that the test writes.
public class Rules : IDisposable
{
    const string Url = "http://127.0.0.1:8080", ListId = "{6f1a3e52-0c4d-4b8e-9a51-3d2c7b100001}";
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    readonly string served = Environment.GetEnvironmentVariable("SP_SITE");

    public Rules()
    {
        // Points SP_SITE at the test folder, where the store below is written.
        Environment.SetEnvironmentVariable("SP_SITE", Folder);
        File.WriteAllText(Path.Combine(Folder, "store.xml"), "<Web><List ID='" + ListId + "' Title='Products' ServerTemplate='100' RootFolder='Lists/Products' EnableAttachments='TRUE'><Fields>" +
            "<Field Type='Text' Name='Title' DisplayName='Title' /><Field Type='ImageEnhancerCustomField' Name='Product_x0020_Image' DisplayName='Product Image' />" +
            "<Field Type='ImageEnhancerCustomField' Name='Back' DisplayName='Back' /></Fields></List></Web>");
    }

    public void Dispose() => Environment.SetEnvironmentVariable("SP_SITE", served);

    [Fact]
    public void ListChangePropertyWritesTheLibraryIntoEachImageColumnAndQueryCustTypeReadsItBack()
    {
        // Before any library is set, key "0" reads False.
        Assert.Equal(bool.FalseString, SharepointInformation.QueryCustType(Url, "Products", "CustomImageStorage")["0"]);

        SharepointInformation.ListChangeProperty(Url, ListId, "ImageEnhancerCustomField", "CustomImageStorage", "Pictures");

        var store = new XmlDocument();
        store.Load(Path.Combine(Folder, "store.xml"));
        Assert.Equal(new[] { "Product_x0020_Image", "Back" }, store.SelectNodes("//Field[@CustomImageStorage='Pictures']/@Name").Cast<XmlNode>().Select(n => n.Value));
        NameValueCollection byTitle = SharepointInformation.QueryCustType(Url, "Products", "CustomImageStorage");
        // Looked up by title, the keys are "0", "NODES", then each image column's display name;
        // looked up by ID (below), they are the internal names, each with the library as its
        // value.
        Assert.Equal(new[] { "0", "NODES", "Product Image", "Back" }, byTitle.AllKeys);
        Assert.Equal(new[] { bool.TrueString, bool.TrueString, "Pictures", "Pictures" }, byTitle.AllKeys.Select(k => byTitle[k]));
        NameValueCollection byId = SharepointInformation.QueryCustType(Url, new Guid(ListId), "CustomImageStorage");
        Assert.Equal(new[] { "0", "NODES", "Product_x0020_Image", "Back" }, byId.AllKeys);
        Assert.Equal("Pictures", byId["Product_x0020_Image"]);
    }

    [Fact]
    public void ImageColumnAddedWithoutARequestTurnsItsListsAttachmentsOff()
    {
        // OnAdded called with no request context still turns the list's attachments off.
        new ImageEnhancer.ImageEnhancerCustomField(new SPSite(Url).OpenWeb().Lists["Products"].Fields, "Back").OnAdded(SPAddFieldOptions.Default);
        Assert.False(new SPSite(Url).OpenWeb().Lists["Products"].EnableAttachments);
    }

    [Fact]
    public void ItemAddedCancelsWithTheWarning()
    {
        var properties = new SPItemEventProperties();
        // ItemAdded itself cancels the event and sets the announcements warning.
        new HandleAddItemsWarning.HandleAddItemsWarning().ItemAdded(properties);
        Assert.True(properties.Cancel);
        Assert.Equal("Announcements can not be deleted from this list", properties.ErrorMessage);
    }
}
