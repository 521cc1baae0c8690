<%@ Page Language="C#" MasterPageFile="~/admin/admin.Master" AutoEventWireup="true" CodeBehind="user_to_lab.aspx.cs" Inherits="agilent_test.admin.user_to_lab" %>
<asp:Content ContentPlaceHolderID="content" runat="server">
    <asp:HiddenField ID="nonce" runat="server" />
    <asp:HiddenField ID="userName" runat="server" />
    <input type="hidden" id="dataLab" runat="server" />
    <table><tr ng-repeat="l in labs"><td>{{l.startTime}} &ndash; {{l.endTime}}</td>
        <td><select ng-model="l.user.Key" ng-options="u.Key as u.Value for u in users"></select></td>
        <td ng-show="l.user.Key == 0"><input ng-model="l.newUser" placeholder="E-mail" /> <input type="password" ng-model="l.newPass" placeholder="Heslo" /></td></tr></table>
    <p><asp:CheckBox ID="sendMail" runat="server" Text="Poslat e-mail" /></p>
    <asp:Button ID="btn_next" runat="server" Text="Uložit" OnClientClick="saveLabs()" OnClick="btn_next_Click" />
    <script>
        function saveLabs() {
            var field = document.getElementById('<%= dataLab.ClientID %>'), scope = angular.element(field).scope();
            scope.labs.forEach(function (l) {
                scope.users.forEach(function (u) { if (u.Key == l.user.Key) l.user.Value = u.Value; });
            });
            field.value = angular.toJson(scope.labs);
        }
    </script>
</asp:Content>
