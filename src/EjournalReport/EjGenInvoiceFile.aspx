<%@ Page Language="C#" AutoEventWireup="true" Inherits="EjournalReport_EjGenInvoiceFile" %>
<!DOCTYPE html>
<html>
<head><title>E-Journal</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="lbShowTb" runat="server" />
        <asp:LinkButton ID="linkDownload" runat="server" OnClick="linkDownload_Click">Download</asp:LinkButton>
    </form>
</body>
</html>
