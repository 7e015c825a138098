// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        /// <summary>A prism from the first (outer) loop; inner loops are not cut (stand-in).</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            new Solid(profileLoops[0], extrusionDir, extrusionDist);
        /// <summary>
        /// Refuses any direction but Z and ignores inner loops, where Revit extrudes along any
        /// direction and cuts the holes.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        {
            if (!extrusionDir.IsAlmostEqualTo(XYZ.BasisZ)) throw new NotSupportedException("Only extrusions along Z.");
            var planta = new List<XYZ>();
            foreach (var c in profileLoops[0])
                foreach (var p in c.Tessellate())
                    if (planta.Count == 0 || !planta[^1].IsAlmostEqualTo(p)) planta.Add(p);
            if (planta.Count > 1 && planta[^1].IsAlmostEqualTo(planta[0])) planta.RemoveAt(planta.Count - 1);
            if (planta.Count < 3 || extrusionDist <= 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Profile cannot be extruded.");
            if (Solid.Area(planta) < 0) planta.Reverse();
            double z0 = planta[0].Z;
            var s = new Solid { MaterialId = options?.MaterialId ?? ElementId.InvalidElementId };
            s.Piezas.Add((planta.Select(p => new XYZ(p.X, p.Y, 0)).ToList(), z0, z0 + extrusionDist));
            return s;
        }

        /// <summary>
        /// Builds an upright 16-sided prism at the profile's largest radius over its full height,
        /// ignoring both angles, where Revit sweeps the profile itself.
        /// </summary>
        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle, SolidOptions options)
        {
            var pts = profileLoops.SelectMany(l => l).SelectMany(c => c.Tessellate()).ToList();
            double r = pts.Max(p => Math.Sqrt(Math.Pow(p.X - coordinateFrame.Origin.X, 2) + Math.Pow(p.Y - coordinateFrame.Origin.Y, 2)));
            var planta = Enumerable.Range(0, 16).Select(i => new XYZ(coordinateFrame.Origin.X + r * Math.Cos(i * Math.PI / 8), coordinateFrame.Origin.Y + r * Math.Sin(i * Math.PI / 8), 0)).ToList();
            var s = new Solid { MaterialId = options?.MaterialId ?? ElementId.InvalidElementId };
            s.Piezas.Add((planta, pts.Min(p => p.Z), pts.Max(p => p.Z)));
            return s;
        }
        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle)
            => CreateRevolvedGeometry(coordinateFrame, profileLoops, startAngle, endAngle, null);

        /// <summary>Stand-in: the upright prism over the bottom profile's plan, up to the top profile's height.</summary>
        public static Solid CreateBlendGeometry(CurveLoop firstLoop, CurveLoop secondLoop, ICollection<VertexPair> vertexPairs)
        {
            var planta = firstLoop.SelectMany(c => c.Tessellate()).ToList();
            double z0 = planta[0].Z, z1 = secondLoop.First().GetEndPoint(0).Z;
            var s = new Solid();
            s.Piezas.Add((planta.Select(p => new XYZ(p.X, p.Y, 0)).ToList(), Math.Min(z0, z1), Math.Max(z0, z1)));
            return s;
        }
    }
}
