using System.Text;
using App.Icons;
using Geometry;
using MelteLor.Ia.Nube;
using Stubs.CuentaServidor;
using Xunit;

namespace MelteLor.Tests;

// The licence gate's branches, behind no dialog (mostrarAviso: false), against the account stand-in.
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

    [Fact]
    public void Gate_RechazaUnComandoFueraDeComandosDisponibles()
    {
        Assert.False(LicenseGate.IsCommandAllowed(null!, typeof(MelteLor.General.CotasEjesCommand), false));
        Assert.True(UsageTracker.FueBloqueo);
        Assert.Empty(_servidor.Pedidos);
    }

    [Fact]
    public void Gate_DejaPasarUnComandoGratisDisponible()
    {
        MelteLor.App.ComandosDisponibles.Add(typeof(MelteLor.General.NumerarCommand).FullName!);
        Assert.True(LicenseGate.IsCommandAllowed(null!, typeof(MelteLor.General.NumerarCommand), false));
        Assert.Empty(_servidor.Pedidos);
    }

    [Fact]
    public void Gate_RechazaTrasRenovarSinPermisoYApuntaElBloqueo()
    {
        MelteLor.App.ComandosDisponibles.Add(typeof(GenerateBeamRebarCommand).FullName!);
        Assert.False(LicenseGate.IsCommandAllowed(null!, typeof(GenerateBeamRebarCommand), false));
        Assert.True(UsageTracker.FueBloqueo);
        Assert.Contains(_servidor.Pedidos, p => p.StartsWith("GET "));
    }

    [Fact]
    public void Permiso_GuardadoQueNoVerificaSeRechaza()
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var datos = $"{{\"email\":\"a@b.c\",\"status\":\"active\",\"plan\":\"pro\",\"device\":\"{License.NombreEquipo}\",\"issued\":\"2026-01-01T00:00:00Z\",\"expires\":\"2099-01-01T00:00:00Z\"}}";
        var permiso = B64(Encoding.UTF8.GetBytes(datos)) + "." + B64(new byte[64]);
        Assert.Null(License.FromToken(permiso));

        var cfg = ConfigIa.Cargar();
        cfg.Permiso = permiso;
        cfg.Guardar();
        MelteLor.App.ComandosDisponibles.Add(typeof(GenerateBeamRebarCommand).FullName!);
        Assert.False(LicenseGate.IsCommandAllowed(null!, typeof(GenerateBeamRebarCommand), false));
    }
}
