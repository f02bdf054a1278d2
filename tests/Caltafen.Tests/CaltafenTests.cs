using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Caltafen;
using Caltafen.Serialize;
using Xunit;

public class CaltafenTests
{
    const string Defs = "#def let \"dkli-let\"\n#def function (name, args) \"dkli-function\"\n#def return \"dkli-return\"\n" +
        "#def setm \"dkli-set-record-member-inline\"\n#pattern let \"let '$var' = 'expression'\"\n" +
        "#pattern return \"return 'expression'\"\n#pattern setm \"'$key' := 'expression'\"\n";
    const string Script = Defs + "resultado(version=\"1\") {\n#!\n  let x = 2 + 3 * 4\n  let s = \"hola \" + \"mundo\"\n#$\n" +
        "  item(valor=\"#<x>\") { \"texto #<s>\" }\n  vacio()\n}\n";
    const string Xml = "<resultado version = \"1\" ><item valor = \"14\" >texto hola mundo</item><vacio /></resultado>";

    static string Exe => typeof(Program).Assembly.Location;

    static string Dir(params string[] files)
    {
        string d = Path.Combine(Path.GetTempPath(), "caltafen-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        for (int i = 0; i < files.Length; i += 2)
            File.WriteAllText(Path.Combine(d, files[i]), files[i + 1]);
        return d;
    }

    static string Caltafen(string dir, string input, string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe, string.Join(" ", args))
        {
            WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
        };
        using (var p = Process.Start(psi))
        {
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string o = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            return o.Replace("\uFEFF", "");
        }
    }

    static string Run(string dir, params string[] args) => Caltafen(dir, "", Exe, args);

    [Fact]
    public void C1_RunsScriptToStdoutOutputAndLog()
    {
        string d = Dir("a.dkl", Script);
        Assert.Contains(Xml, Run(d, "a.dkl", "-hide-log"));
        string o = Run(d, "a.dkl", "-output:out/@id.xml", "-log:logs/@id.log", "-id:t1", "-encoding:utf8", "-hide-output");
        Assert.Contains("ID de ejecución: t1", o);
        Assert.DoesNotContain(Xml, o);
        Assert.Contains(Xml, File.ReadAllText(Path.Combine(d, "out", "t1.xml")));
        Assert.Contains("Output: out/t1.xml", File.ReadAllText(Path.Combine(d, "logs", "t1.log")));
        Assert.Equal("", Run(d, "a.dkl", "-ninja"));
        // A pattern's expression keeps its own parentheses; a def's defaults may span lines.
        d = Dir("p.dkl", "#def let \"dkli-let\"\n#pattern let \"poner '$var' ( 'expression' )\"\n" +
            "#def fila (a, b) \"fila\" (a=\"1\"\n  b=\"2\")\nr {\n#!\n  poner x ((1 + 2) * 3)\n#$\n  fila(\"#<x>\")\n}\n");
        Assert.Contains("<r ><fila a = \"9\" b = \"2\" /></r>", Run(d, "p.dkl", "-hide-log"));
    }

    [Fact]
    public void C2_ParseOnlyKeepsMarks()
    {
        string o = Run(Dir("a.dkl", Script), "a.dkl", "-parse", "-hide-log");
        Assert.Contains("<item valor = \"#&lt;x&gt;\" >texto #&lt;s&gt;</item>", o);
    }

    [Fact]
    public void C3_DepsListsIncludesThenHashes()
    {
        string d = Dir("c.dkl", "#path \"lib\"\n\n#include \"defs.dkl\"\n#include \"falta.dkl\"\nr {}\n");
        Directory.CreateDirectory(Path.Combine(d, "lib"));
        File.WriteAllText(Path.Combine(d, "lib", "defs.dkl"), Defs);
        string o = Run(d, "c.dkl", "-deps");
        Assert.Matches(@"##Includes\r?\ndefs\.dkl\t\S*defs\.dkl\tFounded\t\(3\)\tc\.dkl\r?\nfalta\.dkl\tfalta\.dkl\tNot found\t\(4\)\tc\.dkl\r?\n##", o);
    }

    [Fact]
    public void C4_MainTemplateGivesText()
    {
        string d = Dir("t.dkl", Defs + "#set \"dklgt/main-template\" \"t.tpl\"\n#set \"dklgt/empresa\" \"ACME\"\nraiz(nombre=\"Ana\") {\n#!\n" +
            "  let total = 10 * 3\n#$\n  item(n=\"1\" total=\"#<total>\") {}\n  item(n=\"2\" total=\"0\") {}\n}\n",
            "t.tpl", "Hola #<nombre> de #empresa\n##foreach(item.tpl>\nfin",
            "item.tpl", "- #<n>:#<total> de #<!nombre>");
        string o = Run(d, "t.dkl", "-hide-log");
        Assert.Matches(@"^Hola Ana de ACME\n\r\n- 1:30 de Ana\r\n- 2:0 de Ana\nfin", o);
    }

