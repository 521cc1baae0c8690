<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="agilent_test.Default" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Laboratoř</title></head>
<body>
<form id="form1" runat="server">
    <asp:Label ID="lblResponse" runat="server" />
    <asp:Panel ID="login" runat="server">
        <p>E-mail: <asp:TextBox ID="tbUsername" runat="server" /></p>
        <p>Heslo: <asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></p>
        <asp:Button ID="btn_LogIn" runat="server" Text="Přihlásit" OnClick="btn_LogIn_Click" />
    </asp:Panel>
    <asp:Panel ID="wait" runat="server">Laboratoř je obsazena, měří: <%= blockUser %></asp:Panel>
    <p>Příští cvičení: <%= nextLabInfo %></p>
</form>
</body>
</html>
