/*
 * Checks when ControlSesion ends a session, first with a real mount and upload queue, then with a
 * Unidad that was never mounted.
 */
using System;
using System.IO;
using Xunit;

public class ControlTests {
    [Fact]
    public void El_tiempo_cumplido_espera_a_la_cola_y_Cerrar_desmonta_y_revoca() {
        Sesion s = Apoyo.Entrar("ana", "ana-2026");
        string pase = s.Pase;
        var u = new Unidad();
        Assert.True(u.Montar(s), u.Error);
        // With 0 as the third argument, the test expects the session time to count as already
        // reached.
        var c = new ControlSesion(s, u, 0);
        // con el tiempo cumplido y una subida en cola, la sesión sigue abierta
        File.WriteAllText(Path.Combine(u.Letra, "control.txt"), "hola");
        Apoyo.Esperar(() => c.Pendientes > 0, "la subida en cola");
        Assert.Null(c.Revisar());
        // Once the queued upload drains, Revisar reports the time-out.
        Apoyo.Esperar(() => c.Revisar() == "Se cumplió el tiempo de la sesión.", "el cierre por tiempo");

        c.Cerrar("prueba");
        Assert.False(u.Viva());
        Assert.Null(s.Pase);
        // The pase was copied before Cerrar because Cerrar sets s.Pase to null, and the server
        // must reject the old one.
        Assert.Equal(401, Servidor.Latido("ana", pase));
        Assert.True(File.Exists(Path.Combine(Apoyo.Datos, "ana", "control.txt")));
    }

    [Fact]
    public void Sin_la_unidad_viva_se_cierra_al_momento() {
        var s = new Sesion { Usuario = "ana", Pase = "sin-valor", VenceLocal = DateTime.Now.AddMinutes(30) };
        // A Unidad that was never mounted is not Viva, since it has no process.
        var c = new ControlSesion(s, new Unidad(), 10);
        Assert.Equal("La unidad se desconectó.", c.Revisar());
        c.Cerrar("prueba");
    }
}
