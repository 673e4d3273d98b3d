<%@ Page Language="C#" AutoEventWireup="true" Inherits="SubmitLayout" %>
