<%@ Page Language="C#" AutoEventWireup="true" Inherits="ServerImport.UserProjectShareList" %>
