// Portada del Tablero Fiscal: habla con el anfitrión por chrome.webview con
// mensajes {id, op, args} y recibe {id, ok, datos|error} o {evento, datos}.
"use strict";
const web = window.chrome && window.chrome.webview;
const pendientes = {};
let siguiente = 1;
const params = new URLSearchParams(location.search);
let pantalla = params.get("p") || "resumen";
let rfcActual = (params.get("rfc") || "").toUpperCase();

function llamar(op, args) {
  return new Promise((ok, mal) => {
    if (!web) return mal(new Error("Sin anfitrión (chrome.webview)."));
    const id = siguiente++;
    pendientes[id] = { ok, mal };
    web.postMessage({ id, op, args: args || {} });
  });
}

if (web) web.addEventListener("message", e => {
  const m = typeof e.data === "string" ? JSON.parse(e.data) : e.data;
  if (m.evento) return evento(m.evento, m.datos);
  const p = pendientes[m.id];
  if (!p) return;
  delete pendientes[m.id];
  m.ok ? p.ok(m.datos) : p.mal(new Error(m.error));
});

function evento(nombre, datos) {
  if (nombre === "recargar") mostrar(pantalla);
  else if (nombre === "avisos") cargarAvisos();
  else if (nombre === "actualizacion") {
    const b = $("#actualizacion");
    b.hidden = false;
    b.textContent = "Hay una versión nueva: " + (datos && datos.Version || "") + (datos && datos.Notas ? " — " + datos.Notas : "");
  } else if (nombre === "orquestador") aviso({ iniciado: "Se inició la actualización.", ya_corre: "Ya hay una actualización corriendo.",
    sin_licencia: "La licencia no está vigente." }[datos] || String(datos));
}

// ---- utilidades ----
const $ = s => document.querySelector(s);
function el(tag, attrs, ...hijos) {
  const n = document.createElement(tag);
  for (const k in attrs || {}) k.startsWith("on") ? n.addEventListener(k.slice(2), attrs[k]) : n.setAttribute(k, attrs[k]);
  for (const h of hijos) if (h != null) n.append(h instanceof Node ? h : String(h));
  return n;
}
function texto(v) { return v == null ? "" : typeof v === "object" ? JSON.stringify(v) : String(v); }
function aviso(t, error) { const m = $("#mensaje"); m.hidden = false; m.className = "banda" + (error ? " error" : ""); m.textContent = t; }
// Tabla de un arreglo de objetos (o de un objeto, como clave/valor).
function tabla(datos, cols, alClic) {
  if (datos == null) return el("p", {}, "Sin datos.");
  if (!Array.isArray(datos)) return tabla(Object.keys(datos).map(k => ({ campo: k, valor: datos[k] })));
  if (datos.length === 0) return el("p", {}, "Sin datos.");
  if (typeof datos[0] !== "object") return el("p", {}, datos.join(", "));
  cols = cols || [...new Set(datos.flatMap(Object.keys))].slice(0, 10);
  return el("table", {}, el("tr", {}, ...cols.map(c => el("th", {}, c))),
    ...datos.map(f => el("tr", alClic ? { class: "fila", onclick: () => alClic(f) } : {}, ...cols.map(c => el("td", {}, texto(f[c]))))));
}
function seccion(titulo, op, args, cols, alClic) {
  const s = el("section", {}, el("h3", {}, titulo), el("p", {}, "Cargando…"));
  llamar(op, args).then(d => s.lastChild.replaceWith(tabla(d, cols, alClic)))
    .catch(e => s.lastChild.replaceWith(el("p", { class: "error" }, e.message)));
  return s;
}
function boton(t, f) { return el("button", { onclick: () => Promise.resolve().then(f).catch(e => aviso(e.message, true)) }, t); }
function campo(id, ph, valor) { return el("input", { id, placeholder: ph, value: valor || "" }); }
const val = id => $("#" + id).value.trim();

// ---- pantallas ----
async function mostrar(p) {
  pantalla = p;
  document.querySelectorAll("nav a").forEach(a => a.classList.toggle("activa", a.dataset.p === p));
  const m = $("#pantalla");
  m.innerHTML = "";
  try {
    const est = await llamar("estado");
    const l = est.licencia || {};
    $("#licencia").textContent = "v" + est.version + " · " + (l.Mensaje || l.Modo || "") + (est.corriendo ? " · actualizando…" : "");
    if (est.actualizacion) evento("actualizacion", est.actualizacion);
    m.append(...(({ resumen, alertas, rfc: pantallaRfc, config })[p] || resumen)(est));
  } catch (e) { m.append(el("p", { class: "error" }, e.message)); }
}

