<%@ Page Language="C#" AutoEventWireup="true" Inherits="Section" %>
