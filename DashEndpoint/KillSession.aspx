<%@ Page Language="C#" Inherits="DashEndpoint.KillSession" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>Session closed</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>The dashboard's sessions are closed.</p>
    </form>
</body>
</html>
