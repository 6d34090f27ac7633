<%@ Control Language="C#" Inherits="DashEndpoint.WidgetComponents.WidgetBar" %>
<div class="widget" id="Widget<%: WidgetID %>" data-call="GetCountGroupBy?Provider=Census&amp;ProjectName=<%: Server.UrlEncode(ProjectName(WidgetQueryID)) %>&amp;QueryID=<%: WidgetQueryID %>&amp;GroupByFieldID=<%: WidgetFieldID %>">
    <h3><%: WidgetTitle %></h3>
    <div class="widgetSubTitle"><%: WidgetSubTitle %></div>
    <div class="widgetBody"></div>
</div>
