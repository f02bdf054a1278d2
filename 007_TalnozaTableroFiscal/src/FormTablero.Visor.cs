using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Talnoza.TableroFiscal.CoreLib;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Las operaciones del <b>visor detallado</b> de cada RFC y lo compartido por los
/// visores: el filtro de los CFDI y las notas. Los recibe el despachador único
/// (<c>FormTablero</c>).
/// </summary>
public sealed partial class FormTablero
{
    /// <summary>Los RFC de un visor: el que pidió el filtro, o todos si dice «todos»
    /// / no da uno (el mismo modo que elegir «Todos» en el selector del módulo).</summary>
    private static List<string> RfcsVisor(Config cfg, string rfc)
    {
        if (rfc != "" && rfc != "todos")
        {
            var v = rfc.Trim().ToUpperInvariant();
            if (!Rutas.EsRfc(v)) throw new ArgumentException("RFC inválido");
            // Una cuenta de terceros es del almacén aunque ya no tenga e.firma:
            // el visor la sigue leyendo.
            return [v];
        }
        var todos = Contribuyentes.ConEFirma().ToList();
		try
		{
			if (Directory.Exists(cfg.RaizEfectiva))
				foreach (var d in Directory.EnumerateDirectories(cfg.RaizEfectiva))
				{
					var nombre = Path.GetFileName(d).ToUpperInvariant();
					// Folder names are upper-cased before the duplicate check, so differently
					// cased folders for one RFC are counted once.
					if (Rutas.EsRfc(nombre) && !todos.Contains(nombre)) todos.Add(nombre);
				}
		}
		catch { }
        return todos;
    }

