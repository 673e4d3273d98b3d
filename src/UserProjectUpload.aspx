<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectUpload" %>
