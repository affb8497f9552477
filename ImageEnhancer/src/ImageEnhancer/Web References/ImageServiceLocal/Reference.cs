/*
 * SOAP client for the host's Imaging web service. The constructor takes the endpoint address from
 * the project's settings. Upload sends a library name, folder, file bytes, file name and overwrite
 * flag as one document-style call, and returns the XML node that the service answers with.
 */
namespace ImageEnhancer.ImageServiceLocal {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml;
    
    
    [System.Web.Services.WebServiceBindingAttribute(Name="ImagingSoap", Namespace="http://schemas.microsoft.com/sharepoint/soap/")]
    public partial class Imaging : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public Imaging() {
            this.Url = global::ImageEnhancer.Properties.Settings.Default.ImageEnhancer_ImageServiceLocal_Imaging;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/sharepoint/soap/Upload", RequestNamespace="http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace="http://schemas.microsoft.com/sharepoint/soap/")]
        public System.Xml.XmlNode Upload(string strListName, string strFolder, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] bytes, string fileName, bool fOverWriteIfExist) {
            // Invoke serializes the arguments by position, so they must keep the order of the
            // service's parameters; the bytes travel as base64, as the parameter's attribute says.
            object[] results = this.Invoke("Upload", new object[] {
                        strListName,
                        strFolder,
                        bytes,
                        fileName,
                        fOverWriteIfExist});
            return ((System.Xml.XmlNode)(results[0]));
        }
    }
}
