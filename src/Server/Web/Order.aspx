<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.Order" %>
<!DOCTYPE html>
<html>
<head><title>Order</title>
<script type="text/javascript">
<asp:Literal ID="picabucksBalance" runat="server" />
<asp:Literal ID="thumbnailURL" runat="server" />
<asp:Literal ID="defaultCover" runat="server" />
<asp:Literal ID="projectStyle" runat="server" />
<asp:Literal ID="orderOptions" runat="server" />
<asp:Literal ID="projectPages" runat="server" />
<asp:Literal ID="recipients" runat="server" />
</script>
</head>
<body><div id="order"></div></body>
</html>
