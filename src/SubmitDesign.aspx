<%@ Page Language="C#" AutoEventWireup="true" Inherits="SubmitDesign" %>
