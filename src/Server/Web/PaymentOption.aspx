<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.PaymentOption" %>
<!DOCTYPE html>
<html>
<head><title>Payment option</title></head>
<body>
  <form id="PaymentForm" runat="server">
    <input type="text" id="cardNumber" runat="server" />
    <select id="expiresMonth" runat="server"><option value="1">01</option><option value="2">02</option><option value="3">03</option><option value="4">04</option><option value="5">05</option><option value="6">06</option><option value="7">07</option><option value="8">08</option><option value="9">09</option><option value="10">10</option><option value="11">11</option><option value="12">12</option></select>
    <select id="expiresYear" runat="server"></select>
    <div id="cardDisclaimerDiv" runat="server"><span id="cardDisclaimer" runat="server">Your card is charged when you order.</span></div>
    <div id="btnOKDiv" runat="server"><img id="btnOK" runat="server" src="images/ok.jpg" alt="OK" /></div>
    <div id="btnBackDiv" runat="server"><img id="btnBack" runat="server" src="images/back.jpg" alt="Back" /></div>
  </form>
</body>
</html>
