<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="agilent_measurement/Controll.aspx.cs" Inherits="agilent_measurement.Default" %>
<!DOCTYPE html>
<html ng-app>
<head runat="server"><meta charset="utf-8" /><title>Měření</title>
    <script src="node_modules/angular/angular.min.js"></script>
    <script src="Scripts/site.js" defer></script>
</head>
<body>
<form id="form1" runat="server">
    <asp:HiddenField ID="nonce" runat="server" />
    <asp:HiddenField ID="userName" runat="server" />
    <asp:Button ID="users_controll" runat="server" Text="Správa" OnClick="users_controll_Click" />
    <asp:Button ID="btn_logout" runat="server" Text="Odhlásit" OnClick="btn_logout_Click" />
    <asp:Label ID="lblResponse" runat="server" />
    <h3>Přístroje</h3>
    <ul id="dataDevices" runat="server"><li ng-repeat="d in devices">{{d.Key}} &ndash; {{d.Value}}</li></ul>
    <h3>Sekvence</h3>
    <textarea id="sequence" rows="12" cols="100">[{"type": "loop", "variableName": "v", "start": 1, "stop": 3, "step": 1, "childs": [
  {"type": "text", "device": "GPIB0::22::INSTR", "input": "VOLT %v%; VOLT?"}]},
 {"type": "delay", "delay": 500}]</textarea>
    <p><button type="button" onclick="start()">Start</button> <button type="button" onclick="callService('Cancel', { nonce: fieldValue('nonce') }, function () { })">Zrušit</button></p>
    <p>Právě se posílá: <span id="actual"></span></p>
    <pre id="output"></pre>
</form>
<script>
    function start() {
        var timer = setInterval(function () {
            callService('getActualCommand', { nonce: fieldValue('nonce') }, function (c) { document.getElementById('actual').textContent = c; });
        }, 1000);
        callService('Start', { data: document.getElementById('sequence').value, nonce: fieldValue('nonce') }, function (r) {
            clearInterval(timer);
            try { r = JSON.stringify(JSON.parse(r), null, 2); } catch (e) { }
            document.getElementById('output').textContent = r;
        });
    }
</script>
</body>
</html>
