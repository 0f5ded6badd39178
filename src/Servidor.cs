/*
 * Sends JSON POST requests to the configured server and turns the replies into results for the
 * caller. Pedir serializes the body and posts it. It returns the HTTP status with the reply parsed
 * into a dictionary, or -1 when no reply arrived at all. Entrar maps each status to an Entrada
 * value and, on 200, builds a Sesion from the pase, vence and sftp fields. Latido hands back the
 * bare status, and Salir posts the logout and swallows its errors. AlEstado is a shared hook that
 * Estado calls only when one is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

// Cliente del servidor: HTTP con JSON, sin nada guardado en el equipo.
static class Servidor {
    public static Action<string> AlEstado;

    public static void Estado(string s) {
        // Copying the delegate to a local first means another thread clearing AlEstado between the
        // null check and the call cannot cause a null call.
        Action<string> a = AlEstado;
        if (a != null) a(s);
    }

    // Devuelve el código HTTP, o -1 si el servidor no contestó.
    static int Pedir(string ruta, object datos, out Dictionary<string, object> respuesta) {
        respuesta = null;
        var json = new JavaScriptSerializer();
        byte[] cuerpo = Encoding.UTF8.GetBytes(json.Serialize(datos));
        // TrimEnd keeps a server address that ends in "/" from producing a double slash before the
        // route.
        var rq = (HttpWebRequest)WebRequest.Create(AppConfig.Servidor.TrimEnd('/') + ruta);
        rq.Method = "POST"; rq.ContentType = "application/json"; rq.Timeout = 15000; rq.ReadWriteTimeout = 15000;
        rq.UserAgent = "TitanDrive/1.0.1";
        HttpWebResponse resp;
        try {
            using (Stream s = rq.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
            resp = (HttpWebResponse)rq.GetResponse();
        } catch (WebException e) {
            // un 4xx o 5xx llega como excepción, pero con respuesta
            resp = e.Response as HttpWebResponse;
            // A WebException with no response means the connection failed or timed out, which
            // callers see as -1.
            if (resp == null) { Util.Log("servidor sin respuesta en " + ruta + ": " + e.Message); return -1; }
        } catch (Exception e) { Util.Log("servidor sin respuesta en " + ruta + ": " + e.Message); return -1; }
        using (resp) {
            string texto = "";
            try { using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) texto = sr.ReadToEnd(); } catch { }
            try { respuesta = json.Deserialize<Dictionary<string, object>>(texto); } catch { }
            // Callers always get a dictionary after a reply. A body that is not a JSON object,
            // such as an error page, is kept whole under "error".
            if (respuesta == null) { respuesta = new Dictionary<string, object>(); respuesta["error"] = texto; }
            return (int)resp.StatusCode;
        }
    }

    public static Entrada Entrar(string usuario, string clave, string codigo, out Sesion sesion, out string detalle) {
        sesion = null; detalle = null;
        Dictionary<string, object> r;
        int c = Pedir("/entrar", new Dictionary<string, string> { { "usuario", usuario }, { "clave", clave }, { "codigo", codigo } }, out r);
        if (c == -1) return Entrada.SinConexion;
        object error;
        // The detail is read before the switch, so any status can carry the server's own error
        // text.
        if (r.TryGetValue("error", out error)) detalle = Convert.ToString(error);
        switch (c) {
            case 200: break;
            case 401: return Entrada.Credenciales;
            case 403: return Entrada.Bloqueado;
            case 409: return Entrada.OtraSesion;
            case 428: return Entrada.FaltaPasoWeb;
            default:
                // An unlisted status, such as 500 with no error field, reports "respuesta 500".
                if (detalle == null) detalle = "respuesta " + c;
                return Entrada.Error;
        }
        // A missing field, a wrong type or a bad format throws here. The catch resets sesion so a
        // half-built session is never returned.
        try {
            // sftp viene como "host:puerto"
            string sftp = (string)r["sftp"];
            // LastIndexOf splits "host:2222" into "host" and 2222. With no colon, dos is -1 and
            // Substring throws into the catch.
            int dos = sftp.LastIndexOf(':');
            sesion = new Sesion();
            sesion.Usuario = usuario;
            sesion.Pase = (string)r["pase"];
            // A vence with no zone is taken as UTC, then converted to local time.
            sesion.VenceLocal = DateTime.Parse((string)r["vence"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
            sesion.Host = sftp.Substring(0, dos);
            sesion.Puerto = int.Parse(sftp.Substring(dos + 1), CultureInfo.InvariantCulture);
        } catch (Exception e) {
            sesion = null;
            detalle = "respuesta del servidor no válida (" + e.Message + ")";
            return Entrada.Error;
        }
        Util.Log("entrada de " + usuario + ", vence " + sesion.VenceLocal);
        return Entrada.Ok;
    }

    /// <summary>
    /// Returns the raw status: the tests expect 200 for a live pase and 401 for a revoked one, and
    /// -1 means the server was unreachable.
    /// </summary>
    public static int Latido(string usuario, string pase) {
        Dictionary<string, object> r;
        return Pedir("/latido", new Dictionary<string, string> { { "usuario", usuario }, { "pase", pase } }, out r);
    }

    // Cerrar tiene que seguir aunque el servidor falle: los errores se tragan.
    public static void Salir(string pase) {
        try { Dictionary<string, object> r; Pedir("/salir", new Dictionary<string, string> { { "pase", pase } }, out r); }
        catch (Exception e) { Util.Log("salir: " + e.Message); }
    }

    /// <summary>
    /// Only writes the log line; nothing is sent to the server.
    /// </summary>
    public static void MarcarCierre() { Util.Log("sesion terminada"); }
}
