<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectShareHistory" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
