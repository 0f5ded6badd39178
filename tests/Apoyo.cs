using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Las pruebas comparten el servidor de prueba y la letra de unidad: una detrás de otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// tests/run deja en RAIZ la carpeta del proyecto y en DATOS la del servidor de prueba.
static class Apoyo {
    public static readonly string Stubs = Path.Combine(Environment.GetEnvironmentVariable("RAIZ"), "stubs");
    public static readonly string Datos = Environment.GetEnvironmentVariable("DATOS");

    public static Sesion Entrar(string usuario, string clave, string codigo = "") {
        Sesion s; string detalle;
        Entrada r = Servidor.Entrar(usuario, clave, codigo, out s, out detalle);
        Assert.True(r == Entrada.Ok, r + ": " + detalle);
        return s;
    }

    public static Entrada Intentar(string usuario, string clave, string codigo = "") {
        Sesion s; string detalle;
        return Servidor.Entrar(usuario, clave, codigo, out s, out detalle);
    }

    public static Process Python(string argumentos) {
        var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "servidor.py") + "\" " + argumentos);
        psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
        return Process.Start(psi);
    }

    // el código TOTP de ahora, el mismo que comprueba el servidor
    public static string Codigo(string usuario) {
        using (Process p = Python("--codigo " + usuario)) return p.StandardOutput.ReadToEnd().Trim();
    }

    public static void Esperar(Func<bool> condicion, string que) {
        for (int i = 0; i < 120; i++) { if (condicion()) return; Thread.Sleep(250); }
        Assert.Fail("no llegó: " + que);
    }
}
