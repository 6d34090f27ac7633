<%@ Application Inherits="DashEndpoint.Global" Language="C#" %>
