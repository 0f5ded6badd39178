using System;
using System.IO;
using System.Reflection;

// Ajustes del programa: carpetas, tiempos y dirección del servidor.
static class AppConfig {
    // Carpeta de instalación por usuario: no pide permisos de administrador.
    public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TitanDrive");
    public static readonly string ExeInstalado = Path.Combine(Dir, "TitanDrive.exe");
    public static readonly string Rclone = Path.Combine(Dir, "rclone.exe");
    public static readonly string Yo = Assembly.GetExecutingAssembly().Location;
    // caché de archivos de rclone: se borra al empezar, al desmontar, al salir y al desinstalar
    public static readonly string Cache = Path.Combine(Dir, "cache");
    public const int InactividadSeg = 300;
    public static readonly bool Oculto = Array.Exists(Environment.GetCommandLineArgs(), delegate(string a) { return a.ToLowerInvariant() == "--oculto"; });
    public static string Servidor = Environment.GetEnvironmentVariable("TITANDRIVE_SERVIDOR") ?? "http://localhost:8080";
}
