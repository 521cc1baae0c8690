<%@ Page Language="C#" MasterPageFile="~/admin/admin.Master" AutoEventWireup="true" CodeBehind="add_lab.aspx.cs" Inherits="agilent_test.admin.add_lab" %>
<asp:Content ContentPlaceHolderID="content" runat="server">
    <asp:HiddenField ID="nonce" runat="server" />
    <asp:HiddenField ID="userName" runat="server" />
    <asp:HiddenField ID="hf_startTime" runat="server" />
    <p>Začátek: <input type="datetime-local" onchange="document.getElementById('<%= hf_startTime.ClientID %>').value = this.value" /></p>
    <p>Délka (minut): <asp:DropDownList ID="ddl_time" runat="server">
        <asp:ListItem>30</asp:ListItem><asp:ListItem>45</asp:ListItem><asp:ListItem Selected="True">60</asp:ListItem><asp:ListItem>90</asp:ListItem><asp:ListItem>120</asp:ListItem>
    </asp:DropDownList></p>
    <p>Počet cvičení: <asp:TextBox ID="tb_count" runat="server" Text="1" /></p>
    <asp:Button ID="btn_next" runat="server" Text="Další" OnClick="btn_next_Click" />
</asp:Content>
