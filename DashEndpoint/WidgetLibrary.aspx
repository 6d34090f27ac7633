<%@ Page Language="C#" Inherits="DashEndpoint.WidgetLibrary" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Widget library</title>
    <style>
        body { font-family: sans-serif; margin: 1em; }
        .libWidget { border: 1px solid #ccc; margin-bottom: 8px; padding: 8px; overflow: hidden; }
        .libWidget img { float: left; margin-right: 8px; max-width: 96px; }
        .libWidgetButtonDisabled { color: #999; }
    </style>
</head>
<body>
    <p><a href="DashBoard.aspx">Dashboard</a></p>
    <form id="form1" runat="server">
        <asp:Repeater ID="rptLibraryWidgets" runat="server">
            <ItemTemplate>
                <div class="libWidget">
                    <img src="<%# Eval("imgsrc") %>" alt="" />
                    <h3><%# Eval("title") %></h3>
                    <p><%# Eval("Description") %></p>
                    <button type="button" id="<%# Eval("ButtonID") %>" class="<%# Eval("ButtonClass") %>" data-status="<%# Eval("Status") %>"><%# Eval("ButtonTitle") %></button>
                </div>
            </ItemTemplate>
        </asp:Repeater>
    </form>
    <script>
        // Add and Remove change the user's widgets through Dashboard.asmx; a Required widget stays.
        document.querySelectorAll('button[data-status]').forEach(function (button) {
            var status = button.getAttribute('data-status'), id = button.id.replace('ControlWidget', '');
            button.disabled = status === 'Required';
            button.onclick = function () {
                var form = new URLSearchParams();
                form.append('AddWidgetIDs', status === 'Add' ? id : '');
                form.append('RemoveWidgetIDs', status === 'Remove' ? id : '');
                fetch('Dashboard.asmx/UpdateWidgets', { method: 'POST', body: form, credentials: 'same-origin' })
                    .then(function () { location.reload(); });
            };
        });
    </script>
</body>
</html>
