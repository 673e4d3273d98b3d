<%@ Application Language="C#" Inherits="Server.Global" %>