    /// <summary>Los RFC de la lista 69-B que no están desvirtuados ni con sentencia
    /// favorable, con su lista y situación, del análisis más reciente de cada RFC.</summary>
    private static Dictionary<string, string> En69b(IEnumerable<string> rfcs)
    {
        var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rfc in rfcs)
        {
            var dir = Rutas.Analisis(rfc);
            if (!Directory.Exists(dir)) continue;
            // datos-<period>.json names sort by period text, so the descending order puts the
            // latest analysis first.
            var ultimo = Directory.EnumerateFiles(dir, "datos-*.json").OrderByDescending(x => x).FirstOrDefault();
            if (ultimo == null) continue;
            if (Archivos.LeerNodo(ultimo)?["listados"] is not JsonArray listados) continue;
            foreach (var l in listados)
            {
                // Fields that are not strings or are missing read as "", so a malformed entry is
                // skipped by the checks below.
                string S(string k) { try { return l?[k]?.GetValue<string>() ?? ""; } catch { return ""; } }
                if (!S("lista").StartsWith("69-B")) continue;
                var sit = S("situacion");
                if (sit.Contains("desvirtu", StringComparison.OrdinalIgnoreCase)
                    || sit.Contains("favorable", StringComparison.OrdinalIgnoreCase)) continue;
                // The key is the listed counterpart's RFC; when several RFCs list the same
                // counterpart, the last one read wins.
                res[S("rfc")] = S("lista") + " " + sit;
            }
        }
        return res;
    }

    private static FiltroVisor Filtro(JsonObject a)
    {
        var f = (a["filtro"] as JsonObject)?.ToJsonString();
        // The filter is read case-insensitively; a missing or null filter gives the defaults.
        return f == null
            ? new FiltroVisor()
            : JsonSerializer.Deserialize<FiltroVisor>(f, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new FiltroVisor();
    }

    /// <summary>Los CFDI de los RFC del filtro con sus notas y la lista 69-B.</summary>
    private (List<DocVisor> Docs, Notas Notas, Dictionary<string, string> L69b, List<string> Rfc) Cargar(
        Config cfg, string rfc)
    {
        var rfcs = RfcsVisor(cfg, rfc);
        var docs = new List<DocVisor>();
        var todas = new List<Notas>();
        foreach (var r in rfcs)
        {
            docs.AddRange(IndiceVisor.Documentos(cfg.RaizEfectiva, r));
            todas.Add(Notas.Cargar(cfg.RaizEfectiva, r));
        }
        var n = Notas.Juntar(todas);
        // Categories from the settings come first, then any extra ones found only in notes; Union
        // removes duplicates.
        n.categorias = cfg.Categorias.Union(n.categorias).ToList();
        return (docs, n, En69b(rfcs), rfcs);
    }

    private static string RutaXmlSegura(Config cfg, JsonObject a)
    {
        var r = S(a, "ruta");
        // A relative path is used only if it resolves inside the CFDI root; otherwise the path is
        // built from month and UUID.
        var ruta = r != "" ? Rutas.Dentro(cfg.RaizEfectiva, r) : null;
        // Mes + uuid (+ dirección + documento) y se resuelve la ruta, que es la
        // regla del índice.
        if (ruta == null && S(a, "mes") != "")
            ruta = Descargas.RutaXml(cfg.RaizEfectiva, Rfc(a), S(a, "mes"), S(a, "uuid"),
                S(a, "direccion"), S(a, "documento") == "retencion" ? "retencion" : "cfdi");
        // Only existing .xml files are returned, so these viewer actions cannot be used to open
        // other kinds of file.
        if (ruta == null || !ruta.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || !File.Exists(ruta))
            throw new FileNotFoundException("Ese CFDI todavía no tiene XML en el equipo.");
        return ruta;
    }

    /// <summary>La carpeta para exportar (reportes > Exportaciones).</summary>
    private static string CarpetaExportar(Config cfg)
    {
        var dir = Path.Combine(cfg.CarpetaReportesEfectiva, "Exportaciones");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A second-resolution stamp such as 20240315-142530 keeps export names from colliding, except
    /// within the same second.
    /// </summary>
    private static string Sello() => DateTime.Now.ToString("yyyyMMdd-HHmmss");

    /// <summary>
    /// El visor detallado de CFDI. Devuelve si la operación es suya (lo dice el
    /// primer campo de la tupla).
    /// </summary>
    private async Task<(bool Manejado, JsonNode? Resultado)> OperacionHistorial(
        string op, JsonObject a, Config cfg)
    {
        // Returning (false, null) lets the main switch report an unknown operation.
        switch (op)
        {
					case "cobertura_rfc":
						{
							// La cobertura de cada mes del RFC, calculada de los índices del visor.
							var rfc = Rfc(a);
							var docs = await Task.Run(() => IndiceVisor.Documentos(cfg.RaizEfectiva, rfc));
							var mesC = await Task.Run(() => Cobertura.Calcular(
								cfg.RaizEfectiva, rfc, docs, Math.Max(1, cfg.HistorialEjercicios - 1)));
							return (true, J(mesC));
						}

					case "cobertura_dias":
						// Un mes del RFC, día por día.
						var rfcD = Rfc(a);
						var mesD = S(a, "mes");
						if (!System.Text.RegularExpressions.Regex.IsMatch(mesD, @"^\d{4}-\d{2}$"))
							throw new ArgumentException("Mes inválido");
						var docsD = await Task.Run(() => IndiceVisor.Documentos(cfg.RaizEfectiva, rfcD));
						return (true, J(Cobertura.Dias(docsD, mesD)));

					case "priorizar":
						{
							// Botón «Actualizar» del visor: sube el mes al frente de la cola
							// y lanza la corrida. Si ya hay una corrida, la cola la toma en
							// cuanto termina.
							var rfc = Rfc(a);
							var mes = S(a, "mes");
							if (!System.Text.RegularExpressions.Regex.IsMatch(mes, @"^\d{4}-\d{2}$"))
								throw new ArgumentException("Mes inválido");
							var docs = await Task.Run(() => IndiceVisor.Documentos(cfg.RaizEfectiva, rfc));
							var (puede, motivo) = Cobertura.PuedePriorizar(
								Cobertura.Calcular(cfg.RaizEfectiva, rfc, docs, Math.Max(1, cfg.HistorialEjercicios - 1)), mes);
							{
								var tipo = S(a, "tipo");
								// A missing type asks for both received (R) and issued (E).
								var tipos = tipo is "R" or "E" ? new[] { tipo } : new[] { "R", "E" };
								// Entries look like "CFDI-R-2024-03"; withholding entries use
								// "CR-" instead.
								var pedir = tipos.Select(t => "CFDI-" + t + "-" + mes).ToList();
								if (cfg.DescargarRetenciones && S(a, "retenciones") != "0")
									pedir.AddRange(tipos.Select(t => "CR-" + t + "-" + mes));
								// A refusal whose reason starts with "Este mes" is final; other
								// refusals still queue the month, below.
								if (!puede && motivo.StartsWith("Este mes"))
									return (true, new JsonObject { ["ok"] = false, ["mensaje"] = motivo });
								// The months are queued before the launch, so a run already going
								// picks them up when it finishes.
								foreach (var t in pedir) Priorizados.Agregar(_baseDir, rfc, t);
								if (!puede)
									return (true, new JsonObject { ["ok"] = true, ["mensaje"] = motivo });
								var est = LanzarOrquestador(rfc, string.Join(",", pedir));
								return (true, new JsonObject { ["ok"] = true, ["mensaje"] =
									est == "iniciado" ? "Se pidió al SAT; el mes queda al frente de la cola."
									: est == "ya_corre" ? "Hay una actualización corriendo; el mes se pide al frente en cuanto termine."
									: "No se pudo lanzar: " + est });
							}
						}

					case "descarga_manual":
						{
							// «Descargar o subir CFDI manualmente»: abre descargaSAT sobre
							// la carpeta de CFDI.
							var dl = Orquestador.BuscarDescargaSat(cfg);
							if (!File.Exists(dl))
								throw new FileNotFoundException("No se encontró descargaSAT.exe junto al Tablero ni en la carpeta de CFDI Explorer.");
							Directory.CreateDirectory(cfg.RaizEfectiva);
							Process.Start(new ProcessStartInfo(dl)
							{
								UseShellExecute = false,
								WorkingDirectory = Path.GetDirectoryName(dl)!,
								ArgumentList = { cfg.RaizEfectiva }
							});
							return (true, null);
						}

					case "visor_buscar":
						var f = Filtro(a);
						var (docs2, notas, l69b, rfcsB) = await Task.Run(() => Cargar(cfg, f.rfc));
						var res = await Task.Run(() => IndiceVisor.Buscar(docs2, f, notas, l69b));
						res.rfcs = rfcsB;
						var o = J(res)!.AsObject();
						o["categorias"] = J(notas.categorias);
						o["columnas"] = J(cfg.ColumnasVisor);
						return (true, o);

					case "visor_columnas":
						// Only names of 1 to 12 letters or underscores are kept, at most 30, so
						// the page cannot store arbitrary text.
						cfg.ColumnasVisor = (a["columnas"] as JsonArray ?? [])
							.Select(x => x?.ToString() ?? "")
							.Where(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"^[a-z_]{1,12}$"))
							.Take(30).ToList();
						cfg.Guardar();
						return (true, null);

					case "leer_xml":
						{
							// El detalle: el XML entero (en deco.xsl, del lado de la portada).
							var ruta = RutaXmlSegura(cfg, a);
							var bytes = await File.ReadAllBytesAsync(ruta);
							// Files over 20 MiB (20,971,520 bytes) are refused, because the whole
							// text is sent to the page in one message.
							if (bytes.Length > 20 * 1024 * 1024) throw new InvalidOperationException("El XML es demasiado grande para mostrarlo.");
							// El BOM viaja a deco.xsl como carácter extra y aborta la transformación.
							var xml = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
							// Si junto al XML está el PDF del emisor, el visor lo ofrece.
							var pdf = Path.ChangeExtension(ruta, ".pdf");
							return (true, new JsonObject
							{
								["xml"] = xml,
								["ruta"] = Path.GetRelativePath(cfg.RaizEfectiva, ruta),
								["pdf"] = File.Exists(pdf)
							});
						}

					case "abrir_pdf_emisor":
						var pdfE = Path.ChangeExtension(RutaXmlSegura(cfg, a), ".pdf");
						if (!File.Exists(pdfE)) throw new FileNotFoundException("No hay PDF del emisor junto al XML.");
						Process.Start(new ProcessStartInfo(pdfE) { UseShellExecute = true });
						return (true, null);
					case "abrir_xml_ruta":
						// Sobre el archivo, no la carpeta.
						var fr = RutaXmlSegura(cfg, a);
						if (S(a, "carpeta") == "1")
							Process.Start("explorer.exe", $"/select,\"{fr}\"");
						else
							Process.Start(new ProcessStartInfo(fr) { UseShellExecute = true });
						return (true, null);

					case "nota_guardar":
						var rfcN = Rfc(a);
						var uuid = S(a, "uuid").ToUpperInvariant();
						// A UUID must be 36 characters of hex digits and dashes after
						// upper-casing.
						if (!System.Text.RegularExpressions.Regex.IsMatch(uuid, @"^[0-9A-F-]{36}$"))
							throw new ArgumentException("UUID inválido");
						var notasRfc = Notas.Cargar(cfg.RaizEfectiva, rfcN);
						var cat = S(a, "categoria");
						notasRfc.Poner(uuid, S(a, "nota"), cat);
						notasRfc.Guardar();
						// A new category is added to the saved list with whitespace trimmed.
						if (cat != "" && !cfg.Categorias.Contains(cat))
						{
							cfg.Categorias.Add(cat.Trim());
							cfg.Guardar();
						}
						return (true, null);

					case "categorias_guardar":
						var cats = (a["categorias"] as JsonArray ?? [])
							.Select(x => x?.ToString()?.Trim() ?? "").Where(x => x != "" && x.Length <= 40).Distinct().Take(50).ToList();
						// An empty list restores the default categories, so the list is never left
						// empty.
						cfg.Categorias = cats.Count > 0 ? cats : [.. Notas.CategoriasPredeterminadas];
						cfg.Guardar();
						return (true, null);

					case "exportar":
						{
							var fe = Filtro(a);
							fe.todos = true;   // de lo que se ve tras filtrar (CFDI Explorer)
							var formato = S(a, "formato");
							var (de, notasE, l69bE, _) = await Task.Run(() => Cargar(cfg, fe.rfc));
							var resE = await Task.Run(() => IndiceVisor.Buscar(de, fe, notasE, l69bE));
							// Lo que ve el cliente en la tabla (las columnas que tiene encendidas).
							var cols = (a["columnas"] as JsonArray ?? [])
								.Select(x => x?.ToString() ?? "").Where(x => x != "").ToList();
							// Solo lo marcado, si vino.
							var sel = a["uuids"] as JsonArray is { } us
								? us.Select(x => x?.ToString()?.ToUpperInvariant() ?? "").ToHashSet()
								: null;
							// A missing or empty "uuids" exports every filtered row.
							var filas = resE.filas.Where(x => sel == null || sel.Count == 0
								|| sel.Contains((x["u"]?.ToString() ?? ""))).ToList();
							if (filas.Count == 0) throw new ArgumentException("No hay CFDI que exportar con este filtro.");

							var rfcParte = fe.rfc is "" or "todos" ? "todos" : fe.rfc;
							var baseNom = $"{rfcParte}-{fe.pestana}-{Sello()}";
							string ruta;
							if (formato == "zip")
							{
								// Solo los que tienen XML en el equipo.
								ruta = Path.Combine(CarpetaExportar(cfg), baseNom + ".zip");
								var n = 0;
								await Task.Run(() =>
								{
									using var zip = System.IO.Compression.ZipFile.Open(ruta, System.IO.Compression.ZipArchiveMode.Create);
									foreach (var fila in filas)
									{
										var rel = fila["ruta"]?.ToString() ?? "";
										var abs = rel == "" ? null : Rutas.Dentro(cfg.RaizEfectiva, rel);
										if (abs == null || !File.Exists(abs)) continue;
										// Entry names keep the path relative to the root, with
										// forward slashes, so the folder structure survives
										// unzipping.
										zip.CreateEntryFromFile(abs, rel.Replace('\\', '/'), System.IO.Compression.CompressionLevel.Optimal);
										// El PDF del emisor, solo si está junto al XML.
										var pdf = Path.ChangeExtension(abs, ".pdf");
										if (File.Exists(pdf)) zip.CreateEntryFromFile(pdf,
											Path.ChangeExtension(rel, ".pdf").Replace('\\', '/'), System.IO.Compression.CompressionLevel.Optimal);
										n++;
									}
								});
								// An archive with no XML is deleted and reported as an error, so
								// no empty zip is left behind.
								if (n == 0) { try { File.Delete(ruta); } catch { } throw new ArgumentException("Ninguno de esos CFDI tiene XML en el equipo."); }
							}
							else
							{
								ruta = Path.Combine(CarpetaExportar(cfg), baseNom + ".xlsx");
								await Task.Run(() => Exportar.Excel(ruta, filas, cols, fe.pestana));
							}
							return (true, new JsonObject { ["ruta"] = ruta, ["n"] = filas.Count });
						}

					case "pdf_guardar":
						// El PDF de la vista actual, en la carpeta de exportaciones o en
						// una subcarpeta suya.
						var nom = System.Text.RegularExpressions.Regex.Replace(S(a, "nombre"), @"[^\w\-\.]", "_");
						if (nom == "") nom = "cfdi-" + Sello();
						var carpPdf = S(a, "carpeta");
						// A subfolder is used only if it resolves inside the exports folder;
						// otherwise the exports folder itself.
						var dir = carpPdf != "" && Rutas.Dentro(CarpetaExportar(cfg), carpPdf) is { } pd
							? pd : CarpetaExportar(cfg);
						Directory.CreateDirectory(dir);
						var rutaPdf = Path.Combine(dir, nom.EndsWith(".pdf") ? nom : nom + ".pdf");
						var ws = _web.CoreWebView2.Environment.CreatePrintSettings();
						// Letter size, 8.5 by 11 inches, with 0.4-inch margins on every side.
						ws.PageWidth = 8.5; ws.PageHeight = 11;
						ws.MarginTop = ws.MarginBottom = ws.MarginLeft = ws.MarginRight = 0.4;
						ws.ShouldPrintBackgrounds = true;
						ws.ShouldPrintHeaderAndFooter = false;   // sin fecha ni URL del visor
						// The PDF is printed from what the viewer is showing at that moment.
						if (!await _web.CoreWebView2.PrintToPdfAsync(rutaPdf, ws))
							throw new InvalidOperationException("No se pudo guardar el PDF.");
						if (S(a, "abrir") == "1")
							Process.Start(new ProcessStartInfo(rutaPdf) { UseShellExecute = true });
						return (true, new JsonObject { ["ruta"] = rutaPdf, ["carpeta"] = Path.GetFileName(dir) });

					case "carpeta_exportaciones":
						var carp = CarpetaExportar(cfg);
						var sub = S(a, "sub");
						// A subfolder outside the exports folder is ignored and the exports folder
						// is used.
						if (sub != "" && Rutas.Dentro(carp, sub) is { } subSeg)
						{
							Directory.CreateDirectory(subSeg);
							carp = subSeg;
						}
						if (S(a, "abrir") == "1")
							Process.Start(new ProcessStartInfo(carp) { UseShellExecute = true });
						return (true, Path.GetFileName(carp));
					case "abrir_exportacion":
						var exp = Path.GetFullPath(S(a, "ruta"));
						if (!exp.StartsWith(Path.GetFullPath(CarpetaExportar(cfg)), StringComparison.OrdinalIgnoreCase) || !File.Exists(exp))
							throw new FileNotFoundException("No está en la carpeta de exportaciones.");
						if (S(a, "carpeta") == "1")
							Process.Start("explorer.exe", $"/select,\"{exp}\"");
						else
							Process.Start(new ProcessStartInfo(exp) { UseShellExecute = true });
						return (true, null);

					case "importar_elegir":
						// Archivos sueltos (XML o ZIP) o una carpeta.
						if (S(a, "tipo") == "zip")
						{
							using var dlg = new OpenFileDialog();
							dlg.Filter = "XML o ZIP (*.xml;*.zip)|*.xml;*.zip";
							dlg.Title = "Importar XML";
							dlg.Multiselect = true;
							// The chosen paths are only returned to the page; nothing is imported
							// until "importar".
							return (true, dlg.ShowDialog(this) == DialogResult.OK ? J(dlg.FileNames) : null);
						}
						using (var d = new FolderBrowserDialog())
						{
							d.Description = "Carpeta con XML (se revisan las subcarpetas y los .zip)";
							d.UseDescriptionForTitle = true;
							return (true, d.ShowDialog(this) == DialogResult.OK ? J(new[] { d.SelectedPath }) : null);
						}

					case "importar":
						// Una carpeta, un XML suelto o varios archivos/carpetas, para los
						// RFC del Tablero.
						var rutas = (a["rutas"] as JsonArray ?? [])
							.Select(x => x?.ToString() ?? "").Where(x => x != "").ToList();
						if (rutas.Count == 0) throw new ArgumentException("Elige una carpeta o un archivo.");
						// Imports are only matched against the RFCs the dashboard knows; with none
						// there is nowhere to put them.
						var rfcs = RfcsVisor(cfg, "");
						if (rfcs.Count == 0) throw new InvalidOperationException("Primero da de alta al menos un RFC (su e.firma).");
						var tot = new ResultadoImportacion();
						// Results from every path are added into one total, which also records the
						// RFCs that received CFDI.
						await Task.Run(() => { foreach (var rr in rutas) tot.Sumar(Importar.Ruta(cfg.RaizEfectiva, rfcs, rr)); });
						// Se invalida el índice de los RFC que recibieron CFDI.
						foreach (var rfcI in tot.rfcs) IndiceVisor.Invalidar(rfcI);
						var jt = J(tot)!.AsObject();
						jt["texto"] = tot.Texto();
						return (true, jt);

					case "imap_guardar":
						// Puede haber más de una cuenta de correo. La contraseña se
						// protege a nivel de equipo y, si no se escribe una nueva, se
						// conserva la anterior. Ssl y Activa valen salvo «false».
						var cuentas = new List<ConfigImap>();
						foreach (var c in (a["cuentas"] as JsonArray ?? []).OfType<JsonObject>())
						{
							var id = S(c, "Id");
							// An existing account is matched by Id so its stored password survives
							// a save with an empty field.
							var previa = cfg.CuentasImap.FirstOrDefault(x => x.Id == id);
							var nueva = new ConfigImap
							{
								Id = id != "" ? id : Guid.NewGuid().ToString("N")[..8],
								Servidor = S(c, "Servidor").Trim(),
								Puerto = int.TryParse(S(c, "Puerto"), out var pt) && pt is > 0 and < 65536 ? pt : 993,
								Ssl = S(c, "Ssl") != "false",
								Usuario = S(c, "Usuario").Trim(),
								ContrasenaDpapi = previa?.ContrasenaDpapi ?? "",
								Carpeta = S(c, "Carpeta").Trim() is { Length: > 0 } car ? car : "INBOX",
								Activa = S(c, "Activa") != "false",
							};
							var pass = S(c, "Contrasena");
							// IMAP passwords are protected at machine level, unlike the SMTP
							// password.
							if (pass != "") nueva.ContrasenaDpapi = Config.ProtegerEquipo(pass);
							// Accounts without a server or user are dropped, and the list replaces
							// the saved one completely.
							if (nueva.Servidor != "" && nueva.Usuario != "") cuentas.Add(nueva);
						}
						cfg.CuentasImap = cuentas;
						cfg.Guardar();
						return (true, null);

					case "imap_probar":
						var logP = new List<string>();
						await Importar.CorreoAsync(cfg.RaizEfectiva, RfcsVisor(cfg, ""), cfg.CuentasImap, _baseDir,
							l => logP.Add(l), default, true);
						return (true, JsonValue.Create(logP.Count == 0 ? "No hay cuentas de correo activas." : string.Join("\n", logP)));

					case "imap_importar":
						var log = new List<string>();
						var r = await Importar.CorreoAsync(cfg.RaizEfectiva, RfcsVisor(cfg, ""), cfg.CuentasImap, _baseDir, l => log.Add(l));
						// Se invalida el índice de los RFC que recibieron CFDI por correo.
						foreach (var rfcC in r.rfcs) IndiceVisor.Invalidar(rfcC);
						return (true, JsonValue.Create(log.Count == 0 ? "No hay cuentas de correo activas." : string.Join("\n", log)));

					case "historial_config":
						// Only 2, 3 or 6 years are accepted; any other value keeps the current
						// setting.
						if (int.TryParse(S(a, "ejercicios"), out var ej) && ej is 2 or 3 or 6)
							cfg.HistorialEjercicios = ej;
						// Si también se descargan las retenciones.
						if (a["retenciones"] != null)
							cfg.DescargarRetenciones = S(a, "retenciones") is not ("false" or "0");
						cfg.Guardar();
						return (true, null);

		}
        return (false, null);
    }
}
