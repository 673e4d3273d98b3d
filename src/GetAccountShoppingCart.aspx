<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetAccountShoppingCart" %>
