// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double BaseOffset { get; set; }
        public double UnboundedHeight { get; set; }
        /// <summary>Stand-in only: the boundary loops of the room (the same list as Contorno).</summary>
        public IList<IList<BoundarySegment>> Boundary => Contorno;
        /// <summary>Inside the first boundary loop (plan, by ray casting) and between the level and its height.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            double z0 = (Level?.Elevation ?? 0.0) + BaseOffset;
            if (Boundary.Count == 0 || point.Z < z0 - 1e-9 || (UnboundedHeight > 0 && point.Z > z0 + UnboundedHeight + 1e-9)) return false;
            var pts = Boundary[0].Select(s => s.GetCurve().GetEndPoint(0)).ToList();
            bool dentro = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                if ((pts[i].Y > point.Y) != (pts[j].Y > point.Y) &&
                    point.X < (pts[j].X - pts[i].X) * (point.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X) dentro = !dentro;
            return dentro;
        }
    }
}
