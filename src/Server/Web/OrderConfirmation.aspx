<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.OrderConfirmation" %>
<!DOCTYPE html>
<html>
<head><title>Order confirmation</title>
<script type="text/javascript"><asp:Literal ID="orderRevenue" runat="server" /><asp:Literal ID="isFirstOrderForCustomer" runat="server" /></script>
</head>
<body id="Body" runat="server">
  <asp:Panel ID="Panel_ThankYou" runat="server">Thank you for your order. Order number: <asp:Label ID="Label_TrackingNumber" runat="server" /></asp:Panel>
  <asp:Label ID="Label_CartItemsColumn" runat="server" Text="Items" /> <asp:Label ID="Label_QuantityColumn" runat="server" Text="Quantity" />
  <asp:Label ID="Label_ItemTotalColumn" runat="server" Text="Total" />
  <asp:Label ID="Label_Recipients" runat="server" />
  <asp:Label ID="Label_UpTo20" runat="server" /> <asp:Label ID="Label_AdditionalPages" runat="server" /> <asp:Label ID="Label_ClothBoundAlbum" runat="server" />
  <table>
    <tr><td><asp:Label ID="Label6" runat="server" Text="Subtotal" /></td><td><asp:Label ID="Label_TotalSub" runat="server" /></td></tr>
    <tr><td><asp:Label ID="Label7" runat="server" Text="Shipping" /></td><td><asp:Label ID="Label_TotalShipping" runat="server" /></td></tr>
    <tr><td><asp:Label ID="Label_Tax" runat="server" Text="Tax" /></td><td><asp:Label ID="Label_TotalTax" runat="server" /></td></tr>
    <tr><td><asp:Label ID="Label8" runat="server" Text="Discount" /></td><td><asp:Label ID="Label_CouponDiscount" runat="server" /></td></tr>
    <tr><td><asp:Label ID="Label9" runat="server" Text="Gift cards" /></td><td><asp:Label ID="Label_Giftcards" runat="server" /></td></tr>
    <tr><td>Total</td><td><asp:Label ID="Label_TotalOrder" runat="server" /></td></tr>
  </table>
  <asp:Panel ID="Panel_PaymentMethod" runat="server">Bill to: <asp:Panel ID="Panel_BillToValue" runat="server" /> Card: <asp:Panel ID="Panel_CCInfo" runat="server" /></asp:Panel>
  <asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="http://www.vellevan.example/">Vellevan</asp:HyperLink>
</body>
</html>
