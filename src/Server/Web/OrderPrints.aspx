<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.OrderPrints" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>Order prints</title>
<script type="text/javascript">
<asp:Literal ID="priberoBalance" runat="server" />
<asp:Literal ID="thumbnailURL" runat="server" />
<asp:Literal ID="defaultCover" runat="server" />
<asp:Literal ID="projectStyle" runat="server" />
<asp:Literal ID="orderOptions" runat="server" />
<asp:Literal ID="projectPages" runat="server" />
<asp:Literal ID="projectPagesXML" runat="server" />
<asp:Literal ID="recipients" runat="server" />
</script>
</head>
<body><span id="Label1" runat="server"></span></body>
</html>
