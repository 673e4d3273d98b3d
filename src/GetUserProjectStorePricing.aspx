<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetUserProjectStorePricing" %>
