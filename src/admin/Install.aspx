<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="install.aspx.cs" Inherits="agilent_test.admin.Install" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Instalace</title></head>
<body>
<form id="form1" runat="server">
    <h3>Účet administrátora</h3>
    <p>E-mail: <asp:TextBox ID="tb_name" runat="server" /></p>
    <p>Heslo: <asp:TextBox ID="tb_pass" runat="server" TextMode="Password" /></p>
    <asp:Button ID="btn_add" runat="server" Text="Vytvořit" OnClick="btn_add_Click" />
</form>
</body>
</html>
