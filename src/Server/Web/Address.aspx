<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.Address" %>
<!DOCTYPE html>
<html>
<head><title>Address</title></head>
<body>
  <form id="AddressForm" runat="server">
    <h2 id="lblSubHeading" runat="server"></h2>
    <p id="lblSubHeadingMessage" runat="server"></p>
    <asp:Label ID="lblPreferredShipping" runat="server" /> <asp:DropDownList ID="ddlShipMethod" runat="server" />
    <asp:TextBox ID="txtLabel" runat="server" />
    <input type="hidden" id="labelID" runat="server" />
    <select id="Ecom_ShipTo_Postal_Name_Prefix" runat="server"><option value=""></option><option value="Mr.">Mr.</option><option value="Mrs.">Mrs.</option><option value="Ms.">Ms.</option><option value="Dr.">Dr.</option></select>
    <asp:TextBox ID="Ecom_ShipTo_Postal_Name_First" runat="server" />
    <asp:TextBox ID="Ecom_ShipTo_Postal_Name_Last" runat="server" />
    <asp:TextBox ID="Ecom_ShipTo_Postal_Street_Line1" runat="server" />
    <asp:TextBox ID="Ecom_ShipTo_Postal_Street_Line2" runat="server" />
    <asp:TextBox ID="Ecom_ShipTo_Postal_City" runat="server" />
    <asp:DropDownList ID="ddlCountry" runat="server" />
    <div id="Ecom_ShipTo_Postal_StateProvDiv" runat="server"><asp:DropDownList ID="Ecom_ShipTo_Postal_StateProv" runat="server" OnSelectedIndexChanged="Ecom_ShipTo_Postal_StateProv_SelectedIndexChanged" /></div>
    <div id="Ecom_ShipTo_Postal_StateProvTextDiv" runat="server"><asp:TextBox ID="Ecom_ShipTo_Postal_StateProvText" runat="server" /></div>
    <asp:TextBox ID="Ecom_ShipTo_Postal_PostalCode" runat="server" />
    <asp:TextBox ID="Ecom_ShipTo_Telecom_Phone_Number" runat="server" />
    <asp:CheckBox ID="chkboxDefaultAddress" runat="server" Text="Make this my default address" />
    <asp:CheckBox ID="checkBillingShipping" runat="server" />
    <div id="paymentInfoDiv" runat="server">
      <span id="lblCCHeading" runat="server">Payment</span>
      <input type="text" id="cardNumber" runat="server" />
      <input type="text" id="cardSecurityCode" runat="server" />
      <select id="expiresMonth" runat="server"><option value="1">01</option><option value="2">02</option><option value="3">03</option><option value="4">04</option><option value="5">05</option><option value="6">06</option><option value="7">07</option><option value="8">08</option><option value="9">09</option><option value="10">10</option><option value="11">11</option><option value="12">12</option></select>
      <select id="expiresYear" runat="server"></select>
    </div>
    <div id="cardDisclaimerDiv" runat="server"><span id="cardDisclaimer" runat="server">Your card is charged when you order.</span></div>
    <div id="btnOKDiv" runat="server"><img id="btnOK" runat="server" src="images/ok.jpg" alt="OK" /></div>
    <div id="btnBackDiv" runat="server"><img id="btnBack" runat="server" src="images/back.jpg" alt="Back" /></div>
    <img id="btnDelete" runat="server" src="images/delete.jpg" alt="Delete" />
    <asp:Image ID="Image3" runat="server" /><asp:Image ID="Image4" runat="server" /><asp:Image ID="Image5" runat="server" />
  </form>
</body>
</html>
