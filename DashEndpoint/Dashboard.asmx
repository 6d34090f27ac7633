<%@ WebService Language="C#" Class="DashEndpoint.Dashboard" %>
