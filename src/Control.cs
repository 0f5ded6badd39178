/*
 * Logs a user in, mounts a remote drive for a chosen number of minutes, and tears it down again.
 * VentanaEntrada collects credentials and a duration, runs Servidor.Entrar and Unidad.Montar on a
 * worker thread, and on success hides itself while a modal VentanaSesion runs over a new
 * ControlSesion. ControlSesion starts two background threads: one sends a heartbeat every 30 s and
 * flags a server cutoff, the other polls the upload queue every 2.5 s; the window reads their
 * results through volatile fields. A 500 ms timer in the session window calls Revisar, and any
 * reason it returns goes to Cerrar, which unmounts and revokes on a worker thread before closing
 * the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Coordina la sesion: cuenta atras, latido, y el cierre AUTOMATICO por tiempo o
// por inactividad. Un archivo que llega al final se pierde, asi que hay margen.
class ControlSesion
{
    public readonly Sesion Session;
    public readonly Unidad Unit;
    public readonly DateTime Inicio = DateTime.Now;
    /// <summary>
    /// Requested end of the session, capped at Tope below. For example, 30 minutes requested with a
    /// token that expires 20 minutes after Inicio gives a cap of Inicio + 19:15, so the session
    /// ends at 19:15.
    /// </summary>
    public readonly DateTime Limite;
    /// <summary>
    /// Hard deadline 45 s before the local token expiry; Revisar closes at this point even while
    /// uploads are still queued.
    /// </summary>
    public readonly DateTime Tope;
    // todo lo que retocan los hilos de fondo es volatil: la ventana lo lee
    // desde su propio hilo
    private volatile int enCola;
    /// <summary>
    /// Latest count of uploads the unit reports as rejected; each poll replaces it rather than
    /// adding to it.
    /// </summary>
    private volatile int rechazados;
    private volatile bool parar;
    /// <summary>
    /// Set only by the heartbeat thread on a 401 or 403 reply; Revisar turns it into a closing
    /// reason on the next timer tick.
    /// </summary>
    private volatile bool cortada;
    private Thread sondeo;
    private Thread latido;

    public ControlSesion(Sesion s, Unidad u, double minutos)
    {
        Session = s;
        Unit = u;
        Limite = Inicio.AddMinutes(minutos);
        // el token caduca y el servidor corta la unidad, asi que nunca se pasa de
        // Tope aunque el tiempo pedido sea mayor
        Tope = s.VenceLocal.AddSeconds(-45);
        if (Limite > Tope) Limite = Tope;

        latido = new Thread(delegate()
        {
            while (!parar)
            {
                // reparte los 30 s del latido en golpecitos de 250 ms, asi Salir responde rapido
                for (int i = 0; i < 120 && !parar; i++) Thread.Sleep(250);
                // The token is copied once, so the null test and the heartbeat both use the same
                // value even if Cerrar clears Session.Pase in between.
                string p = Session.Pase;
                if (parar) break;
                if (p == null) return; // sesion salida a mano
                // Only 401 and 403 end the loop; any other returned code is ignored and the next
                // beat is tried 30 s later.
                int c = Servidor.Latido(Session.Usuario, p);
                // el servidor cortó la sesión (ej. echó al usuario de la unidad):
                // se cierra en vez de dejar la unidad zombi
                if (c == 401 || c == 403) { cortada = true; return; }
            }
        });
        latido.IsBackground = true;
        latido.Start();

        // rclone no da evento de "termine de subir todo": se consulta la cola
        // cada 2.5 s.
        sondeo = new Thread(delegate()
        {
            while (!parar)
            {
                int n = Unit.SubidasPendientes();
                // A negative count is treated as unknown: enCola keeps its previous value instead
                // of being overwritten.
                if (n >= 0) enCola = n;
                rechazados = Unit.Rechazados();
                // Ten 250 ms naps make the 2.5 s interval while still noticing parar quickly.
                for (int i = 0; i < 10 && !parar; i++) Thread.Sleep(250);
            }
        });
        sondeo.IsBackground = true;
        sondeo.Start();
    }

    /// <summary>
    /// Rejected files are removed from the queued count and the result is clamped at zero: 5 queued
    /// with 2 rejected gives 3, and 1 queued with 2 rejected gives 0.
    /// </summary>
    public int Pendientes { get { int n = enCola - rechazados; return n < 0 ? 0 : n; } }
    public int Rechazados { get { return rechazados; } }
    public TimeSpan Restante
    {
        get { TimeSpan t = Limite - DateTime.Now; return t < TimeSpan.Zero ? TimeSpan.Zero : t; }
    }
    public int InactividadRestante
    {
        get
        {
            // Allowed idle seconds minus seconds idle so far; with InactividadSeg at 600 and 550 s
            // idle this returns 50, and past the limit it returns 0.
            int r = AppConfig.InactividadSeg - Util.SegundosSinActividad();
            return r < 0 ? 0 : r;
        }
    }

    // por tiempo o inactividad no se corta con la cola pendiente: los archivos subirian parciales
    public string Revisar()
    {
        // Checks run in order. A dead unit, a server cutoff and the hard Tope close the session
        // regardless of the queue. Null means the session continues.
        DateTime ahora = DateTime.Now;
        if (!Unit.Viva()) return "La unidad se desconectó.";
        if (cortada) return "El servidor cerró la sesión.";
        if (ahora >= Tope) return "Se alcanzó el tiempo máximo de la sesión.";
        if (ahora >= Limite && Pendientes == 0) return "Se cumplió el tiempo de la sesión.";
        if (Util.SegundosSinActividad() >= AppConfig.InactividadSeg && Pendientes == 0)
            return "Sesión cerrada por inactividad.";
        return null;
    }

    /// <summary>Desmonta y revoca.</summary>
    public void Cerrar(string motivo)
    {
        // Setting parar first makes both background loops stop at their next 250 ms check, so the
        // heartbeat does not send while the token is being revoked.
        parar = true;
        Util.Log("cierre de sesion: " + motivo);
        // The drive is unmounted before the token is revoked.
        Unit.Desmontar();
        Servidor.Salir(Session.Pase);
        // Pase is used for Salir before it is cleared. A heartbeat thread still running then finds
        // null and returns.
        Session.Pase = null;
        Servidor.MarcarCierre();
    }
}

/// <summary>
/// Shared dark palette and control builders. Each builder adds the new control to the given parent
/// and returns it, so the caller can keep a reference or restyle it.
/// </summary>
static class WidgetFactory
{
    public static readonly Color Fondo = Color.FromArgb(24, 28, 36);
    public static readonly Color Panel = Color.FromArgb(34, 40, 52);
    public static readonly Color Texto = Color.FromArgb(232, 236, 241);
    public static readonly Color Suave = Color.FromArgb(150, 160, 175);
    public static readonly Color Acento = Color.FromArgb(47, 128, 237);
    public static readonly Color Alerta = Color.FromArgb(235, 87, 87);
    public static readonly Color Bien = Color.FromArgb(39, 174, 96);

    public static Font CreateFont(float size, bool bold)
    {
        return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
    }

    public static void Base(Form f, string titulo, int w, int h)
    {
        f.Text = titulo;
        f.ClientSize = new Size(w, h);
        f.FormBorderStyle = FormBorderStyle.FixedSingle;
        f.MaximizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.BackColor = Fondo;
        f.ForeColor = Texto;
        f.Font = CreateFont(10f, false);
        f.AutoScaleMode = AutoScaleMode.Dpi;
        // If the icon cannot be loaded, the form keeps its default icon.
        try { f.Icon = Util.Icono(); } catch { }
    }

    public static Label Etiqueta(Control p, string t, int x, int y, int w, float size, bool bold, Color c)
    {
        Label l = new Label();
        l.Text = t;
        // Label height follows the font size: 20 pt gives 48 px, and 9 pt gives 21 px after
        // truncation.
        l.SetBounds(x, y, w, (int)(size * 2.4f));
        l.Font = CreateFont(size, bold);
        l.ForeColor = c;
        l.BackColor = Color.Transparent;
        p.Controls.Add(l);
        return l;
    }

    public static TextBox Caja(Control p, int x, int y, int w, bool secreto)
    {
        TextBox t = new TextBox();
        t.SetBounds(x, y, w, 28);
        t.Font = CreateFont(11f, false);
        t.BackColor = Panel;
        t.ForeColor = Texto;
        t.BorderStyle = BorderStyle.FixedSingle;
        t.UseSystemPasswordChar = secreto;
        p.Controls.Add(t);
        return t;
    }

    public static Button Boton(Control p, string t, int x, int y, int w, int h, Color fondo)
    {
        Button b = new Button();
        b.Text = t;
        b.SetBounds(x, y, w, h);
        b.Font = CreateFont(10.5f, true);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = fondo;
        b.ForeColor = Color.White;
        b.Cursor = Cursors.Hand;
        p.Controls.Add(b);
        return b;
    }
}

// ------------------------------------------------------------------ entrada

class VentanaEntrada : Form
{
    // Máx. 30 min: todo es efímero, la unidad se pierde al cerrar y la sesión caduca
    private static readonly int[] Minutos = { 5, 10, 20, 30 };

    private TextBox tbUsuario, tbClave, tbCodigo;
    /// <summary>
    /// Parallel to Minutos. durSel indexes both, and its starting value 1 preselects 10 minutes.
    /// </summary>
    private Button[] btDur = new Button[Minutos.Length];
    private int durSel = 1;
    private Button btEntrar;
    private Label lbEstado;
    /// <summary>
    /// Consecutive credential failures. A successful login resets it, and the third failure closes
    /// the window.
    /// </summary>
    private int fallos;

    public VentanaEntrada()
    {
        WidgetFactory.Base(this, "TitanDrive", 380, 470);

        WidgetFactory.Etiqueta(this, "TitanDrive", 30, 22, 320, 20f, true, WidgetFactory.Texto);
        WidgetFactory.Etiqueta(this, "Tu almacenamiento privado", 32, 62, 320, 9.5f, false, WidgetFactory.Suave);

        WidgetFactory.Etiqueta(this, "Usuario", 30, 104, 320, 9f, false, WidgetFactory.Suave);
        tbUsuario = WidgetFactory.Caja(this, 30, 126, 320, false);

        WidgetFactory.Etiqueta(this, "Contraseña", 30, 164, 320, 9f, false, WidgetFactory.Suave);
        tbClave = WidgetFactory.Caja(this, 30, 186, 320, true);

        WidgetFactory.Etiqueta(this, "Código de verificación (si tu cuenta lo usa)", 30, 224, 320, 9f, false, WidgetFactory.Suave);
        tbCodigo = WidgetFactory.Caja(this, 30, 246, 150, false);
        tbCodigo.MaxLength = 8;

        WidgetFactory.Etiqueta(this, "Duración de la sesión", 30, 284, 320, 9f, false, WidgetFactory.Suave);
        for (int i = 0; i < Minutos.Length; i++)
        {
            // A for loop has one shared variable. Without this per-iteration copy, every click
            // handler would see Minutos.Length once the loop ends.
            int idx = i;
            // Buttons are 77 px wide at 81 px steps, starting at x = 30, 111, 192 and 273. The
            // last one ends at 350, aligned with the 320 px fields.
            Button b = WidgetFactory.Boton(this, Minutos[i] + " min", 30 + i * 81, 306, 77, 34, WidgetFactory.Panel);
            b.Font = WidgetFactory.CreateFont(9.5f, false);
            b.Click += delegate { durSel = idx; PintarDuracion(); };
            btDur[i] = b;
        }
        PintarDuracion();

        btEntrar = WidgetFactory.Boton(this, "Entrar", 30, 356, 320, 42, WidgetFactory.Acento);
        btEntrar.Click += delegate { Entrar(); };
        AcceptButton = btEntrar;

        // Idle seconds are shown as whole minutes by integer division, so 600 shows 10 and 90
        // shows 1.
        lbEstado = WidgetFactory.Etiqueta(this, "También se cierra tras " + (AppConfig.InactividadSeg / 60)
            + " min sin actividad. No se guarda nada en este equipo.", 30, 406, 320, 8.5f, false, WidgetFactory.Suave);
        lbEstado.Height = 40;

        LinkLabel acerca = new LinkLabel();
        acerca.Text = "Acerca de";
        acerca.SetBounds(30, 446, 120, 18);
        acerca.Font = WidgetFactory.CreateFont(8f, false);
        acerca.LinkColor = WidgetFactory.Suave;
        acerca.ActiveLinkColor = WidgetFactory.Texto;
        acerca.BackColor = Color.Transparent;
        acerca.Click += delegate
        {
            MessageBox.Show(this,
                "TitanDrive 1.0.1\n\nServidor: SFTPGo (AGPLv3) - código fuente: https://github.com/drakkan/sftpgo\nUnidad de disco: rclone (MIT) - https://rclone.org\nComponente de disco: WinFsp (GPLv3) - https://winfsp.dev\n\nTitanDrive no está afiliado a esos proyectos.",
                "Acerca de TitanDrive", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        Controls.Add(acerca);

        // Status text raised by Servidor during login and mounting reaches the label through
        // Decir, which marshals to the window thread.
        Servidor.AlEstado = delegate(string s) { Decir(s, WidgetFactory.Suave); };
        Shown += delegate { tbUsuario.Focus(); };
    }

    private void Decir(string s, Color c)
    {
        // Marshalled calls can still arrive after the window is gone; they are dropped here.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // se llama desde otros hilos: si la ventana se cierra justo ahí,
            // BeginInvoke lanza InvalidOperationException
            try { BeginInvoke((MethodInvoker)delegate { Decir(s, c); }); } catch { }
            return;
        }
        lbEstado.Text = s;
        lbEstado.ForeColor = c;
    }

    private void PintarDuracion()
    {
        for (int i = 0; i < btDur.Length; i++)
        {
            btDur[i].BackColor = i == durSel ? WidgetFactory.Acento : WidgetFactory.Panel;
            btDur[i].ForeColor = i == durSel ? Color.White : WidgetFactory.Suave;
        }
    }

    private void Activar(bool si)
    {
        tbUsuario.Enabled = tbClave.Enabled = tbCodigo.Enabled = btEntrar.Enabled = si;
        foreach (Button b in btDur) b.Enabled = si;
        btEntrar.Text = si ? "Entrar" : "Conectando...";
    }

    private void Entrar()
    {
        string usuario = tbUsuario.Text.Trim();
        string clave = tbClave.Text;
        string codigo = tbCodigo.Text.Trim();
        // The duration is read on the window thread before the worker starts, so later button
        // clicks cannot change it.
        double minutos = Minutos[durSel];
        if (usuario.Length == 0 || clave.Length == 0)
        {
            Decir("Escribe tu usuario y tu contraseña.", WidgetFactory.Alerta);
            return;
        }

        Activar(false);
        Decir("Comprobando tu cuenta...", WidgetFactory.Suave);
        // la red bloquea: fuera del hilo de la ventana
        Thread hilo = new Thread(delegate()
        {
            Sesion s;
            string detalle;
            Entrada r = Servidor.Entrar(usuario, clave, codigo, out s, out detalle);
            Unidad u = null;
            string error = null;
            if (r == Entrada.Ok)
            {
                Servidor.Estado("Abriendo la unidad...");
                u = new Unidad();
                // If mounting fails, the fresh token is revoked and s is nulled. Resultado then
                // gets the unit's error and no live session.
                if (!u.Montar(s))
                {
                    error = u.Error;
                    Servidor.Salir(s.Pase);
                    Servidor.MarcarCierre();
                    s = null;
                }
            }
            // Every outcome, success or not, is handed back to the window thread through
            // Resultado.
            try { BeginInvoke((MethodInvoker)delegate { Resultado(r, s, u, error, detalle, minutos); }); }
            catch { /* la ventana ya no existe */ }
        });
        hilo.IsBackground = true;
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
    }

    private void Resultado(Entrada r, Sesion s, Unidad u, string error, string detalle, double minutos)
    {
        // Password and code fields are cleared on every outcome, including success.
        tbClave.Text = "";
        tbCodigo.Text = "";

        if (r == Entrada.Ok && error == null)
        {
            fallos = 0;
            Util.Log("sesion iniciada (" + minutos + " min)");
            Hide();
            // ShowDialog blocks until the session window closes. The controller built here owns s
            // and u from now on, and using disposes the window before the form resets for the next
            // login.
            using (VentanaSesion v = new VentanaSesion(new ControlSesion(s, u, minutos))) v.ShowDialog();
            tbUsuario.Text = "";
            Activar(true);
            Decir("Sesión cerrada. No queda nada guardado en este equipo.", WidgetFactory.Bien);
            Show();
            Activate();
            tbUsuario.Focus();
            return;
        }

        Activar(true);
        switch (r)
        {
            case Entrada.Credenciales:
                fallos++;
                // The third consecutive credential failure closes this form instead of allowing
                // another try.
                if (fallos >= 3)
                {
                    Util.Log("cierre por 3 intentos fallidos");
                    MessageBox.Show(this, "Demasiados intentos fallidos. TitanDrive se va a cerrar.\n\nEl servidor bloquea este equipo durante unos minutos.",
                        "TitanDrive", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }
                Decir("Usuario, contraseña o código incorrecto. Te quedan " + (3 - fallos) + " intento(s).", WidgetFactory.Alerta);
                break;
            case Entrada.Bloqueado:
                Decir("El servidor bloqueó este equipo por intentos fallidos, o la cuenta está desactivada. Espera 15 minutos.", WidgetFactory.Alerta);
                break;
            case Entrada.SinConexion:
                Decir("No se pudo conectar con el servidor. Revisa tu internet.", WidgetFactory.Alerta);
                break;
            case Entrada.FaltaPasoWeb:
                Decir("Tu cuenta necesita un paso previo: entra a la página web para cambiar tu contraseña inicial o activar la segunda verificación.", WidgetFactory.Alerta);
                break;
            case Entrada.OtraSesion:
                Decir("Este usuario tiene la unidad abierta en otro equipo, o su sesión anterior se cortó sin cerrarse. Si es lo segundo, espera 3 minutos y vuelve a entrar.", WidgetFactory.Alerta);
                break;
            // Ok only reaches the switch when the mount failed, so error holds the unit's message.
            case Entrada.Ok: // aqui solo llega con error != null
                Decir(error, WidgetFactory.Alerta);
                break;
            // Any other Entrada value shows the server's detalle text.
            default:
                Decir("No se pudo entrar: " + detalle, WidgetFactory.Alerta);
                break;
        }
        tbClave.Focus();
    }
}

