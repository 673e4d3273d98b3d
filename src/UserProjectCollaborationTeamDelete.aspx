<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectCollaborationTeamDelete" %>
