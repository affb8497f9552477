<%@ Page Language="C#" Inherits="ImageEnhancer.PictureLibrarySettings" %>
<html>
<body>
  <h1>Enhanced Image Picture Library</h1>
  <form runat="server">
    <p>Picture library that the image columns of this list upload into:</p>
    <asp:RadioButtonList ID="lstLibraries" runat="server" />
    <asp:Button ID="btnOK" runat="server" Text="OK" OnClick="btnOK_Click" />
  </form>
</body>
</html>
