/*
 * Installs the desktop program for the current user. It copies the running executable into the
 * install folder, downloads two components, checks each download against a SHA-256 fingerprint
 * written in the code, then creates shortcuts and a per-user uninstall entry. Instalar runs these
 * steps in order and reports progress through a callback; VentanaInstalar runs it on a background
 * thread and passes each message back to its window. Components already found are skipped, so a
 * retry resumes from whatever is still missing. Desinstalar removes shortcuts and the registry
 * entry, then schedules deletion of the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Instalación de escritorio, con ventana. Se descargan dos componentes oficiales (rclone y WinFsp), se comprueba cada uno por su huella SHA-256
// escrita en el código, y solo entonces se aceptan. Nunca se instala algo que no haya pasado esa comprobación.

static class Instalador {
    // está instalada solo si existen los tres componentes.
    public static bool Instalado { get { return File.Exists(AppConfig.ExeInstalado) && File.Exists(AppConfig.Rclone) && Unidad.WinFspInstalado(); } }
    /// <summary>
    /// Compares normalized full paths case-insensitively, so a relative or differently cased launch
    /// path still counts as the installed copy.
    /// </summary>
    public static bool SoyLaCopiaInstalada { get { return string.Equals(Path.GetFullPath(AppConfig.Yo), Path.GetFullPath(AppConfig.ExeInstalado), StringComparison.OrdinalIgnoreCase); } }

    /// <summary>
    /// Streams into a sibling ".descarga" file and moves it onto destino only after the fingerprint
    /// matches, so a mismatching download never replaces the destination; a mismatch deletes the
    /// temporary file and throws.
    /// </summary>
    static void Descargar(string url, string destino, string sha, Action<string> decir, string nombre) {
        // Assigning replaces the process-wide set of enabled protocols with TLS 1.2 alone.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string tmp = destino + ".descarga";
        var rq = (HttpWebRequest)WebRequest.Create(url);
        // Timeout bounds getting the response; ReadWriteTimeout bounds each read from the stream.
        rq.UserAgent = "TitanDrive/1.0.1"; rq.Timeout = 30000; rq.ReadWriteTimeout = 60000;
        using (var resp = (HttpWebResponse)rq.GetResponse())
        using (Stream origen = resp.GetResponseStream())
        using (FileStream fs = File.Create(tmp)) {
            byte[] buf = new byte[81920]; long tam = resp.ContentLength; long leidos = 0; int n;
            int pct = -1;
            while ((n = origen.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, n); leidos += n;
                // ContentLength is -1 when the server sends none, so progress then stays at 0%.
                // Example: 3,000,000 of 20,000,000 bytes gives 15.
                int p = tam > 0 ? (int)(leidos * 100 / tam) : 0;
                // Reports only on entering a new 5-point band, starting from -1 so the first chunk
                // always reports: 14% is band 2 and 15% is band 3, giving at most 21 messages
                // rather than one per 80 KB chunk.
                if (p / 5 != pct) { pct = p / 5; decir("Descargando " + nombre + "... " + p + "%"); } }
        }
        string huella = Util.Sha256File(tmp);
        if (!string.Equals(huella, sha, StringComparison.OrdinalIgnoreCase)) {
            File.Delete(tmp);
            throw new InvalidOperationException("La descarga de " + nombre + " no pasó la verificación. No se instaló nada.");
        }
        // File.Move fails if the target exists, so any old file is removed first.
        if (File.Exists(destino)) File.Delete(destino);
        File.Move(tmp, destino);
    }

    /// <summary>
    /// Any failure throws with a message meant for the user, and earlier steps stay done. The copy
    /// comes first because the shortcuts and registry values point at ExeInstalado.
    /// </summary>
    public static void Instalar(Action<string> decir) {
        Directory.CreateDirectory(AppConfig.Dir);
        decir("Copiando TitanDrive...");
        // Overwrites an existing installed copy; skipped when already running from it, because the
        // source and target would be the same file.
        if (!SoyLaCopiaInstalada) File.Copy(AppConfig.Yo, AppConfig.ExeInstalado, true);

        if (!File.Exists(AppConfig.Rclone)) {
            string zip = Path.Combine(AppConfig.Dir, "rclone.zip");
            Descargar("https://github.com/rclone/rclone/releases/download/v1.76.0/rclone-v1.76.0-windows-amd64.zip", zip, "8b4fd2737ade4e70c057ef4a49deb7cffe94b0fb9d7587c189d149823f21a1dc", decir, "componente 1 de 2");
            decir("Desempaquetando...");
            using (var za = ZipFile.OpenRead(zip)) {
                // Takes only the executable, at its exact path inside the archive; any other
                // layout throws. The zip is deleted only on success, and a later retry overwrites
                // it.
                ZipArchiveEntry ent = za.GetEntry("rclone-v1.76.0-windows-amd64/rclone.exe");
                if (ent == null) throw new InvalidOperationException("El paquete descargado no tiene el contenido esperado.");
                ent.ExtractToFile(AppConfig.Rclone, true);
            }
            File.Delete(zip);
        }

        if (!Unidad.WinFspInstalado()) {
            // A random suffix keeps leftover or concurrent installer files in the temp folder from
            // colliding.
            string msi = Path.Combine(Path.GetTempPath(), "titandrive-winfsp-" + Util.RandomToken(4) + ".msi");
            Descargar("https://github.com/winfsp/winfsp/releases/download/v2.2/winfsp-2.2.26323.msi", msi, "36ce01f9eedbbe6842b7fb4bedc79d7d4f71983e8aceb6877b46a07b331c7e19", decir, "componente 2 de 2");
            decir("Instalando el componente de disco. Acepta el aviso de Windows...");
            var psi = new ProcessStartInfo("msiexec.exe", "/i \"" + msi + "\" /passive /norestart");
            // Shell execute with "runas" raises the Windows elevation prompt; declining it
            // surfaces as Win32Exception, which becomes the cancellation message.
            psi.UseShellExecute = true; psi.Verb = "runas";
            int code = -1;
            try { using (Process p = Process.Start(psi)) { p.WaitForExit(); code = p.ExitCode; } }
            catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException("La instalación se canceló en el aviso de Windows."); }
            try { File.Delete(msi); } catch { }
            Util.Log("componente de disco: el instalador de Windows termino con codigo " + code);
            // Windows Installer code 3010 means success with a restart pending, so it counts as
            // success; 1618 means another installation is already running.
            if (code == 3010) code = 0;
            if (code == 1618) throw new InvalidOperationException("Windows está instalando otra cosa en este momento. Espera un minuto y pulsa Reintentar.");
            // Success is judged by detecting the component afterwards, not by the exit code, which
            // only appears in the message.
            if (!Unidad.WinFspInstalado()) throw new InvalidOperationException("No se pudo instalar el componente de disco (código " + code + ").");
        }

        decir("Creando accesos directos...");
        Acceso(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TitanDrive.lnk"));
        Acceso(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TitanDrive.lnk"));

        // The per-user Uninstall key lists the program among installed apps; UninstallString
        // relaunches the installed copy with --desinstalar.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TitanDrive")) {
            k.SetValue("DisplayName", "TitanDrive");
            k.SetValue("DisplayVersion", "1.0.1");
            k.SetValue("Publisher", "TitanDrive");
            k.SetValue("InstallLocation", AppConfig.Dir);
            k.SetValue("DisplayIcon", AppConfig.ExeInstalado);
            k.SetValue("UninstallString", "\"" + AppConfig.ExeInstalado + "\" --desinstalar");
            // These values tell Windows to offer no Modify or Repair options for the entry.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        Util.Log("instalado 1.0.1");
    }

    /// <summary>
    /// Builds a .lnk through the WScript.Shell COM object by late binding. Every error is
    /// swallowed, so a missing shortcut never fails the install.
    /// </summary>
    static void Acceso(string lnk) {
        try {
            Type tipoShell = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(tipoShell);
            object acceso = tipoShell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type tipoAcceso = acceso.GetType();
            tipoAcceso.InvokeMember("TargetPath", BindingFlags.SetProperty, null, acceso, new object[] { AppConfig.ExeInstalado });
            tipoAcceso.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, acceso, new object[] { AppConfig.Dir });
            tipoAcceso.InvokeMember("Description", BindingFlags.SetProperty, null, acceso, new object[] { "TitanDrive" });
            tipoAcceso.InvokeMember("Save", BindingFlags.InvokeMethod, null, acceso, null);
            Marshal.ReleaseComObject(acceso);
            Marshal.ReleaseComObject(shell);
        } catch { }
    }

    /// <summary>
    /// Each removal ignores its own errors, so one failure does not stop the rest.
    /// </summary>
    public static void Desinstalar() {
        Util.BorrarCarpeta(AppConfig.Cache);
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TitanDrive.lnk")); } catch { }
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TitanDrive.lnk")); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TitanDrive", false); } catch { }
        // El ejecutable no se puede borrar a sí mismo mientras corre: un comando lo borra a él y a la carpeta cuando este proceso ya ha salido.
        var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + AppConfig.Dir + "\"");
        // Runs hidden, without the shell. The ping gives this process about two seconds to exit
        // and release its executable before rmdir deletes the folder with it.
        psi.CreateNoWindow = true; psi.UseShellExecute = false;
        try { Process.Start(psi); } catch { }
    }
}

class VentanaInstalar : Form {
    Label lbEstado; Button bt;
    /// <summary>
    /// Set only after Instalar returns without an exception; the caller reads it once the window
    /// has closed.
    /// </summary>
    public bool Hecho;
    public VentanaInstalar() {
        WidgetFactory.Base(this, "Instalar TitanDrive", 420, 250);
        WidgetFactory.Etiqueta(this, "TitanDrive", 30, 22, 360, 20f, true, WidgetFactory.Texto);
        Label d = WidgetFactory.Etiqueta(this, "Se instalará TitanDrive en este equipo, con dos componentes que se descargan de sus sitios oficiales. Windows pedirá permiso una vez para el componente de disco.", 30, 70, 360, 9.5f, false, WidgetFactory.Suave);
        d.Height = 62;
        lbEstado = WidgetFactory.Etiqueta(this, "", 30, 140, 360, 9.5f, false, WidgetFactory.Texto);
        lbEstado.Height = 40;
        bt = WidgetFactory.Boton(this, "Instalar", 30, 190, 360, 42, WidgetFactory.Acento);
        bt.Click += delegate {
            bt.Enabled = false; bt.Text = "Instalando...";
            // Keeps the window responsive during downloads; every UI change goes back through
            // BeginInvoke.
            var th = new Thread(delegate() {
                string error = null;
                // BeginInvoke throws once the window handle is gone; swallowing that lets the
                // install continue after the window closes.
                try { Instalador.Instalar(delegate(string s) { try { this.BeginInvoke((MethodInvoker)delegate { lbEstado.Text = s; }); } catch { } }); }
                catch (Exception e) { error = e.Message; Util.Log("error de instalacion: " + e.Message); }
                try {
                    this.BeginInvoke((MethodInvoker)delegate {
                        // On failure the button is re-enabled as Reintentar, and Instalar then
                        // skips the components it already finished.
                        if (error == null) { Hecho = true; Close(); }
                        else { lbEstado.Text = error; lbEstado.ForeColor = WidgetFactory.Alerta; bt.Enabled = true; bt.Text = "Reintentar"; }
                    });
                } catch { }
            });
            // Background so an abandoned install does not keep the process alive; STA because
            // Acceso uses a COM object.
            th.IsBackground = true; th.SetApartmentState(ApartmentState.STA); th.Start();
        };
    }
}
