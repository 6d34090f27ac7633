<%@ Control Language="C#" Inherits="DashEndpoint.WidgetComponents.WidgetImgLink" %>
<div class="widget">
    <a href="WidgetLibrary.aspx" title="Widget library">
        <svg width="48" height="48" viewBox="0 0 48 48"><path d="M20 8h8v12h12v8H28v12h-8V28H8v-8h12z" fill="#4a7ebb" /></svg>
        Add or remove widgets
    </a>
</div>
