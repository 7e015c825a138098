// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private Color _color = new Color(0, 0, 0);
        public Color GetValueAsColor() => _color;
        public void SetValueAsColor(Color color) => _color = color;
    }
}
