// Página de ejemplo de talnoza.RIA: window.external es el AppContext; sus Services hablan con los datos.
window.onload = function () {
    var ctx = window.external, svc = ctx.Services;
    if (!svc.ShowLoginDialog()) {
        document.body.innerHTML = "<p>" + svc.MsgException + "</p>";
        return;
    }
    var json = svc.getDataTable("ejemplo.clientes", "{\"buscar\":\"\"}");
    if (json === null) {
        document.body.innerHTML = "<p>" + svc.MsgException + "</p>";
        return;
    }
    var filas = eval("(" + json + ")");
    var html = "<table border='1'><tr><th>Nombre</th><th>Grupo</th></tr>";
    for (var i = 0; i < filas.length; i++) {
        html += "<tr><td>" + filas[i].nombre + "</td><td>" + filas[i].grupo + "</td></tr>";
    }
    document.body.innerHTML = html + "</table>";
    ctx.setOutput(filas.length + " clientes");
};
