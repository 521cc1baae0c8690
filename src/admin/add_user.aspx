<%@ Page Language="C#" MasterPageFile="~/admin/admin.Master" AutoEventWireup="true" CodeBehind="add_user.aspx.cs" Inherits="agilent_test.admin.add_user" %>
<asp:Content ContentPlaceHolderID="content" runat="server">
    <asp:HiddenField ID="nonce" runat="server" />
    <asp:HiddenField ID="userName" runat="server" />
    <p>E-mail: <asp:TextBox ID="tb_name" runat="server" /></p>
    <p>Heslo: <asp:TextBox ID="tb_pass" runat="server" TextMode="Password" /></p>
    <p>Role: <asp:DropDownList ID="ddl_role" runat="server">
        <asp:ListItem Value="1">1 - uživatel</asp:ListItem><asp:ListItem Value="2">2 - měření</asp:ListItem><asp:ListItem Value="3">3 - admin</asp:ListItem>
    </asp:DropDownList></p>
    <asp:Button ID="btn_add" runat="server" Text="Přidat" OnClick="btn_add_Click" />
</asp:Content>
