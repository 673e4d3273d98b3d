<%@ Page Language="C#" AutoEventWireup="true" Inherits="AccountLogging" %>
