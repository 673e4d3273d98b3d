<%@ Page Language="C#" AutoEventWireup="true" Inherits="KeyGeneration" %>
<!DOCTYPE html>
<html>
<head><title>Key generation</title></head>
<body>
  <form id="Form1" runat="server">
    <asp:Label ID="Label1" runat="server" Text="Make a new encryption key" /><br />
    <asp:Label ID="ModuleName" runat="server" Text="Module name" />
    <asp:TextBox ID="ModuleNameValue" runat="server" OnTextChanged="ModuleNameValue_TextChanged" /><br />
    <asp:Label ID="ModuleSet" runat="server" Text="Module set" />
    <asp:TextBox ID="ModuleSetValue" runat="server" /><br />
    <input id="Submit" type="submit" value="Submit" runat="server" onserverclick="Submit_ServerClick" /><br />
    <asp:TextBox ID="scrambledKeys" runat="server" TextMode="MultiLine" Columns="100" Rows="3" />
  </form>
</body>
</html>
