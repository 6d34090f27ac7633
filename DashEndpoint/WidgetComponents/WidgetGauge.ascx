<%@ Control Language="C#" Inherits="DashEndpoint.WidgetComponents.WidgetGauge" %>
<div class="widget" id="Widget<%: WidgetID %>" data-call="GetPercentage?Provider=Census&amp;TotalProjectName=<%: Server.UrlEncode(ProjectName(WidgetQueryID)) %>&amp;TotalQueryID=<%: WidgetQueryID %>&amp;SubsetProjectName=<%: Server.UrlEncode(ProjectName(WidgetSecondaryQueryID)) %>&amp;SubsetQueryID=<%: WidgetSecondaryQueryID %>">
    <h3><%: WidgetTitle %></h3>
    <div class="widgetSubTitle"><%: WidgetSubTitle %></div>
    <div class="widgetBody"></div>
</div>
