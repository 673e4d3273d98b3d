<%@ Page Language="C#" AutoEventWireup="true" Inherits="MDSUploadServerResource" %>
