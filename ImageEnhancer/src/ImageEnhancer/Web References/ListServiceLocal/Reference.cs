/*
 * SOAP client for the host's Lists web service, addressed by a settings value. GetListCollection
 * sends a request with no arguments and returns the first result as an XmlNode that describes the
 * lists.
 */
namespace ImageEnhancer.ListServiceLocal {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml;
    
    
    [System.Web.Services.WebServiceBindingAttribute(Name="ListsSoap", Namespace="http://schemas.microsoft.com/sharepoint/soap/")]
    public partial class Lists : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public Lists() {
            this.Url = global::ImageEnhancer.Properties.Settings.Default.ImageEnhancer_ListServiceLocal_Lists;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/sharepoint/soap/GetListCollection", RequestNamespace="http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace="http://schemas.microsoft.com/sharepoint/soap/")]
        public System.Xml.XmlNode GetListCollection() {
            // The request has no parameters, and results[0] holds the single returned node.
            object[] results = this.Invoke("GetListCollection", new object[0]);
            return ((System.Xml.XmlNode)(results[0]));
        }
    }
}
