/*
 * Reads command-line flags, matched case-insensitively, and takes one of three paths: a headless
 * scheduled or manual orchestrated run that returns its exit code, a dialog that shows and copies
 * this machine's id, or the interactive dashboard window.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Talnoza.TableroFiscal;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        bool Tiene(string bandera) => args.Any(x => x.Equals(bandera, StringComparison.OrdinalIgnoreCase));
        string? Valor(string bandera) {
            // The loop stops before the last argument, so a flag given with no following value
            // yields null.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i].Equals(bandera, StringComparison.OrdinalIgnoreCase)) return args[i + 1].Trim();
            return null;
        }

        if (Tiene("--programado") || Tiene("--orquestar")) {
            string priorizar = Valor("--priorizar") ?? "";
            // Keeps only comma-separated items shaped like CFDI-R-NNNN-NN or CR-E-NNNN-NN; any
            // other value becomes empty.
            if (!Regex.IsMatch(priorizar, @"^((CFDI|CR)-[RE]-\d{4}-\d{2},?)*$")) priorizar = "";
            // With --programado the origin is "programado" even if --solo-descarga is also given.
            return Programado.Ejecutar(Tiene("--forzar"), Valor("--rfc")?.ToUpperInvariant(),
                Tiene("--programado") ? "programado" : Tiene("--solo-descarga") ? "llenado" : "manual",
                priorizar.TrimEnd(','), Tiene("--solo-descarga"));
        }

        ApplicationConfiguration.Initialize();
        if (Tiene("--equipo")) {
            string id;
            // If the id cannot be read, the error message is shown and copied instead.
            try { id = IdEquipo.Actual(); }
            catch (Exception ex) { id = ex.Message; }
            Clipboard.SetText(id);
            MessageBox.Show("Id de este equipo (copiado al portapapeles):\n\n" + id, "Tablero Fiscal");
            return 0;
        }
        Application.Run(new FormTablero(Valor("--rfc")?.ToUpperInvariant(), Valor("--pantalla")));
        return 0;
    }
}
