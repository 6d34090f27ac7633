<%@ Control Language="C#" Inherits="DashEndpoint.WidgetComponents.WidgetPie" %>
<div class="widget" id="Widget<%: WidgetID %>" data-call="GetCountGroupByTop?Provider=Census&amp;ProjectName=<%: Server.UrlEncode(ProjectName(WidgetQueryID)) %>&amp;QueryID=<%: WidgetQueryID %>&amp;GroupByFieldID=<%: WidgetFieldID %>&amp;TopRecordsLimit=5&amp;ShowOtherColumn=true" data-chart="pie">
    <h3><%: WidgetTitle %></h3>
    <div class="widgetSubTitle"><%: WidgetSubTitle %></div>
    <div class="widgetBody"></div>
</div>
