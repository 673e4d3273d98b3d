<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.ExportProjectAds" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
