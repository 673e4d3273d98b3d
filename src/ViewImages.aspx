<%@ Page Language="C#" AutoEventWireup="true" Inherits="ViewImages" %>
<!DOCTYPE html>
<html>
<head><title>Project images</title></head>
<body>
  <form id="form1" runat="server">
    <table><tr>
      <td valign="top"><asp:Panel ID="pnlThumbs" runat="server" /></td>
      <td valign="top"><asp:Image ID="imgMain" runat="server" /></td>
    </tr></table>
  </form>
</body>
</html>