// ------------------------------------------------------------------ sesion

class VentanaSesion : Form
{
    private readonly ControlSesion c;
    private Label lbTiempo, lbInactividad, lbAviso;
    private Button btAbrir, btCerrar;
    private System.Windows.Forms.Timer reloj;
    /// <summary>
    /// Set once by Cerrar. Afterwards Tic, PedirCierre and Cerrar return early, and FormClosing
    /// lets the final Close through.
    /// </summary>
    private bool cerrando;

    public VentanaSesion(ControlSesion control)
    {
        c = control;
        WidgetFactory.Base(this, "TitanDrive - sesión abierta", 380, 300);

        WidgetFactory.Etiqueta(this, "Unidad " + c.Unit.Letra + " conectada", 30, 22, 320, 16f, true, WidgetFactory.Texto);
        WidgetFactory.Etiqueta(this, "Usuario: " + c.Session.Usuario, 32, 60, 320, 9.5f, false, WidgetFactory.Suave);

        WidgetFactory.Etiqueta(this, "Tiempo restante", 30, 98, 150, 9f, false, WidgetFactory.Suave);
        lbTiempo = WidgetFactory.Etiqueta(this, "--:--", 30, 116, 150, 20f, true, WidgetFactory.Texto);
        WidgetFactory.Etiqueta(this, "Cierre por inactividad", 200, 98, 160, 9f, false, WidgetFactory.Suave);
        lbInactividad = WidgetFactory.Etiqueta(this, "--:--", 200, 116, 150, 20f, true, WidgetFactory.Texto);

        lbAviso = WidgetFactory.Etiqueta(this, "", 30, 170, 320, 9f, false, WidgetFactory.Suave);
        lbAviso.Height = 36;

        btAbrir = WidgetFactory.Boton(this, "Abrir unidad", 30, 220, 155, 42, WidgetFactory.Acento);
        btCerrar = WidgetFactory.Boton(this, "Cerrar sesión", 195, 220, 155, 42, Color.FromArgb(70, 78, 94));
        btAbrir.Click += delegate
        {
            // Opens Explorer at the drive letter followed by a backslash; a failure to launch it
            // is ignored.
            try { Process.Start("explorer.exe", c.Unit.Letra + "\\"); } catch { }
        };
        btCerrar.Click += delegate { PedirCierre(); };

        reloj = new System.Windows.Forms.Timer();
        // Half-second ticks keep both countdowns moving every second even when a tick is late.
        reloj.Interval = 500;
        reloj.Tick += delegate { Tic(); };
        reloj.Start();

        // bloquear, suspender o apagar cierra la sesion: si no, la unidad
        // quedaria abierta sin nadie delante
        SystemEvents.SessionSwitch += AlCambiarSesion;
        SystemEvents.PowerModeChanged += AlCambiarEnergia;
        SystemEvents.SessionEnding += AlTerminarWindows;

        FormClosing += delegate(object o, FormClosingEventArgs e)
        {
            // User closes such as the title-bar X are cancelled and routed through PedirCierre.
            // Only the Close issued after c.Cerrar completes passes, because cerrando is then
            // true.
            if (!cerrando) { e.Cancel = true; PedirCierre(); }
        };
        FormClosed += delegate
        {
            // SystemEvents is static and would keep this form referenced and keep calling its
            // handlers, so they are removed once the window has closed.
            SystemEvents.SessionSwitch -= AlCambiarSesion;
            SystemEvents.PowerModeChanged -= AlCambiarEnergia;
            SystemEvents.SessionEnding -= AlTerminarWindows;
        };
        if (AppConfig.Oculto)
        {
            // modo oculto: la ventana queda fuera de pantalla y sin barra de tareas
            StartPosition = FormStartPosition.Manual;
            // Far off every screen, so the window runs without being visible.
            Location = new Point(-4000, -4000);
            ShowInTaskbar = false;
        }
        else
        {
            Shown += delegate
            {
                try { Process.Start("explorer.exe", c.Unit.Letra + "\\"); } catch { }
            };
        }
    }

