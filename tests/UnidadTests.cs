/*
 * Mounts the drive on a real session and checks that writes reach the server's data folder. It
 * also fills the server folder to see how a rejected upload is counted.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class UnidadTests {
    [Fact]
    public void Lo_escrito_en_la_unidad_llega_al_servidor_y_Desmontar_la_apaga() {
        Sesion s = Apoyo.Entrar("ana", "ana-2026");
        var u = new Unidad();
        try {
            Assert.True(u.Montar(s), u.Error);
            File.WriteAllText(Path.Combine(u.Letra, "unidad.txt"), "hola");
            string enServidor = Path.Combine(Apoyo.Datos, "ana", "unidad.txt");
            // Both conditions are needed: -1, meaning stats are unavailable, is not 0, and an
            // empty queue alone does not prove the file arrived.
            Apoyo.Esperar(() => u.SubidasPendientes() == 0 && File.Exists(enServidor), "la subida");
            Assert.Equal("hola", File.ReadAllText(enServidor));
            Assert.True(u.Viva());
        } finally {
            u.Desmontar();
            Servidor.Salir(s.Pase);
        }
        Assert.False(u.Viva());
        Assert.False(Directory.Exists(AppConfig.Cache));
    }

    // la carpeta de ana en el servidor, llena: un tmpfs de 1 MB (las pruebas corren como root)
    [Fact]
    public void Un_archivo_que_el_servidor_no_acepta_cuenta_como_rechazado_y_sigue_en_la_cola() {
        string carpeta = Path.Combine(Apoyo.Datos, "ana");
        Directory.CreateDirectory(carpeta);
        // A 1 MB tmpfs over ana's folder makes the server run out of space.
        Process.Start("mount", "-t tmpfs -o size=1m tmpfs \"" + carpeta + "\"").WaitForExit();
        var u = new Unidad();
        Sesion s = null;
        try {
            s = Apoyo.Entrar("ana", "ana-2026");
            Assert.True(u.Montar(s), u.Error);
            // 2 << 20 is 2,097,152 bytes, twice the tmpfs size, so the upload cannot fit.
            File.WriteAllBytes(Path.Combine(u.Letra, "grande.bin"), new byte[2 << 20]);
            // The failed file is expected to stay queued (1 pending) and also count as rejected
            // (1).
            Apoyo.Esperar(() => u.SubidasPendientes() == 1 && u.Rechazados() == 1, "el rechazo");
        } finally {
            u.Desmontar();
            if (s != null) Servidor.Salir(s.Pase);
            // Lazy unmount (-l) detaches the tmpfs even if the server still has it busy.
            Process.Start("umount", "-l \"" + carpeta + "\"").WaitForExit();
        }
    }
}
