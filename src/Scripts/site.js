// Volani metod ControllService1 (JSON) a heartbeat stranek, ktere vyplnuji pole nonce a userName
function callService(method, args, done) {
    var x = new XMLHttpRequest();
    x.open('POST', '/Services/ControllService1.asmx/' + method);
    x.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
    x.onload = function () { done(x.status == 200 ? JSON.parse(x.responseText).d : x.responseText); };
    x.send(JSON.stringify(args));
}

function fieldValue(id) {
    return document.querySelector('input[id$="' + id + '"]').value;
}

function heartBeat() {
    callService('heartBeat', { user: fieldValue('userName'), nonce: fieldValue('nonce') }, function () { });
}

heartBeat();
setInterval(heartBeat, 30000);