    [Fact]
    public void C5_StepByStepAnswersPrompts()
    {
        string d = Dir("a.dkl", Script);
        string o = Caltafen(d, "@\n\n!\n\n", Exe, "a.dkl", "-stepbystep", "-debugfile:a.dkl", "-hide-log");
        Assert.Contains("a.dkl Siguiente línea:10::dkli-let", o);
        Assert.Contains("@_run_settings=4 Reference", o);
        Assert.Contains("x=14", o);
        Assert.Contains(Xml, o);
        Assert.DoesNotContain("Siguiente", Caltafen(d, "", Exe, "a.dkl", "-stepbystep", "-debugfile:otro.dkl", "-hide-log"));
    }

    [Fact]
    public void C6_AutorunBesideProgram()
    {
        string app = Dir("a.dkl", Script, "autorun.cml", "a.dkl\n-hide-log\n");
        File.Copy(Exe, Path.Combine(app, "Caltafen.exe"));
        Assert.Contains(Xml, Caltafen(Dir(), "", Path.Combine(app, "Caltafen.exe")));
        File.Delete(Path.Combine(app, "autorun.cml"));
        Assert.Contains("Argumentos inválidos", Caltafen(Dir(), "", Path.Combine(app, "Caltafen.exe")));
    }

    const string Functions = Defs + "#!\n\"dkli-program\"(name=\"p\") {\n  function(\"externa\", \"a\") {\n" +
        "    function(\"interna\", \"b\") {\n      return b * 2\n    }\n    return interna(a) + 1\n  }\n" +
        "  let r = externa(@context.n)\n  @context.resultado := r\n  @context.datos.nombre := \"x\" + @context.cmd\n#$\n  salida(r=\"#<r>\") {}\n#!\n}\n";

    [Fact]
    public void C7_RunTwiceInOneProcessAndJson()
    {
        string f = Path.Combine(Dir("f.dkl", Functions), "f.dkl");
        for (int n = 3; n <= 5; n += 2)
        {
            var ctx = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["n"] = n, ["cmd"] = "vsd" };
            Assert.Contains("<salida r = \"" + (2 * n + 1) + "\" />", Program.Run(f, "context", ctx));
            Assert.Equal(2m * n + 1, ctx["resultado"]);
            ctx["lista"] = new List<object> { 1.5m, null, true, "a\"b" };
            ctx["efirma"] = new Uri("http://127.0.0.1/");
            Assert.Equal("{\"n\":" + n + ",\"cmd\":\"vsd\",\"resultado\":" + (2 * n + 1) + ",\"datos\":{\"nombre\":\"xvsd\"}," +
                "\"lista\":[1.5,null,true,\"a\\\"b\"],\"efirma\":\"http://127.0.0.1/\"}", JSON.To(ctx));
        }
        var data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["n"] = 1, ["cmd"] = "" };
        Assert.Contains("<salida r = \"3\" />", Program.RunCode(Functions, "context", data));
        Assert.Contains("<v x = \"1\" />", Program.RunCode(Defs + "r {\n#!\n  let x = 1 < 2 * 3 + 4\n#$\n  v(x=\"#<x>\") {}\n}\n", "", null));
        Assert.Equal(3m, new Engine("1 + /* dos */ 2") { ExcluirComentariosTipoC = true }.EVal().NumericValue);
    }

    [Fact]
    public void Errors_ReachTheCallerOrTheConsole()
    {
        string d = Dir("bad.dkl", "x {\n", "f.dkl", Functions, "m.dkl", "#include \"falta.dkl\"\nr {}\n",
            "l.dkl", "#def fila (a) \"fila\" (a=\"1\"\n  b=\"2\")\nr {\n  f(x=\"1\"\n    y=\"2\")\n  b ( ) )\n}\n");
        Assert.Contains("{110} Error de sintaxis", Run(d, "bad.dkl", "-hide-log"));
        Assert.Contains("[Ln= 6]", Run(d, "l.dkl", "-hide-log"));
        Assert.Equal("", Run(d, "bad.dkl", "-hide-log", "-hide-critical"));
        Assert.Contains("No se puede encontrar el archivo falta.dkl", Run(d, "m.dkl", "-hide-log"));
        var ex = Assert.Throws<DKLException>(() => Program.Run(Path.Combine(d, "f.dkl"), "context", new Dictionary<string, object>()));
        Assert.Equal(16, ex.Position);
        Assert.Contains("[f.dkl]", ex.Message);
        Assert.Contains("no reconocida", Assert.ThrowsAny<Exception>(() => Program.RunCode("#!\n\"dkli-call\"(expression=\"nada(1)\") {}\n", "", null)).Message);
    }
}
