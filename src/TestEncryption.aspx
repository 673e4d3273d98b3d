<%@ Page Language="C#" AutoEventWireup="true" Inherits="TestEncryption" %>
<!DOCTYPE html>
<html>
<head><title>Test encryption</title></head>
<body>
  <form id="Form1" runat="server">
    <asp:Label ID="Info" runat="server" Text="Encrypt or decrypt a text with a module's key" /><br />
    <asp:Label ID="ModuleName" runat="server" Text="Module name" />
    <asp:TextBox ID="ModuleNameValue" runat="server" OnTextChanged="ModuleNameValue_TextChanged" /><br />
    <asp:Label ID="ModuleSet" runat="server" Text="Module set" />
    <asp:TextBox ID="ModuleSetValue" runat="server" /><br />
    <asp:Label ID="ClearText" runat="server" Text="Text" />
    <asp:TextBox ID="Text2Process" runat="server" TextMode="MultiLine" Columns="100" Rows="3" /><br />
    <asp:CheckBox ID="Encrypt" runat="server" Text="Encrypt" /><br />
    <input id="Submit" type="submit" value="Submit" runat="server" onserverclick="Submit_ServerClick" /><br />
    <asp:Label ID="Label1" runat="server" Text="Result" />
    <asp:TextBox ID="scrambledText" runat="server" TextMode="MultiLine" Columns="100" Rows="3" OnTextChanged="scrambledText_TextChanged" />
    <asp:Label ID="Label2" runat="server" />
  </form>
</body>
</html>