    /// <summary>
    /// Cerrar marshals to the window thread itself, so the three system handlers can call it from
    /// whichever thread raises the event.
    /// </summary>
    private void AlCambiarSesion(object o, SessionSwitchEventArgs e)
    {
        // bloquear maquina, cambiar de usuario, desconexion o cierre de sesion:
        // en todos los casos hay que soltar el token y la unidad
        if (e.Reason == SessionSwitchReason.SessionLock
         || e.Reason == SessionSwitchReason.SessionLogoff
         || e.Reason == SessionSwitchReason.ConsoleDisconnect
         || e.Reason == SessionSwitchReason.RemoteDisconnect)
            Cerrar("Windows se bloqueo o se desconecto.");
    }
    private void AlCambiarEnergia(object o, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend) Cerrar("El equipo entro en suspension.");
    }
    private void AlTerminarWindows(object o, SessionEndingEventArgs e)
    {
        // Closes on any session ending without cancelling the shutdown.
        Cerrar("Windows se esta cerrando.");
    }

    private static string MMSS(double seg)
    {
        // Rounds up, so 0.2 s left still shows 00:01 instead of 00:00. For example 125.3 s becomes
        // 126 and shows 02:06. Minutes are not wrapped into hours.
        int s = (int)Math.Ceiling(seg);
        if (s < 0) s = 0;
        int m = s / 60;
        return m.ToString("00") + ":" + (s % 60).ToString("00");
    }

    private void Tic()
    {
        if (cerrando) return;

        string motivo = c.Revisar();
        // Once a reason is returned, the labels stop updating and Cerrar takes over.
        if (motivo != null) { Cerrar(motivo); return; }

        lbTiempo.Text = MMSS(c.Restante.TotalSeconds);
        lbInactividad.Text = MMSS(c.InactividadRestante);
        // The countdown turns red for the last minute.
        lbTiempo.ForeColor = c.Restante.TotalSeconds <= 60 ? WidgetFactory.Alerta : WidgetFactory.Texto;

        if (c.Rechazados > 0)
        {
            // el servidor rechazó subidas (tipo no permitido / cuota): avisar fuerte en lugar de decir "todo guardado"
            lbAviso.ForeColor = WidgetFactory.Alerta;
            lbAviso.Text = "El servidor NO aceptó " + c.Rechazados + " archivo(s): "
                + "tipo no permitido o límite de espacio. No quedarán guardados.";
        }
        else
        {
            lbAviso.ForeColor = WidgetFactory.Suave;
            // Restante is clamped at zero, so this branch is the limit reached with uploads still
            // queued, which is exactly when Revisar holds off closing.
            if (c.Pendientes > 0 && c.Restante.TotalSeconds <= 0)
                lbAviso.Text = "Tiempo cumplido: terminando de subir " + c.Pendientes + " archivo(s) antes de cerrar...";
            else if (c.Pendientes > 0)
                lbAviso.Text = "Subiendo " + c.Pendientes + " archivo(s) al servidor...";
            else
                lbAviso.Text = "Todo está guardado en el servidor.";
        }
    }

    private void PedirCierre()
    {
        if (cerrando) return;
        // Confirmation is asked only while uploads are queued. The default button is No, so Enter
        // does not discard them.
        if (c.Pendientes > 0)
        {
            DialogResult r = MessageBox.Show(this,
                "Aún hay " + c.Pendientes + " archivo(s) subiendo.\n\nSi cierras ahora, esos archivos no llegarán al servidor.\n\n¿Cerrar de todas formas?",
                "TitanDrive", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;
        }
        Cerrar("Cerrada por el usuario.");
    }

    private void Cerrar(string motivo)
    {
        if (cerrando) return;
        // Calls from SystemEvents or other threads are re-posted to the window thread. A failing
        // BeginInvoke means the window is already gone.
        if (InvokeRequired)
        {
            try { BeginInvoke((MethodInvoker)delegate { Cerrar(motivo); }); } catch { }
            return;
        }
        // Set before the worker starts, so later ticks and close requests return at once.
        cerrando = true;
        reloj.Stop();
        btAbrir.Enabled = btCerrar.Enabled = false;
        lbAviso.Text = motivo + " Cerrando y borrando copias temporales...";
        lbAviso.ForeColor = WidgetFactory.Texto;

        // el desmontaje de WinFsp y el revocado pueden tardar: fuera del hilo de la ventana
        Thread hilo = new Thread(delegate()
        {
            // Unmounting and revoking run here. The Close posted afterwards passes FormClosing
            // because cerrando is true, and the catch covers a window that no longer exists.
            c.Cerrar(motivo);
            try { BeginInvoke((MethodInvoker)delegate { Close(); }); }
            catch { }
        });
        hilo.IsBackground = true;
        hilo.Start();
    }
}
