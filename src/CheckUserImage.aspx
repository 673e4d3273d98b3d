<%@ Page Language="C#" AutoEventWireup="true" Inherits="CheckUserImage" %>
