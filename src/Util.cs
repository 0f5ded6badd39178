using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

static class Util {
    static readonly object cerrojo = new object();

    // Nunca lanza: un fallo del registro no debe parar el programa.
    public static void Log(string s) {
        try {
            lock (cerrojo) {
                Directory.CreateDirectory(AppConfig.Dir);
                File.AppendAllText(Path.Combine(AppConfig.Dir, "titandrive.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + Environment.NewLine);
            }
        } catch { }
    }

    public static void BorrarCarpeta(string carpeta) {
        try { if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true); } catch { }
    }

    public static string Sha256File(string ruta) {
        using (var sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(ruta)) return Hex(sha.ComputeHash(fs));
    }

    public static string RandomToken(int bytes) {
        byte[] b = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return Hex(b);
    }

    static string Hex(byte[] b) {
        var sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // el icono de la ventana sale del propio ejecutable
    public static Icon Icono() { return Icon.ExtractAssociatedIcon(AppConfig.Yo); }

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO lii);

    // segundos desde la última tecla o movimiento del ratón en todo el equipo
    public static int SegundosSinActividad() {
        LASTINPUTINFO lii = new LASTINPUTINFO();
        lii.cbSize = (uint)Marshal.SizeOf(lii);
        if (!GetLastInputInfo(ref lii)) return 0;
        // la resta sin signo aguanta el salto del contador cada 49,7 días
        return (int)(((uint)Environment.TickCount - lii.dwTime) / 1000);
    }
}
