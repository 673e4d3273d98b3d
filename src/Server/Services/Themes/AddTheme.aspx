<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Services.Themes.AddTheme" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
