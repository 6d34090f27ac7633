<%@ Control Language="C#" Inherits="DashEndpoint.WidgetComponents.WidgetTotal" %>
<div class="widget" id="Widget<%: WidgetID %>" data-call="GetCount?provider=Census&amp;projectName=<%: Server.UrlEncode(ProjectName(WidgetQueryID)) %>&amp;queryID=<%: WidgetQueryID %>">
    <h3><%: WidgetTitle %></h3>
    <div class="widgetSubTitle"><%: WidgetSubTitle %></div>
    <div class="widgetBody"></div>
</div>
