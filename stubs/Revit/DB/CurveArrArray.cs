// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CurveArrArray : List<CurveArray>
    {
        public void Append(CurveArray array) => Add(array);
        public int Size => Count;
    }
}
