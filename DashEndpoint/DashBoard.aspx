<%@ Page Language="C#" Inherits="DashEndpoint.DashBoard" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Dashboard</title>
    <style>
        body { font-family: sans-serif; margin: 1em; }
        .column { float: left; }
        .column:empty { display: none; }
        #column1 { width: 500px; }
        #column2, #column3 { width: 370px; }
        .widget { border: 1px solid #ccc; margin: 0 8px 8px 0; padding: 8px; }
        .widget h3 { margin: 0; }
        .widgetSubTitle { color: #666; }
        .widgetTotal { font-size: 2.5em; }
        .bar { background: #4a7ebb; height: 1em; }
        .pie { width: 150px; height: 150px; border-radius: 50%; float: left; margin-right: 8px; }
    </style>
</head>
<body>
    <p><a href="WidgetLibrary.aspx">Widget library</a></p>
    <form id="form1" runat="server">
        <div style="width: <%= GetContainerWidth() %>px">
            <div class="column" id="column1"><asp:PlaceHolder ID="phColumn1" runat="server" /></div>
            <div class="column" id="column2"><asp:PlaceHolder ID="phColumn2" runat="server" /></div>
            <div class="column" id="column3"><asp:PlaceHolder ID="phColumn3" runat="server" /></div>
        </div>
    </form>
    <script>
        // Each template widget names the Dashboard.asmx call of its figures (data-call); the answer's
        // element says how it is shown: Count, Percentage, CountGroupBy (bars, or a pie) or Data (links).
        var colors = ['#4a7ebb', '#be4b48', '#98b954', '#7d60a0', '#46aac5', '#f79646'];
        function add(parent, tag, text, style) {
            var e = parent.appendChild(document.createElement(tag));
            if (text !== undefined) { e.textContent = text; }
            if (style) { e.setAttribute('style', style); }
            return e;
        }
        function value(node, name) { var e = node.getElementsByTagName(name)[0]; return e ? e.textContent.trim() : ''; }
        document.querySelectorAll('[data-call]').forEach(function (widget) {
            var body = widget.querySelector('.widgetBody');
            fetch('Dashboard.asmx/' + widget.getAttribute('data-call'), { credentials: 'same-origin' })
                .then(function (response) { return response.text(); })
                .then(function (text) {
                    var root = new DOMParser().parseFromString(text, 'application/xml').documentElement;
                    if (root.nodeName === 'Count') {
                        add(body, 'div', root.textContent).className = 'widgetTotal';
                    } else if (root.nodeName === 'Percentage') {
                        add(body, 'div', value(root, 'Value') + ' %').className = 'widgetTotal';
                        add(body, 'div', value(root, 'Subset') + ' of ' + value(root, 'Total'));
                    } else if (root.nodeName === 'CountGroupBy') {
                        var groups = Array.prototype.slice.call(root.getElementsByTagName('Group'));
                        var total = groups.reduce(function (sum, g) { return sum + Number(value(g, 'Count')); }, 0) || 1, from = 0, slices = [];
                        var pie = widget.getAttribute('data-chart') === 'pie' ? add(body, 'div', undefined) : null;
                        groups.forEach(function (g, i) {
                            var count = Number(value(g, 'Count')), color = colors[i % colors.length];
                            slices.push(color + ' ' + from + '% ' + (from += count * 100 / total) + '%');
                            add(body, 'div', (value(g, 'Name') || '(none)') + ': ' + count, pie ? 'color:' + color : '');
                            if (!pie) { add(body, 'div', undefined, 'width:' + count * 100 / total + '%').className = 'bar'; }
                        });
                        if (pie) { pie.className = 'pie'; pie.style.background = 'conic-gradient(' + slices.join(',') + ')'; }
                    } else if (root.nodeName === 'Data') {
                        Array.prototype.forEach.call(root.getElementsByTagName('Record'), function (record) {
                            var fields = record.children, id = value(record, 'nID'), link = add(add(body, 'div'), 'a', id);
                            for (var i = 0; i < fields.length; i++) {
                                if (fields[i].nodeName !== 'nID' && fields[i].textContent.trim()) { link.textContent = fields[i].textContent; break; }
                            }
                            link.href = 'viewredirect.aspx?P=' + root.getAttribute('ProjectID') + '&V=' + widget.getAttribute('data-view') + '&ID=' + id;
                        });
                    } else {
                        add(body, 'div', 'No data');
                    }
                });
        });
    </script>
</body>
</html>
