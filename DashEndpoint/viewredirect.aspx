<%@ Page Language="C#" Inherits="DashEndpoint.viewredirect" %>
