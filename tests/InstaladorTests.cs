/*
 * Runs a real install and uninstall against the per-user registry and install folder.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class InstaladorTests {
    const string Entrada = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TitanDrive";

    [Fact]
    public void Instalar_con_los_componentes_copia_el_exe_y_registra_y_Desinstalar_lo_quita() {
        // stubs/preparar ya dejó rclone.exe y el registro de WinFsp: no se descarga nada
        var pasos = new List<string>();
        Instalador.Instalar(pasos.Add);
        // The components were prepared beforehand, so no step may report a download.
        Assert.DoesNotContain(pasos, p => p.StartsWith("Descargando"));
        // Equal hashes show the installed exe is a byte-for-byte copy of the running assembly.
        Assert.Equal(Util.Sha256File(AppConfig.Yo), Util.Sha256File(AppConfig.ExeInstalado));
        Assert.True(Instalador.Instalado);
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Entrada))
            Assert.Equal("\"" + AppConfig.ExeInstalado + "\" --desinstalar", k.GetValue("UninstallString"));

        // The cache is created here so the test can see Desinstalar remove it.
        Directory.CreateDirectory(AppConfig.Cache);
        Instalador.Desinstalar();
        Assert.Null(Registry.CurrentUser.OpenSubKey(Entrada));
        Assert.False(Directory.Exists(AppConfig.Cache));
    }
}
