<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetUserProject" %>
