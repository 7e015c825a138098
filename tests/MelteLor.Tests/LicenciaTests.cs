using System.Text;
using App.Icons;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Ia.Nube;
using Stubs.Archivos;
using Stubs.CuentaServidor;
using Xunit;

namespace MelteLor.Tests;

// The licence gate's branches, behind no dialog (mostrarAviso: false), against the account stand-in;
// and the update check that starts beside it, with its notice on the first Idling.
[Collection("CuentaServidor")]
public class LicenciaTests : IDisposable
{
    private readonly CuentaServidor _servidor = new();

    public LicenciaTests()
    {
        // ConfigIa's file (under the user's application-data folder) points the client at the stand-in.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        new ConfigIa { Servidor = _servidor.Direccion }.Guardar();
    }

    public void Dispose() => _servidor.Dispose();

    // Every other command first meets MelteLor.App.ComandosDisponibles, whose type initializer loads the
    // command types of the ribbon tables; two of them (Albanileria) hold WPF colours, so that branch
    // cannot run here (DESIGN.md). Nor can the refresh: the session is kept with DPAPI (crypt32), which this
    // machine lacks, so any write of it stops there. The branch that stays off both, and the permit check, are tested.
    [Fact]
    public void Gate_DejaPasarLaCuentaSinConsultarAlServidor()
    {
        Assert.True(LicenseGate.IsCommandAllowed(null!, typeof(CuentaIaCommand), false));
        Assert.Empty(_servidor.Pedidos);
    }

    [Fact]
    public void Permiso_GuardadoQueNoVerificaSeRechaza()
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var datos = $"{{\"email\":\"a@b.c\",\"status\":\"active\",\"plan\":\"pro\",\"device\":\"{License.NombreEquipo}\",\"issued\":\"2026-01-01T00:00:00Z\",\"expires\":\"2099-01-01T00:00:00Z\"}}";
        var permiso = B64(Encoding.UTF8.GetBytes(datos)) + "." + B64(new byte[64]);
        // The gate reads the stored permit through License.FromToken (LoadValidPermit).
        Assert.Null(License.FromToken(permiso));
    }

    // actualizacion.cfg points the check at a manifest on loopback; the build is 1.0.0 (src/MelteLor.csproj).
    [Fact]
    public void Actualizacion_AvisaUnaVezLaVersionNuevaYNoLaIgual()
    {
        Updater.CarpetaDatos = Directory.CreateTempSubdirectory().FullName;
        using var archivos = new ServidorArchivos(Updater.CarpetaDatos);
        File.WriteAllText(Path.Combine(Updater.CarpetaDatos, "actualizacion.cfg"), archivos.Url + "version.json");
        void Publicar(string version) => File.WriteAllText(Path.Combine(Updater.CarpetaDatos, "version.json"), $"{{\"version\":\"{version}\",\"notas\":\"notas {version}\"}}");
        int Avisos(string version) => TaskDialog.Shown.Count(s => s.Contains("notas " + version));
        var app = new UIControlledApplication(new Autodesk.Revit.ApplicationServices.Application());

        Publicar("1.1.0");
        UpdateChecker.Register(app);
        for (int i = 0; i < 200 && Avisos("1.1.0") == 0; i++) { app.RaiseIdling(); Thread.Sleep(50); }
        app.RaiseIdling();
        Assert.Equal(1, Avisos("1.1.0"));

        // The next start, once its check has read the manifest.
        Publicar("1.0.0");
        UpdateChecker.Register(app);
        for (int i = 0; i < 200 && Updater.UpdaterState.Load().Ultima != "1.0.0"; i++) Thread.Sleep(50);
        Thread.Sleep(500);
        app.RaiseIdling();
        Assert.Equal(0, Avisos("1.0.0"));
    }

    // Each start judges the installer launched at the last shutdown (what InstallPendingPackage records);
    // after MaxIntentos launches a version is marked failed, and the next version gets its own launches.
    [Fact]
    public async Task Actualizacion_LaVersionSiguienteAUnaFallidaTieneSusIntentos()
    {
        Updater.CarpetaDatos = Directory.CreateTempSubdirectory().FullName;
        using var archivos = new ServidorArchivos(Updater.CarpetaDatos);
        File.WriteAllText(Path.Combine(Updater.CarpetaDatos, "version.json"), "{\"version\":\"1.2.0\",\"notas\":\"notas 1.2.0\"}");
        async Task Lanzado(string version)
        {
            var estado = Updater.UpdaterState.Load();
            estado.Instalando = version; estado.Intentos++; estado.Save();
            await Updater.CheckForUpdateAsync(archivos.Url + "version.json", true, "2025", new Version(1, 0, 0), CancellationToken.None);
        }

        for (int i = 0; i < Updater.MaxIntentos; i++) await Lanzado("1.1.0");
        Assert.Equal("1.1.0", Updater.UpdaterState.Load().Fallida);

        await Lanzado("1.2.0");
        Assert.Equal("1.1.0", Updater.UpdaterState.Load().Fallida);
    }
}
