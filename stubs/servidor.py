#!/usr/bin/env python3
"""Stand-in for TitanDrive's storage server (the SFTPGo server and its sign-in front), for trying
and testing the program on this machine. Python 3 standard library and Debian's rclone.

POST /entrar {usuario, clave, codigo}  200 {pase, vence, sftp} | 401 | 403 | 409 | 428
POST /latido {usuario, pase}           200 | 401
POST /salir  {pase}                    200 | 401

Accounts come from usuarios.json beside this file: clave, and optionally totp (a base32 secret,
RFC 6238), desactivada, paso_web. Three failed sign-ins in a row ban the caller's address for 15
minutes. Each session gets its own `rclone serve sftp` of <datos>/<usuario> on a free localhost
port, with the pass as its password; it is stopped when the session is closed, misses its
heartbeat for 3 minutes or expires, so a dead pass really cuts the drive.

  python3 stubs/servidor.py [--puerto 8080] [--datos DIR] [--vence SEGUNDOS]
  python3 stubs/servidor.py --codigo USUARIO   prints the account's current TOTP code
"""
import argparse, base64, datetime, hashlib, hmac, json, os, secrets, signal, socket, struct, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

AQUI = os.path.dirname(os.path.abspath(__file__))
SIN_LATIDO, BLOQUEO, FALLOS_MAX = 180, 15 * 60, 3


def totp(secreto, paso=0):
    clave = base64.b32decode(secreto.upper() + "=" * (-len(secreto) % 8))
    h = hmac.new(clave, struct.pack(">Q", int(time.time()) // 30 + paso), hashlib.sha1).digest()
    o = h[-1] & 15
    return "%06d" % ((struct.unpack(">I", h[o:o + 4])[0] & 0x7FFFFFFF) % 1000000)


def puerto_libre():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


class Almacen:
    def __init__(self, usuarios, datos, vence):
        self.usuarios, self.datos, self.vence = usuarios, datos, vence
        self.sesiones, self.fallos, self.bloqueados = {}, {}, {}
        self.cerrojo = threading.Lock()

    def entrar(self, ip, usuario, clave, codigo):
        ahora = time.time()
        with self.cerrojo:
            if self.bloqueados.get(ip, 0) > ahora:
                return 403, {"error": "equipo bloqueado por intentos fallidos"}
            cuenta = self.usuarios.get(usuario)
            if not cuenta or clave != cuenta["clave"] or (
                    cuenta.get("totp") and codigo not in [totp(cuenta["totp"], p) for p in (-1, 0, 1)]):
                self.fallos[ip] = self.fallos.get(ip, 0) + 1
                if self.fallos[ip] >= FALLOS_MAX:
                    self.fallos[ip] = 0
                    self.bloqueados[ip] = ahora + BLOQUEO
                return 401, {"error": "usuario, clave o codigo incorrecto"}
            self.fallos[ip] = 0
            if cuenta.get("desactivada"):
                return 403, {"error": "cuenta desactivada"}
            if cuenta.get("paso_web"):
                return 428, {"error": "falta un paso en la pagina web"}
            if any(s["usuario"] == usuario for s in self.sesiones.values()):
                return 409, {"error": "el usuario ya tiene una sesion abierta"}
            pase, puerto = secrets.token_hex(24), puerto_libre()
            carpeta = os.path.join(self.datos, usuario)
            os.makedirs(carpeta, exist_ok=True)
            sftp = subprocess.Popen(["rclone", "serve", "sftp", carpeta, "--user", usuario, "--pass", pase,
                                     "--addr", "127.0.0.1:%d" % puerto, "-q"], stdin=subprocess.DEVNULL)
            sesion = {"usuario": usuario, "vence": ahora + self.vence, "latido": ahora, "sftp": sftp}
            self.sesiones[pase] = sesion
        for _ in range(100):
            try:
                socket.create_connection(("127.0.0.1", puerto), 0.2).close()
                break
            except OSError:
                time.sleep(0.1)
        vence = datetime.datetime.fromtimestamp(sesion["vence"], datetime.timezone.utc)
        return 200, {"pase": pase, "vence": vence.strftime("%Y-%m-%dT%H:%M:%SZ"), "sftp": "127.0.0.1:%d" % puerto}

    def latido(self, usuario, pase):
        with self.cerrojo:
            sesion = self.sesiones.get(pase)
            if not sesion or sesion["usuario"] != usuario:
                return 401, {"error": "sesion no valida"}
            sesion["latido"] = time.time()
            return 200, {}

    def salir(self, pase):
        with self.cerrojo:
            sesion = self.sesiones.pop(pase, None)
        if not sesion:
            return 401, {"error": "sesion no valida"}
        self.cortar(sesion, "cerrada")
        return 200, {}

    def cortar(self, sesion, motivo):
        sesion["sftp"].terminate()
        sesion["sftp"].wait()
        print("sesion de %s %s" % (sesion["usuario"], motivo), file=sys.stderr, flush=True)

    def vigilar(self):
        while True:
            time.sleep(2)
            ahora = time.time()
            with self.cerrojo:
                muertas = [p for p, s in self.sesiones.items()
                           if ahora >= s["vence"] or ahora - s["latido"] > SIN_LATIDO]
                muertas = [self.sesiones.pop(p) for p in muertas]
            for s in muertas:
                self.cortar(s, "caducada")

    def cerrar_todo(self):
        with self.cerrojo:
            sesiones, self.sesiones = list(self.sesiones.values()), {}
        for s in sesiones:
            self.cortar(s, "cortada al parar el servidor")


class Peticion(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            datos = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            pedir = lambda k: str(datos.get(k) or "")
            almacen = self.server.almacen
            if self.path == "/entrar":
                codigo, cuerpo = almacen.entrar(self.client_address[0], pedir("usuario"), pedir("clave"), pedir("codigo"))
            elif self.path == "/latido":
                codigo, cuerpo = almacen.latido(pedir("usuario"), pedir("pase"))
            elif self.path == "/salir":
                codigo, cuerpo = almacen.salir(pedir("pase"))
            else:
                codigo, cuerpo = 404, {"error": "no existe"}
        except ValueError:
            codigo, cuerpo = 400, {"error": "peticion no valida"}
        texto = json.dumps(cuerpo).encode()
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(texto)))
        self.end_headers()
        self.wfile.write(texto)


def main():
    a = argparse.ArgumentParser(description="Stand-in for TitanDrive's storage server")
    a.add_argument("--puerto", type=int, default=8080)
    a.add_argument("--datos", default=os.path.join(AQUI, "datos"))
    a.add_argument("--vence", type=int, default=30 * 60, help="seconds a pass lasts")
    a.add_argument("--codigo", metavar="USUARIO", help="print the account's current TOTP code and exit")
    o = a.parse_args()
    with open(os.path.join(AQUI, "usuarios.json")) as f:
        usuarios = json.load(f)
    if o.codigo:
        print(totp(usuarios[o.codigo]["totp"]))
        return
    almacen = Almacen(usuarios, os.path.abspath(o.datos), o.vence)
    servidor = ThreadingHTTPServer(("127.0.0.1", o.puerto), Peticion)
    servidor.almacen = almacen
    threading.Thread(target=almacen.vigilar, daemon=True).start()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("servidor en http://127.0.0.1:%d, datos en %s" % (o.puerto, almacen.datos), file=sys.stderr, flush=True)
    try:
        servidor.serve_forever()
    except (KeyboardInterrupt, SystemExit):
        pass
    finally:
        almacen.cerrar_todo()


if __name__ == "__main__":
    main()