function resumen(est) {
  const l = est.licencia || {};
  return [
    el("h2", {}, "Resumen"),
    el("p", {}, "Licencia: " + (l.Modo || "") + " — " + (l.Mensaje || ""), " ",
      l.Permitido ? null : campo("clave", "Clave de licencia"),
      l.Permitido ? null : boton("Activar", async () => aviso((await llamar("licencia_activar", { clave: val("clave") })).mensaje)),
      l.Permitido ? null : boton("Comprar", () => llamar("comprar").then(() => mostrar(pantalla)))),
    el("p", {}, "Próxima actualización automática: " + (est.proxima || "—") + (est.descargasat ? "" : " · No se encontró descargaSAT."), " ",
      boton("Actualizar todo", async () => evento("orquestador", await llamar("actualizar"))),
      boton("Diagnóstico", async () => aviso("Paquete de diagnóstico: " + await llamar("diagnostico")))),
    est.cola && est.cola.length ? el("div", {}, el("h3", {}, "En cola"), tabla(est.cola)) : null,
    seccion("Contribuyentes", "contribuyentes", {}, ["Rfc", "Nombre", "estado", "dias", "UltimaVuelta", "textoCodigo"],
      c => { rfcActual = c.Rfc; history.replaceState(null, "", "?p=rfc&rfc=" + c.Rfc); mostrar("rfc"); }),
    seccion("Cobertura de los últimos 13 meses", "cobertura", { meses: 13 }),
  ].filter(x => x);
}

function alertas() {
  return [el("h2", {}, "Alertas"), seccion("Alertas vigentes", "alertas", {}, ["Nivel", "Rfc", "Titulo", "Detalle", "Desde"])];
}

function pantallaRfc() {
  const cab = [el("h2", {}, "RFC"), el("p", {}, campo("rfc", "RFC", rfcActual),
    boton("Ver", () => { rfcActual = val("rfc").toUpperCase(); mostrar("rfc"); }))];
  if (!rfcActual) return cab;
  const rfc = rfcActual;
  const filtro = () => ({ rfc, q: val("q"), desde: val("desde"), hasta: val("hasta"), pestana: $("#pestana").value, filas: 200 });
  const resultado = el("div", {});
  const detalle = el("div", { id: "detalle", hidden: "" });
  const buscar = async () => {
    const r = await llamar("visor_buscar", { filtro: filtro() });
    resultado.replaceChildren(el("p", {}, r.total + " CFDI · total $" + r.suma_total),
      tabla(r.filas, ["f", "mes", "d", "ser", "fol", "ne", "nr", "t", "tot", "st", "nota"], f => verXml(rfc, f, detalle)));
  };
  const exportar = async formato => {
    const r = await llamar("exportar", { filtro: filtro(), formato, columnas: ["f", "re", "ne", "rr", "nr", "tot", "st", "u"] });
    aviso(r.n + " CFDI exportados a " + r.ruta);
  };
  const importar = async tipo => {
    const rutas = await llamar("importar_elegir", { tipo });
    if (rutas) aviso((await llamar("importar", { rutas })).texto);
  };
  const reporte = async () => {
    const t = await llamar("trabajo_iniciar", { rfc, tipo: $("#tipo").value, periodo: val("periodo") });
    aviso("Proceso iniciado: " + t.Titulo);
    const espera = setInterval(async () => {
      const p = await llamar("progreso");
      const yo = (p.trabajos || []).find(x => x.Id === t.Id);
      if (yo && yo.Estado !== "corriendo") { clearInterval(espera); aviso(yo.Titulo + ": " + yo.Mensaje, yo.Estado === "error"); }
    }, 2000);
  };
  const enviar = async () => {
    const archivos = [...document.querySelectorAll(".archivo:checked")].map(c => c.value);
    aviso(await llamar("correo_enviar", { rfc, para: val("para"), archivos }));
  };
  const listaReportes = el("div", {});
  llamar("reportes_listar", { rfc }).then(r => {
    listaReportes.append(...r.archivos.map(a => el("label", {}, el("input", { type: "checkbox", class: "archivo", value: a.ruta }), a.nombre, el("br"))));
    $("#para").value = r.destinatario || "";
  }).catch(e => listaReportes.append(e.message));
  const priorizar = async mes => aviso((await llamar("priorizar", { rfc, mes })).mensaje);
  return [...cab,
    el("fieldset", {}, el("legend", {}, "Visor"),
      el("select", { id: "pestana" }, ...["cfdi", "pagos", "nomina", "retenciones"].map(p => el("option", {}, p))),
      campo("q", "Buscar"), campo("desde", "desde AAAA-MM"), campo("hasta", "hasta AAAA-MM"),
      boton("Buscar", buscar), boton("Exportar Excel", () => exportar("xlsx")), boton("Exportar ZIP", () => exportar("zip")),
      boton("Importar carpeta", () => importar("carpeta")), boton("Importar XML/ZIP", () => importar("zip")),
      resultado, detalle),
    el("fieldset", {}, el("legend", {}, "Reportes"),
      el("select", { id: "tipo" }, ...["reporte", "diot", "conciliar", "cierre", "simular", "calendario"].map(p => el("option", {}, p))),
      campo("periodo", "AAAA-MM o AAAA"), boton("Generar", reporte), listaReportes,
      campo("para", "correo@ejemplo"), boton("Enviar por correo", enviar)),
    seccion("Meses con datos", "visor_meses", { rfc }, null, m => priorizar(m.mes)),
    seccion("Cobertura por mes (clic: pedir el mes al SAT)", "cobertura_rfc", { rfc }, null, m => priorizar(m.mes)),
    seccion("Solicitudes al SAT", "solicitudes", { rfc }),
    seccion("Bitácora", "bitacora", { rfc }),
  ];
}

