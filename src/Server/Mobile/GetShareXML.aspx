<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Mobile.GetShareXML" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
