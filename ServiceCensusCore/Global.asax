<%@ Application Inherits="ServiceCensusCore.MvcApplication" Language="C#" %>
