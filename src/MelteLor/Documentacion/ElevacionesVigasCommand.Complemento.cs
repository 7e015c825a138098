namespace MelteLor.Documentacion;

using Autodesk.Revit.DB;

public partial class ElevacionesVigasCommand
{
    /// <summary>
    /// Leaves a new beam view as the other section commands do: crop active and far clipping
    /// on, so only the beam group's box shows.
    /// </summary>
    private static void AjustarVista(ViewSection vista)
    {
        vista.CropBoxActive = true;
        vista.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING)?.Set(2);
    }
}
