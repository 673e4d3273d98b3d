<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Services.Layouts.UpdateTypeLayoutStatus" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
