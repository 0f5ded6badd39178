using System;

// Una sesión abierta en el servidor.
class Sesion {
    public string Usuario;
    // ControlSesion y el hilo del latido lo leen mientras otro hilo lo pone a null
    public volatile string Pase;
    public DateTime VenceLocal;
    // dónde se llega al almacén por SFTP, según lo dice el servidor
    public string Host;
    public int Puerto;
}
