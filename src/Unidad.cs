using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

// La unidad de disco: rclone monta el almacén SFTP de la sesión en una letra libre y se
// le pregunta por su control remoto (solo en localhost) cómo va la cola de subidas.
class Unidad {
    public string Letra;
    public string Error;
    private Process rclone;
    private int puertoControl;
    private volatile int rechazados;

    public bool Montar(Sesion s) {
        // de la Z: hacia atrás, la primera letra que no existe
        for (char l = 'Z'; l >= 'D' && Letra == null; l--)
            if (!Directory.Exists(l + ":\\")) Letra = l + ":";
        if (Letra == null) { Error = "No queda ninguna letra de unidad libre."; return false; }
        string oculta;
        try { oculta = Ejecutar("obscure " + s.Pase).Trim(); }
        catch (Exception e) { Util.Log("rclone obscure: " + e.Message); Error = "No se pudo arrancar el componente de la unidad."; return false; }
        puertoControl = PuertoLibre();
        var psi = new ProcessStartInfo(AppConfig.Rclone, "mount :sftp: " + Letra
            + " --sftp-host " + s.Host + " --sftp-port " + s.Puerto + " --sftp-user \"" + s.Usuario + "\" --sftp-pass " + oculta
            + " --vfs-cache-mode writes --cache-dir \"" + AppConfig.Cache + "\""
            + " --rc --rc-addr 127.0.0.1:" + puertoControl + " --rc-no-auth");
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        try { rclone = Process.Start(psi); }
        catch (Exception e) { Util.Log("rclone mount: " + e.Message); Error = "No se pudo arrancar el componente de la unidad."; return false; }
        // la unidad está lista cuando el control remoto tiene la unidad (vfs/stats) y su raíz existe
        for (int i = 0; i < 120; i++) {
            if (rclone.HasExited) {
                Util.Log("rclone termino con codigo " + rclone.ExitCode);
                Error = "No se pudo abrir la unidad (el componente de disco terminó con código " + rclone.ExitCode + ").";
                return false;
            }
            if (Consultar("vfs/stats") != null && Directory.Exists(Letra + Path.DirectorySeparatorChar)) { Util.Log("unidad " + Letra + " montada"); return true; }
            Thread.Sleep(250);
        }
        Desmontar();
        Error = "La unidad no respondió a tiempo. Inténtalo de nuevo.";
        return false;
    }

    public int SubidasPendientes() {
        // rechazados: los archivos cuyo último intento de subida falló (core/transferred los da
        // del más antiguo al más nuevo; un reintento es otra entrada con el mismo nombre)
        Dictionary<string, object> t = Consultar("core/transferred");
        if (t != null) {
            var fallo = new Dictionary<string, bool>();
            foreach (Dictionary<string, object> x in (IEnumerable)t["transferred"]) fallo[(string)x["name"]] = (string)x["error"] != "";
            int n = 0;
            foreach (bool f in fallo.Values) if (f) n++;
            rechazados = n;
        }
        Dictionary<string, object> r = Consultar("vfs/stats");
        if (r == null || !r.ContainsKey("diskCache")) return -1;
        var cache = (Dictionary<string, object>)r["diskCache"];
        return Convert.ToInt32(cache["uploadsInProgress"]) + Convert.ToInt32(cache["uploadsQueued"]);
    }

    public int Rechazados() { return rechazados; }

    public bool Viva() {
        try { return rclone != null && !rclone.HasExited; } catch { return false; }
    }

    // core/quit deja que rclone desmonte limpio; si no sale a tiempo, se mata. Después se
    // borran las copias temporales de la caché.
    public void Desmontar() {
        if (rclone == null) return;
        Consultar("core/quit");
        try {
            if (!rclone.WaitForExit(10000)) { rclone.Kill(); rclone.WaitForExit(5000); }
        } catch (Exception e) { Util.Log("desmontar: " + e.Message); }
        Util.BorrarCarpeta(AppConfig.Cache);
        Util.Log("unidad desmontada");
    }

    public static bool WinFspInstalado() {
        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\WinFsp"))
            return k != null && k.GetValue("InstallDir") != null;
    }

    private static string Ejecutar(string argumentos) {
        var psi = new ProcessStartInfo(AppConfig.Rclone, argumentos);
        psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi)) {
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("rclone " + argumentos.Split(' ')[0] + " termino con codigo " + p.ExitCode);
            return salida;
        }
    }

    private static int PuertoLibre() {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    // null si rclone no contesta
    private Dictionary<string, object> Consultar(string orden) {
        try {
            var rq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + puertoControl + "/" + orden);
            rq.Method = "POST"; rq.ContentType = "application/json"; rq.Timeout = 5000; rq.Proxy = null;
            byte[] vacio = Encoding.ASCII.GetBytes("{}");
            using (Stream s = rq.GetRequestStream()) s.Write(vacio, 0, vacio.Length);
            using (var resp = (HttpWebResponse)rq.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream()))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        } catch { return null; }
    }
}
