<%@ Page Language="C#" AutoEventWireup="true" Inherits="LayoutCategories" %>
