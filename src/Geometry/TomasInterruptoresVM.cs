/*
 * Turns a Revit room into the data the placement step needs, and holds the placement settings and
 * results. Create reads the room boundary at wall finish faces and keeps the loop with the
 * greatest total length. It keeps that loop's start points as the contour and gives each straight
 * segment an inward normal, using the loop's winding sign. It then attaches the doors hosted by
 * each segment's wall, measured along the segment. Centroide works on that contour, WiringSettings
 * is a plain bag of options, and PlacementResult gathers plan points per fitting type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelteLor.Comun;

namespace Geometry
{
    /// <summary>Lado de un ambiente: un muro con sus puertas (muescas libres).</summary>
    internal sealed class BoundarySide
    {
        /// <summary>Extremos Start→End en planta, recto desde la cara finish respectiva.</summary>
        public required XYZ Start { get; init; }
        public required XYZ End { get; init; }
        /// <summary>Normal hacia el interior del ambiente.</summary>
        public required XYZ Interior { get; init; }

        /// <summary>
        /// Length and direction are recomputed on every call from Start and End, so Direccion is
        /// undefined when both ends coincide.
        /// </summary>
        public double Largo => Start.DistanceTo(End);
        public XYZ Direccion => (End - Start).Normalize();
        /// <summary>
        /// w is a distance from Start along the side, in the same length units as the coordinates,
        /// so PointAlong(Largo) returns End.
        /// </summary>
        public XYZ PointAlong(double w) => Start + Direccion * w;

        /// <summary>
        /// Null when the boundary element is not a wall, and then Puertas stays empty.
        /// </summary>
        public Wall? Muro { get; init; }
        /// <summary>
        /// Each Centro is measured from Start along Direccion and may fall up to half the opening
        /// width beyond either end.
        /// </summary>
        public List<DoorOpening> Puertas { get; } = new List<DoorOpening>();
    }

    /// <summary>Puerta (o vano) medida desde el inicio del lado.</summary>
    internal sealed record DoorOpening(double Centro, double Ancho, bool EsPuerta);

    /// <summary>Ambiente (Room) listo para alimentar al algoritmo.</summary>
    internal sealed class RoomBoundary
    {
        public required Room Room { get; init; }
        /// <summary>Lados rectos en el orden del contorno.</summary>
        public required List<BoundarySide> Lados { get; init; }
        /// <summary>Puntos iniciales de cada segmento del contorno exterior.</summary>
        public required List<XYZ> Contorno { get; init; }
        /// <summary>
        /// Taken from the Z of the first contour point and reused as the Z of Centroide.
        /// </summary>
        public required double Elevation { get; init; }

        /// <summary>Centro del ambiente (centroide del polígono del contorno).</summary>
        public XYZ Centroide
        {
            get
            {
                // Shoelace sums where area holds twice the signed area; the sign cancels in the
                // division. Square (0,0),(2,0),(2,2),(0,2): area=8, cx=cy=24, giving 24/(3·8)=1,
                // so the result is (1,1).
                double area = 0, cx = 0, cy = 0;
                for (int i = 0; i < Contorno.Count; i++)
                {
                    XYZ p = Contorno[i], q = Contorno[(i + 1) % Contorno.Count];
                    double cruz = p.X * q.Y - q.X * p.Y;
                    area += cruz;
                    cx += (p.X + q.X) * cruz;
                    cy += (p.Y + q.Y) * cruz;
                }
                // A degenerate, near-zero-area contour falls back to its first point instead of
                // dividing by zero.
                if (Math.Abs(area) < 1e-9) return Contorno[0];
                return new XYZ(cx / (3 * area), cy / (3 * area), Elevation);
            }
        }

        /// <summary>Construye el contorno del ambiente y sus lados rectos.</summary>
        public static RoomBoundary? Create(Document doc, Room room)
        {
            // Finish places the boundary on the room-side faces of walls, so sides run along the
            // surfaces where fittings are mounted.
            var opts = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };
            IList<IList<BoundarySegment>> boundarios = room.GetBoundarySegments(opts);
            // A room with no boundary loops yields null, and callers must skip it.
            if (boundarios == null || boundarios.Count == 0) return null;

            // contorno exterior = bucle de mayor longitud
            IList<BoundarySegment> ino = boundarios
                .OrderByDescending(b => b.Sum(s => s.GetCurve().Length)).First();
            // Arcs are left out of the sides but still add their start point to Contorno, so the
            // contour treats them as chords.
            List<BoundarySegment> rectos = ino
                .Where(s => s.GetCurve() is Line).ToList();
            // Fewer than three straight sides cannot form a usable room, so null is returned.
            if (rectos.Count < 3) return null;

            List<XYZ> contorno = ino.Select(s => s.GetCurve().GetEndPoint(0)).ToList();

            // sentido del contorno según el área con signo
            double area = 0;
            for (int i = 0; i < contorno.Count; i++)
            {
                XYZ p = contorno[i], q = contorno[(i + 1) % contorno.Count];
                area += p.X * q.Y - q.X * p.Y;
            }
            // A positive signed area means a counter-clockwise loop, and -1 flips the inward
            // normal for clockwise loops.
            double sentido = area >= 0 ? 1 : -1;

            // The floor elevation is read once from the first boundary point.
            double z = contorno[0].Z;

            // puertas y ventanas alojadas en muros
            var huecos = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(
                    new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Doors,
                        BuiltInCategory.OST_Windows
                    }))
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .Where(f => f.Host is Wall
                            && f.Location is LocationPoint)
                .ToList();

            // Doors and windows hosted by walls are gathered once for the whole document and then
            // filtered per side. Only instances in the Doors category are recorded.
            var lados = new List<BoundarySide>();
            foreach (BoundarySegment seg in rectos)
            {
                var linea = (Line)seg.GetCurve();
                XYZ a = linea.GetEndPoint(0), b = linea.GetEndPoint(1);
                // Rotating dir 90° left gives the inside of a counter-clockwise loop. For the edge
                // (0,0)→(2,0), dir=(1,0) and interior=(0,1).
                XYZ dir = (b - a).Normalize();
                // normal hacia el interior del polígono
                var interior = new XYZ(-dir.Y * sentido, dir.X * sentido, 0);

                var lado = new BoundarySide
                {
                    Start = a,
                    End = b,
                    Interior = interior,
                    Muro = doc.GetElement(seg.ElementId) as Wall
                };

                if (lado.Muro != null)
                {
                    // Every opening on the same wall is tested, even if that wall bounds several
                    // sides. The range check below keeps only those that overlap this side.
                    foreach (FamilyInstance h in huecos.Where(
                        f => f.Host.Id == lado.Muro.Id))
                    {
                        // Projecting onto dir gives the position along the side and ignores any
                        // offset across the wall, such as a location point set on the wall
                        // centreline.
                        double c = (((LocationPoint)h.Location).Point - a).DotProduct(dir);
                        double w = Ancho(h);
                        // An opening is kept when any part of it can reach the side. With Largo=4
                        // and w=0.9, c must lie in [-0.45, 4.45].
                        if (c < -w / 2 || c > lado.Largo + w / 2) continue;
                        if (h.Category?.Id.Value == (long)BuiltInCategory.OST_Doors)
                        {
                            lado.Puertas.Add(new DoorOpening(c, w, true));
                        }
                    }
                }
                lados.Add(lado);
            }

            return new RoomBoundary
            {
                Room = room,
                Lados = lados,
                Contorno = contorno,
                Elevation = z
            };
        }

        /// <summary>
        /// Reads the width from the instance or else from its type. A missing, non-numeric or
        /// non-positive value falls back to 0.90 converted by Unidades.Metros.
        /// </summary>
        private static double Ancho(FamilyInstance h)
        {
            Parameter p = h.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)
                          ?? h.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)
                          ?? h.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)
                          ?? h.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)
                          ?? h.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
            return p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0
                ? p.AsDouble()
                : Unidades.Metros(0.90);
        }
    }

    /// <summary>Parámetros de la generación de una planta.</summary>
    internal sealed class WiringSettings
    {
        // ---- ámbito ----------------------------------------------------

        public bool IntTodas { get; set; } = false;

        // ---- tomas -----------------------------------------------------

        /// <summary>Generar tomas de corriente.</summary>
        public bool Toma { get; set; } = true;
        public string TomaFamilia { get; set; } = "—";

        /// <summary>Separación ideal entre tomas a lo largo del muro.</summary>
        public double TomaSep { get; set; } = 3.00;

        /// <summary>Altura al centro de la toma (sobre el piso).</summary>
        public double TomaAltura { get; set; } = 40;

        /// <summary>Separación mínima desde una esquina.</summary>
        public double TomaEsquina { get; set; } = 30;

        /// <summary>Separación mínima desde el borde de una puerta/vano.</summary>
        public double TomaPuerta { get; set; } = 20;

        // ---- interruptores --------------------------------------------

        public bool Interruptor { get; set; } = true;
        public string IntFamilia { get; set; } = "—";

        /// <summary>Altura al centro del interruptor.</summary>
        public double IntAltura { get; set; } = 140;

        /// <summary>Separación mínima desde el borde de una puerta.</summary>
        public double IntPuerta { get; set; } = 15;

        // ---- luminarias ------------------------------------------------

        public bool Luz { get; set; } = true;
        public string LuzFamilia { get; set; } = "—";

        /// <summary>Separación lineal ideal entre luminarias (pasillos).</summary>
        public double LuzSep { get; set; } = 3.00;

        public double LuzAltura { get; set; } = 250;

        // ---- generales -------------------------------------------------

        /// <summary>Omitir lo que ya existe en el ambiente.</summary>
        public bool Omitir { get; set; } = true;

        public bool Cuadricula { get; set; } = false;
    }

    /// <summary>Resultado de la generación de una planta.</summary>
    internal sealed class PlacementResult
    {
        /// <summary>
        /// Counts only the three generated lists; Saltados and Existentes are not included.
        /// </summary>
        public int Total => Tomas.Count + Interruptores.Count + Luces.Count;

        /// <summary>
        /// Points are plan X,Y pairs with no Z.
        /// </summary>
        public List<(double X, double Y)> Tomas { get; } = new List<(double, double)>();
        public List<(double X, double Y)> Interruptores { get; } = new List<(double, double)>();
        public List<(double X, double Y)> Luces { get; } = new List<(double, double)>();

        /// <summary>Puntos omitidos por existir ya alguno en el ambiente.</summary>
        public int Saltados { get; set; }

        /// <summary>Puntos ya existentes, para no duplicar en generaciones
        /// sucesivas.</summary>
        public List<(double X, double Y)> Existentes { get; } = new List<(double, double)>();
    }
}