// El XML del CFDI, transformado con deco.xsl.
let deco = null;
async function verXml(rfc, f, detalle) {
  const r = await llamar("leer_xml", { rfc, ruta: f.ruta || "", mes: f.mes, uuid: f.u, direccion: f.d, documento: f.doc });
  if (!deco) deco = new DOMParser().parseFromString(await (await fetch("deco.xsl")).text(), "application/xml");
  const xslt = new XSLTProcessor();
  xslt.importStylesheet(deco);
  const html = xslt.transformToFragment(new DOMParser().parseFromString(r.xml, "application/xml"), document);
  detalle.hidden = false;
  detalle.replaceChildren(el("p", {}, r.ruta + (r.pdf ? " (con PDF del emisor)" : "")), html,
    el("p", {}, campo("nota", "Nota", f.nota), campo("categoria", "Categoría", f.cat),
      boton("Guardar nota", async () => { await llamar("nota_guardar", { rfc, uuid: f.u, nota: val("nota"), categoria: val("categoria") }); aviso("Nota guardada."); }),
      boton("Validar ante el SAT", async () => aviso(texto(await llamar("estatus_validar",
        { rfc, items: [{ uuid: f.u, re: f.re, rr: f.rr, total: f.tot }] }))))));
}

function config() {
  const s = el("div", {}, "Cargando…");
  llamar("config").then(c => s.replaceChildren(
    el("p", {}, "Carpeta de reportes: ", campo("CarpetaReportes", c.CarpetaReportesEfectiva, c.CarpetaReportes)),
    el("p", {}, "Carpeta de CFDI: ", campo("Raiz", c.RaizEfectiva, c.Raiz)),
    el("p", {}, "Correo (SMTP): ", campo("Servidor", "servidor", c.Smtp.Servidor), campo("Puerto", "puerto", c.Smtp.Puerto),
      el("select", { id: "Seguridad" }, ...["starttls", "ssl", "ninguna"].map(x => el("option", x === c.Smtp.Seguridad ? { selected: "" } : {}, x))),
      campo("Usuario", "usuario", c.Smtp.Usuario), el("input", { id: "Contrasena", type: "password", placeholder: c.Smtp.ContrasenaDpapi ? "guardada" : "contraseña" }),
      campo("Remitente", "remitente", c.Smtp.Remitente), campo("NombreRemitente", "nombre", c.Smtp.NombreRemitente)),
    boton("Guardar", async () => {
      await llamar("config_guardar", { CarpetaReportes: val("CarpetaReportes"), Raiz: val("Raiz"), Smtp: { Servidor: val("Servidor"),
        Puerto: val("Puerto"), Seguridad: $("#Seguridad").value, Usuario: val("Usuario"), Contrasena: $("#Contrasena").value,
        Remitente: val("Remitente"), NombreRemitente: val("NombreRemitente") } });
      aviso("Configuración guardada.");
    }))).catch(e => s.replaceChildren(e.message));
  return [el("h2", {}, "Configuración"), s];
}

async function cargarAvisos() {
  const s = $("#avisos");
  try {
    const l = await llamar("avisos");
    s.replaceChildren(...(l.length ? [el("h3", {}, "Avisos")] : []), ...l.map(a => el("p", {}, el("b", {}, a.Titulo), " ", a.Texto, " ",
      a.Liga ? boton(a.Boton || "Abrir", () => llamar("aviso_abrir", { id: a.Id })) : null,
      boton("Descartar", () => llamar("aviso_evento", { id: a.Id, evento: "descartado" }).then(cargarAvisos)))));
  } catch (e) { s.replaceChildren(); }
}

document.querySelectorAll("nav a").forEach(a => a.addEventListener("click", e => {
  e.preventDefault();
  history.replaceState(null, "", "?p=" + a.dataset.p + (rfcActual ? "&rfc=" + rfcActual : ""));
  mostrar(a.dataset.p);
}));
mostrar(pantalla);
cargarAvisos();
