<%@ Page Language="C#" Inherits="OnTimeRemoteServer._Default" %>
<!DOCTYPE html>
<html>
<head><title>OnTimeRemote</title></head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
