<%@ Page Language="C#" AutoEventWireup="true" Inherits="WWWProduct" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
