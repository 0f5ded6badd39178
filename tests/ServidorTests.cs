/*
 * Drives Servidor against the test server: login, heartbeat, logout, each status-to-Entrada
 * mapping, lockout and an unreachable server.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class ServidorTests {
    [Fact]
    public void Entrar_abre_sesion_el_latido_la_mantiene_y_Salir_revoca_el_pase() {
        Sesion s = Apoyo.Entrar("ana", "ana-2026");
        Assert.Equal("ana", s.Usuario);
        // A session is expected to last about 30 minutes. The 29–31 range allows for the time the
        // request takes.
        Assert.InRange((s.VenceLocal - DateTime.Now).TotalMinutes, 29, 31);
        Assert.Equal(200, Servidor.Latido("ana", s.Pase));
        Servidor.Salir(s.Pase);
        Assert.Equal(401, Servidor.Latido("ana", s.Pase));
        // revocado el pase, el mismo usuario entra otra vez en seguida
        Servidor.Salir(Apoyo.Entrar("ana", "ana-2026").Pase);
    }

    [Fact]
    public void Cada_respuesta_del_servidor_da_su_Entrada() {
        Assert.Equal(Entrada.Bloqueado, Apoyo.Intentar("carla", "carla-2026"));
        Assert.Equal(Entrada.FaltaPasoWeb, Apoyo.Intentar("dario", "dario-2026"));
        // These accounts are set up on the test server. Bruno needs a TOTP code, so logging in
        // without one gives Credenciales.
        Assert.Equal(Entrada.Credenciales, Apoyo.Intentar("bruno", "bruno-2026"));
        Sesion s = Apoyo.Entrar("bruno", "bruno-2026", Apoyo.Codigo("bruno"));
        // A second login while the first session is open gives OtraSesion. Salir then releases it.
        Assert.Equal(Entrada.OtraSesion, Apoyo.Intentar("bruno", "bruno-2026", Apoyo.Codigo("bruno")));
        Servidor.Salir(s.Pase);
    }

    [Fact]
    public void Tres_fallos_bloquean_el_equipo_y_un_servidor_parado_es_SinConexion() {
        // un servidor aparte, para que el bloqueo no alcance a las demás pruebas
        string principal = AppConfig.Servidor;
        var libre = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 and stopping at once finds a free port for the separate server.
        libre.Start(); int puerto = ((IPEndPoint)libre.LocalEndpoint).Port; libre.Stop();
        var aparte = Apoyo.Python("--puerto " + puerto + " --datos \"" + Apoyo.Datos + "\"");
        try {
            AppConfig.Servidor = "http://127.0.0.1:" + puerto;
            // el primer fallo es el que encuentra al servidor ya en marcha
            Apoyo.Esperar(() => Apoyo.Intentar("ana", "mala") != Entrada.SinConexion, "servidor aparte");
            Assert.Equal(Entrada.Credenciales, Apoyo.Intentar("ana", "mala"));
            Assert.Equal(Entrada.Credenciales, Apoyo.Intentar("ana", "mala"));
            // After three failures even the right password gets Bloqueado.
            Assert.Equal(Entrada.Bloqueado, Apoyo.Intentar("ana", "ana-2026"));
            aparte.Kill(); aparte.WaitForExit();
            // With the process killed, Pedir returns -1, which Entrar reports as SinConexion.
            Assert.Equal(Entrada.SinConexion, Apoyo.Intentar("ana", "ana-2026"));
        } finally {
            if (!aparte.HasExited) aparte.Kill();
            // AppConfig.Servidor is a static field read by every test, so it must be restored.
            AppConfig.Servidor = principal;
        }
    }
}
