<%@ Page Language="C#" AutoEventWireup="true" Inherits="Theme" %>
