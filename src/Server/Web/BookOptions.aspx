<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.BookOptions" %>
<!DOCTYPE html>
<html>
<head><title>Book options</title></head>
<body>
  <form id="form1" runat="server">
    <img id="imageThumbnail" runat="server" alt="" />
    <select id="ddlStyle" runat="server"></select>
  </form>
</body>
</html>
