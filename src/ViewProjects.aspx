<%@ Page Language="C#" AutoEventWireup="true" Inherits="ViewProjects" %>
<!DOCTYPE html>
<html>
<body>
  <form id="Form1" runat="server">
    <asp:Label ID="Label1" runat="server" />
    <asp:DataGrid ID="userProjects" runat="server" AutoGenerateColumns="false" OnItemCommand="userProjects_Command" OnSelectedIndexChanged="userProjects_SelectedIndexChanged">
      <Columns>
        <asp:BoundColumn DataField="userprojectpk" HeaderText="Project" />
        <asp:BoundColumn DataField="name" HeaderText="Name" />
        <asp:BoundColumn DataField="clientid" HeaderText="Client ID" />
        <asp:BoundColumn DataField="versions" HeaderText="Versions" />
        <asp:BoundColumn DataField="modified" HeaderText="Modified" />
        <asp:ButtonColumn Text="Edit" CommandName="Edit" />
      </Columns>
    </asp:DataGrid>
  </form>
</body>
</html>
