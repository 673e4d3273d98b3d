<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetUserImages" %>
