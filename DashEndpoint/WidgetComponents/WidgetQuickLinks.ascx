<%@ Control Language="C#" Inherits="DashEndpoint.WidgetComponents.WidgetQuickLinks" %>
<div class="widget" id="Widget<%: WidgetID %>" data-call="GetData?Provider=Census&amp;ProjectName=<%: Server.UrlEncode(ProjectName(WidgetQueryID)) %>&amp;QueryID=<%: WidgetQueryID %>" data-view="<%: WidgetViewID %>">
    <h3><%: WidgetTitle %></h3>
    <div class="widgetSubTitle"><%: WidgetSubTitle %></div>
    <div class="widgetBody"></div>
</div>
