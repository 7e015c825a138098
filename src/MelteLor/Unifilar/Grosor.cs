using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace MelteLor.Unifilar
{
    /// <summary>Grosor de línea.</summary>
    public enum Grosor { Fino, Grueso, Mini }
}
