using MelteLor.Topografia;
using Xunit;

namespace MelteLor.Tests;

public class UbicacionTests
{
    [Fact]
    public void Utm_ProyectaLimaEnLaZona18SurYVuelve()
    {
        var p = Utm.DesdeLatLon(-12.0464, -77.0428);
        Assert.Equal(18, p.Zona);
        Assert.True(p.Sur);
        Assert.InRange(p.Este, 277_000, 278_500);
        Assert.InRange(p.Norte, 8_665_000, 8_669_000);
        var (lat, lon) = Utm.ALatLon(p.Este, p.Norte, p.Zona, p.Sur);
        Assert.Equal(-12.0464, lat, 6);
        Assert.Equal(-77.0428, lon, 6);
    }
}
