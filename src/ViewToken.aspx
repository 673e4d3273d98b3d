<%@ Page Language="C#" AutoEventWireup="true" Inherits="ViewToken" %>
<!DOCTYPE html>
<html>
<head><title>View token</title></head>
<body>
  <form id="Form1" runat="server">
    <asp:Label ID="Label1" runat="server" Text="Encrypted token" /><br />
    <asp:TextBox ID="scrambledKeys" runat="server" TextMode="MultiLine" Columns="100" Rows="3" /><br />
    <input id="Submit" type="submit" value="Submit" runat="server" onserverclick="Submit_ServerClick" /><br />
    <asp:TextBox ID="clearKeys" runat="server" TextMode="MultiLine" Columns="100" Rows="6" />
  </form>
</body>
</html>
