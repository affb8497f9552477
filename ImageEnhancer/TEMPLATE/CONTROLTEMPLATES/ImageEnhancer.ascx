<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:RenderingTemplate ID="CustomFieldRendering" runat="server">
  <Template>
    <asp:FileUpload ID="flUpload" runat="server" />
    <asp:Label ID="lblMessage" runat="server" /><asp:Label ID="lblMessage2" runat="server" /><asp:Label ID="lblMessage3" runat="server" />
    <asp:Image ID="ImgThumb" runat="server" />
    <asp:Button ID="btnDelete" runat="server" Text="Delete" />
    <asp:TextBox ID="txtValue" runat="server" Visible="false" />
  </Template>
</SharePoint:RenderingTemplate>
