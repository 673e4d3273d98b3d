<%@ Page Language="C#" AutoEventWireup="true" Inherits="MDSTypeLayouts" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
