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
}
