using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// TitanDrive: escritorio de Windows que monta un almacén privado como una unidad.

static class Programa {
    // Punto de entrada. Instala si hace falta y después abre la ventana de entrada.
    [STAThread]
    static int Main(string[] args) {
        // An empty argument list gives an empty string, which matches no switch and leads to the
        // normal start.
        string arg0 = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // Los instaladores sin ventana solo ejecutan el programa; el primer argumento les dice qué hacer y el código de salida indica si salió bien.
        if (arg0 == "--instalar-silencioso") {
            // Silent install shows no window; progress goes only to the log, and the exit code
            // reports the result.
            try { Instalador.Instalar(delegate(string s) { Util.Log("instalacion: " + s); }); return 0; }
            catch (Exception e) { Util.Log("error de instalacion: " + e.Message); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (arg0 == "--desinstalar") {
            if (MessageBox.Show("¿Quitar TitanDrive de este equipo?\n\nTus archivos en el servidor no se tocan.", "TitanDrive", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                Instalador.Desinstalar();
                MessageBox.Show("TitanDrive se quitó de este equipo.", "TitanDrive", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 0;
        }
        // The Local\ prefix limits the single-copy check to the current user session.
        bool primera; var mutex = new Mutex(true, "Local\\TitanDrive.Unico", out primera);
        try {
        if (!primera) { MessageBox.Show("TitanDrive ya está abierto.", "TitanDrive", MessageBoxButtons.OK, MessageBoxIcon.Information); return 0; }
        Util.BorrarCarpeta(AppConfig.Cache);
        // La primera vez, o si se abrió antes de instalarse, primero se instala.
        if (!Instalador.SoyLaCopiaInstalada || !Instalador.Instalado) {
            using (var v = new VentanaInstalar()) { Application.Run(v); if (!v.Hecho) return 0; }
            // The mutex is released before the installed copy starts, so that copy can take it and
            // does not see itself as a second instance.
            if (!Instalador.SoyLaCopiaInstalada) { mutex.ReleaseMutex(); try { Process.Start(AppConfig.ExeInstalado); }
                catch (Exception e) { Util.Log("no se pudo abrir la copia instalada: " + e.Message); MessageBox.Show("TitanDrive se instaló, pero no se pudo abrir: " + e.Message, "TitanDrive", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
                return 0; }
        }
        Application.Run(new VentanaEntrada());
        Util.BorrarCarpeta(AppConfig.Cache);
        } finally { mutex.Dispose(); }
        return 0;
    }
}

enum Entrada { Ok, Credenciales, Bloqueado, SinConexion, FaltaPasoWeb, OtraSesion, Error }
