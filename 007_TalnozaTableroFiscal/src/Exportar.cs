namespace Talnoza.TableroFiscal;

using System.Globalization;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Text.Json.Nodes;

/// <summary>
/// Exporta a Excel (.xlsx). Las filas llegan ya filtradas, junto con las columnas que el
/// usuario tiene visibles, así que la planilla sale tal cual la está viendo. El .xlsx se
/// arma a mano (una sola hoja, texto en línea): no justifica embeber OpenXML SDK ni exigir
/// Excel en la máquina del cliente.
/// </summary>
public static class Exportar
{
    /// <summary>Orden y título de las columnas (claves de la fila JSON).</summary>
    static readonly (string c, string t)[] Columnas =
    {
        ("f", "Fecha"), ("d", "Dirección"), ("t", "Tipo"), ("ser", "Serie"), ("fol", "Folio"),
        ("u", "UUID"), ("re", "RFC emisor"), ("ne", "Emisor"), ("rr", "RFC receptor"), ("nr", "Receptor"),
        ("sub", "Subtotal"), ("des", "Descuento"), ("iva", "IVA trasladado"), ("ret", "Retenciones"),
        ("tot", "Total"), ("mon", "Moneda"), ("tc", "Tipo de cambio"), ("met", "Método"), ("fp", "Forma de pago"),
        ("uso", "Uso CFDI"), ("st", "Estatus"), ("fc", "Fecha de cancelación"), ("cpl", "Complementos"),
        ("x", "XML"), ("saldo", "Saldo insoluto"), ("l69b", "Listado 69-B"),
    };

    /// <summary>Columnas de Nómina: solo se agregan en esa pestaña.</summary>
    static readonly (string c, string t)[] ColNomina =
    {
        ("nom.curp", "CURP"), ("nom.numero", "Núm. empleado"), ("nom.fecha_pago", "Fecha de pago"),
        ("nom.desde", "Periodo desde"), ("nom.hasta", "Periodo hasta"), ("nom.dias", "Días pagados"),
        ("nom.percepciones", "Percepciones"), ("nom.deducciones", "Deducciones"), ("nom.otros", "Otros pagos"),
        ("nom.isr", "ISR retenido"), ("nom.neto", "Neto"),
    };

    /// <summary>
    /// Values of these columns are written as numeric cells when they parse as invariant-culture
    /// decimals; anything else falls back to text, so a blank amount never breaks the sheet.
    /// </summary>
    static readonly HashSet<string> Numericas = new()
    {
        "sub", "des", "iva", "ret", "tot", "tc", "saldo",
        "nom.dias", "nom.percepciones", "nom.deducciones", "nom.otros", "nom.isr", "nom.neto",
    };

    /// <summary>
    /// Valor de una columna. Una clave con punto (nom.curp) se lee del objeto anidado;
    /// los arreglos se unen con comas y la columna «x» sale como sí/no.
    /// </summary>
    static string Valor(JsonObject o, string clave)
    {
        // Only one level of nesting is read: "nom.curp" looks up "nom" and then "curp", and a
        // missing "nom" object yields null and an empty cell.
        var v = clave.Contains('.') ? o[clave.Split('.')[0]]?[clave.Split('.')[1]] : o[clave];
        if (v is null) return "";
        if (v is JsonArray a) return string.Join(", ", a.Select(x => x?.ToString()));
        var s = v.ToString();
        // Column "x" compares against the lowercase JSON literal "true"; any other value,
        // including a string "True", prints as "no".
        return clave == "x" ? (s == "true" ? "sí" : "no") : s;
    }

    static string Celda(string v, bool num, int col, int fila)
    {
        var r = ColLetra(col) + fila;
        // The value is written unchanged into <v>, so a number must already be in invariant form
        // (dot decimal separator) to be accepted here.
        return num && decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
            ? $"<c r=\"{r}\"><v>{v}</v></c>"
            : $"<c r=\"{r}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{System.Security.SecurityElement.Escape(v)}</t></is></c>";
    }

    /// <summary>
    /// Zero-based index to spreadsheet column letters, bijective base 26: 0 gives A, 25 gives Z, 26
    /// gives AA, 27 gives AB.
    /// </summary>
    static string ColLetra(int i)
    {
        string letra = "";
        i++; // se va en 1
        while (i > 0) { char c = (char)('A' + (i - 1) % 26); letra = $"{c}{letra}"; i = (i - 1) / 26; }
        return letra;
    }

    /// <summary>
    /// Escribe las filas con las columnas visibles (todas si no viene ninguna), más las
    /// de Nómina en esa pestaña y al final la nota y la categoría.
    /// </summary>
    public static void Excel(string ruta, List<JsonObject> filas, List<string> visibles, string pestana)
    {
        // An empty visible list means every base column; Nota and Categoría are always appended
        // last, whatever is visible.
        var cols = Columnas.Where(c => visibles.Count == 0 || visibles.Contains(c.c)).ToList();
        if (pestana == "nomina") cols.AddRange(ColNomina);
        cols.Add(("nota", "Nota"));
        cols.Add(("cat", "Categoría"));

        var hoja = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        hoja.Append("<row r=\"1\">");
        // Header row is row 1, so data rows start at 2 and cell references such as A2 line up with
        // the row numbers.
        for (int i = 0; i < cols.Count; i++) hoja.Append(Celda(cols[i].t, false, i, 1));
        hoja.Append("</row>");
        int fila = 2;
        foreach (var o in filas)
        {
            hoja.Append($"<row r=\"{fila}\">");
            for (int i = 0; i < cols.Count; i++) hoja.Append(Celda(Valor(o, cols[i].c), Numericas.Contains(cols[i].c), i, fila));
            hoja.Append("</row>");
            fila++;
        }
        hoja.Append("</sheetData></worksheet>");

        // ZipArchiveMode.Create fails on an existing file, so any previous export at this path is
        // removed first.
        if (File.Exists(ruta)) File.Delete(ruta);
        using var z = ZipFile.Open(ruta, ZipArchiveMode.Create);
        void Agregar(string nombre, string contenido)
        {
            // UTF-8 without a byte order mark, matching the encoding declared in each XML part.
            using var w = new StreamWriter(z.CreateEntry(nombre, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            w.Write(contenido);
        }
        Agregar("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Agregar("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        // The sheet name comes from the tab; any unrecognised tab is named CFDI.
        Agregar("xl/workbook.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"{(pestana == "nomina" ? "Nomina" : pestana == "pagos" ? "Pagos" : pestana == "retenciones" ? "Retenciones" : "CFDI")}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Agregar("xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        Agregar("xl/worksheets/sheet1.xml", hoja.ToString());
    }

}
