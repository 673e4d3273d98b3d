<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetLayoutCategories" %>
