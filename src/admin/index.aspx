<%@ Page Language="C#" MasterPageFile="~/admin/admin.Master" AutoEventWireup="true" CodeBehind="index.aspx.cs" Inherits="agilent_test.admin.index" %>
<asp:Content ContentPlaceHolderID="content" runat="server">
    <asp:HiddenField ID="nonce" runat="server" />
    <asp:HiddenField ID="userName" runat="server" />
    <div id="dataLab" runat="server">
        <table><tr><th>Začátek</th><th>Konec</th><th>Uživatel</th></tr>
            <tr ng-repeat="l in labs"><td>{{l.startTime}}</td><td>{{l.endTime}}</td><td>{{l.user.Value}}</td></tr></table>
    </div>
</asp:Content>
