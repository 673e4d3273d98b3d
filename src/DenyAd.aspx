<%@ Page Language="C#" AutoEventWireup="true" Inherits="DenyAd" %>
<!DOCTYPE html>
<html>
<body>
  <form id="form1" runat="server"></form>
</body>
</html>
