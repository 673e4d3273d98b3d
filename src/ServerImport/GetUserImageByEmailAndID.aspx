<%@ Page Language="C#" AutoEventWireup="true" Inherits="ServerImport.GetUserImageByEmailAndID" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
