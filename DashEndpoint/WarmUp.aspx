<%@ Page Language="C#" Inherits="DashEndpoint.WarmUp" %>
