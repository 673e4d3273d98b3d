<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Services.Themes.SortThemes" %>
