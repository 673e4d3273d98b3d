<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.ErrorPage" %>
<!DOCTYPE html>
<html>
<head><title>Error</title></head>
<body>
  <form id="form1" runat="server">
    <asp:Panel ID="Panel_Body" runat="server">
      <asp:Panel ID="Panel_ProblemMessage" runat="server">We are sorry, there was a problem with your request.</asp:Panel>
      <asp:Panel ID="Panel_ErrorMessage" runat="server" />
    </asp:Panel>
  </form>
</body>
</html>
