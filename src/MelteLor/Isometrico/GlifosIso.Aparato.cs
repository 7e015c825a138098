/*
 * Builds simplified 3D geometry for one plumbing fixture. The shape is chosen by fixture type and
 * by whether the connection is a water or a drainage point. Most fixtures are modelled in a local
 * frame measured in metres, with X across, Y along the facing direction and Z up from the floor;
 * PlaceFixture then rotates, scales and moves that frame into model coordinates. Floor drains,
 * tanks, water heaters with a usable bounding box, and unknown fixtures are built straight in
 * model coordinates instead. The outputs are meshes with faces, tagged edges and top-face decals,
 * plus free polylines; the projection file later turns them into visible 2D segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;

namespace MelteLor.Isometrico
{
    public static partial class GlifosIso
    {
        /// <summary>
        /// Closes the outline by repeating its first point and tags the decal with face index 1.
        /// ExtrudePolygon always stores the top face at index 1, so the decal is drawn only while
        /// that top face faces the viewer. poli must contain at least one point.
        /// </summary>
        internal static void AddDecal(SolidMesh solido, IEnumerable<(double, double)> poli, double z)
        {
            var puntos = poli.Select(q => new Punto3(q.Item1, q.Item2, z)).ToList(); puntos.Add(puntos[0]);
            solido.Calcos.Add((1, puntos.ToArray()));
        }

        /// <summary>
        /// Produces the same closed outline as AddDecal, but as a bare polyline that is not tied to
        /// any face visibility.
        /// </summary>
        private static Punto3[] ClosedOutline(IEnumerable<(double, double)> poli, double z)
        {
            var puntos = poli.Select(q => new Punto3(q.Item1, q.Item2, z)).ToList(); puntos.Add(puntos[0]); return puntos.ToArray();
        }

        /// <summary>
        /// The right-hand axis is frente turned a quarter-turn clockwise. For example, frente (0,1)
        /// gives mano (1,0). Each local point is scaled from metres to model units along mano,
        /// frente and Z and then offset by origen. Edge face indices, soft flags and decal face
        /// tags are copied unchanged, so visibility tests still line up after placement.
        /// </summary>
        private static IsometricDrawing PlaceFixture(IsometricDrawing local, Punto3 origen, Punto3 frente)
        {
            var mano = new Punto3(frente.Y, -frente.X, 0);
            Punto3 ToWorld(Punto3 p) => origen + mano * (p.X * PiesPorM) + frente * (p.Y * PiesPorM) + new Punto3(0, 0, p.Z * PiesPorM);
            var mundo = new IsometricDrawing();
            foreach (var solido in local.Solidos)
            {
                var colocado = new SolidMesh();
                foreach (var cara in solido.Caras) colocado.Caras.Add(cara.Select(ToWorld).ToArray());
                foreach (var arista in solido.Aristas) colocado.Aristas.Add((ToWorld(arista.Item1), ToWorld(arista.Item2), arista.Item3, arista.Item4, arista.Item5));
                foreach (var calco in solido.Calcos) colocado.Calcos.Add((calco.Item1, calco.Item2.Select(ToWorld).ToArray()));
                mundo.Solidos.Add(colocado);
            }
            foreach (var linea in local.Lineas) mundo.Lineas.Add(linea.Select(ToWorld).ToArray());
            return mundo;
        }

        /// <summary>
        /// Returns width, setback and height in metres for each fixture type and connection kind.
        /// Height is how far the connection sits above the floor and is used when the floor level
        /// is unknown. Setback pushes the origin behind the connection point. Width positions the
        /// origin when a fixture centre is known.
        /// </summary>
        private static (double, double, double) FixtureDimensions(TipoAparato tipo, bool esAgua) => tipo switch
        {
            TipoAparato.Inodoro => (0.66, esAgua ? 0.1 : 0.3, esAgua ? 0.2 : 0),
            TipoAparato.Lavatorio => (0.46, 0.05, esAgua ? 0.55 : 0.5),
            TipoAparato.Ducha => (0.8, esAgua ? 0 : 0.4, esAgua ? 1.2 : 0),
            TipoAparato.Lavadero => (0.55, 0.05, esAgua ? 0.6 : 0.5),
            TipoAparato.Urinario => (0.32, 0.05, esAgua ? 1.1 : 0.45),
            TipoAparato.Tina => (0.75, esAgua ? 0 : 0.3, esAgua ? 0.55 : 0),
            TipoAparato.Bidet => (0.55, 0.1, esAgua ? 0.2 : 0),
            _ => (0.3, 0, 0)
        };

        internal static IsometricDrawing BuildFixtureGeometry(AparatoIso aparato, TipoAparato tipo, bool esAgua)
        {
            Punto3 frente = aparato.Frente; frente = new Punto3(frente.X, frente.Y, 0);
            // A facing vector with no horizontal length falls back to (0,-1,0), so every later
            // branch gets a unit direction.
            frente = frente.Largo < 1e-9 ? new Punto3(0, -1, 0) : frente * (1.0 / frente.Largo);
            var (ancho, retiro, altura) = FixtureDimensions(tipo, esAgua);
            // The explicit floor level is used when one is present. Otherwise the floor is derived
            // from the connection height: for a Lavatorio water connection, 0.55 m × PiesPorM ≈
            // 1.80, which is subtracted from Punto.Z.
            double piso = aparato.PisoZ ?? aparato.Punto.Z - altura * PiesPorM;
            Punto3 origen;
            if (tipo == TipoAparato.Sumidero)
            {
                // A drain whose point lies below the floor or only slightly above it is snapped
                // down to the floor level. Any higher point keeps its own Z value.
                double z = aparato.PisoZ != null && aparato.Punto.Z < aparato.PisoZ.Value + 0.32808398950131235 ? aparato.PisoZ.Value : aparato.Punto.Z;
                double radio = 0.2460629921259842;
                var rejilla = new IsometricDrawing();
                rejilla.Lineas.Add(ClosedOutline(EllipsePoints(aparato.Punto.X, aparato.Punto.Y, radio, radio), z));
                var eje = frente;
                var lado = new Punto3(frente.Y, -frente.X, 0);
                foreach (double u in new[] { -0.5, 0, 0.5 })
                {
                    // The three slots run parallel to frente at offsets of -0.5, 0 and +0.5 radii
                    // across. Each slot's half-length follows the circle chord, reduced by 15%.
                    // For example, at u = 0.5 the half-length is 0.866 × 0.85 ≈ 0.74 of the
                    // radius, which keeps the slots inside the rim.
                    double mitad = radio * Math.Sqrt(1 - u * u) * 0.85;
                    var centroRanura = new Punto3(aparato.Punto.X, aparato.Punto.Y, z) + lado * (u * radio);
                    rejilla.Lineas.Add(new[] { centroRanura - eje * mitad, centroRanura + eje * mitad });
                }
                return rejilla;
            }
            if (tipo == TipoAparato.Tanque || tipo == TipoAparato.Cisterna)
            {
                Punto3 min;
                Punto3 max;
                // The element's own bounding box is used only when every side is at least 0.15 m
                // and none exceeds 12 m. Otherwise a fixed square box is centred on the point and
                // extends mostly upward from it.
                if (HasUsableBox(aparato, 0.3, 12))
                {
                    min = aparato.CajaMin.Value; max = aparato.CajaMax.Value;
                }
                else
                {
                    double medio = 1.6404199475065615;
                    min = new Punto3(aparato.Punto.X - medio, aparato.Punto.Y - medio, aparato.Punto.Z - 0.16404199475065617);
                    max = new Punto3(aparato.Punto.X + medio, aparato.Punto.Y + medio, aparato.Punto.Z + 3.444881889763779);
                }
                var cuerpo = ExtrudeRectangle(min.X, min.Y, min.Z, max.X, max.Y, max.Z);
                // The lid decal is a square centred on the top face, whose half-size is the
                // smaller of a fixed cap and a quarter of the shorter footprint side. For example,
                // a 4 × 6 footprint gives min(0.82, 1.0) = 0.82.
                double cx = (min.X + max.X) / 2, cy = (min.Y + max.Y) / 2,
                    tapa = Math.Min(0.8202099737532808, Math.Min(max.X - min.X, max.Y - min.Y) / 4);
                AddDecal(cuerpo, RectanglePoints(cx - tapa, cy - tapa, cx + tapa, cy + tapa), max.Z);
                var tanque = new IsometricDrawing();
                tanque.Solidos.Add(cuerpo);
                return tanque;
            }
            if (tipo == TipoAparato.Terma && HasUsableBox(aparato, 0.25, 2.5))
            {
                Punto3 min = aparato.CajaMin.Value, max = aparato.CajaMax.Value;
                // The heater becomes an upright cylinder that fills the shorter horizontal side of
                // its box and spans the full height of the box.
                double radio = Math.Min(max.X - min.X, max.Y - min.Y) / 2.0;
                var cuerpo = ExtrudeEllipse((min.X + max.X) / 2, (min.Y + max.Y) / 2, radio, radio, min.Z, max.Z);
                var terma = new IsometricDrawing();
                terma.Solidos.Add(cuerpo);
                return terma;
            }
            if (tipo == TipoAparato.Terma)
            {
                // Without a usable box, a 0.22 m-radius, 0.8 m-tall cylinder is placed slightly in
                // front of the connection point. It is lifted by a fixed offset above that point.
                Punto3 origenTerma = new Punto3(aparato.Punto.X, aparato.Punto.Y, aparato.Punto.Z + 0.26246719160104987);
                var terma = new IsometricDrawing();
                terma.Solidos.Add(ExtrudeEllipse(0, 0.12, 0.22, 0.22, 0, 0.8));
                return PlaceFixture(terma, origenTerma, frente);
            }
            if (tipo == TipoAparato.Desconocido)
            {
                // An unknown fixture becomes a small cube that sits on the connection point in
                // model coordinates. No local frame or facing vector is involved.
                double medio = 0.32808398950131235;
                var caja = new IsometricDrawing();
                caja.Solidos.Add(ExtrudeRectangle(aparato.Punto.X - medio, aparato.Punto.Y - medio, aparato.Punto.Z, aparato.Punto.X + medio, aparato.Punto.Y + medio, aparato.Punto.Z + 2.0 * medio));
                return caja;
            }
            // When the centre is known, the origin sits half a fixture width behind that centre
            // along frente. Otherwise it sits the type's setback behind the connection point.
            // Either way the origin is at floor level.
            if (aparato.Centro != null)
            {
                var centro = aparato.Centro.Value;
                origen = new Punto3(centro.X, centro.Y, piso) - frente * (ancho / 2.0 * PiesPorM);
            }
            else
            {
                origen = new Punto3(aparato.Punto.X, aparato.Punto.Y, piso) - frente * (retiro * PiesPorM);
            }
            var local = new IsometricDrawing();
            switch (tipo)
            {
                case TipoAparato.Inodoro:
                    // The toilet is built from three stacked parts: a rear tank box, a bowl
                    // ellipse with a seat-opening decal on its top, and a narrower pedestal that
                    // reaches down to the floor.
                    local.Solidos.Add(ExtrudeRectangle(-0.21, 0.02, 0.4, 0.21, 0.2, 0.76));
                    var tazaWc = ExtrudeEllipse(0, 0.43, 0.19, 0.24, 0.3, 0.40);
                    AddDecal(tazaWc, EllipsePoints(0, 0.45, 0.12, 0.16), 0.40);
                    local.Solidos.Add(tazaWc);
                    local.Solidos.Add(ExtrudeEllipse(0, 0.38, 0.11, 0.15, 0, 0.3));
                    break;
                case TipoAparato.Bidet:
                    var tazaBidet = ExtrudeEllipse(0, 0.3, 0.18, 0.25, 0, 0.4);
                    AddDecal(tazaBidet, EllipsePoints(0, 0.32, 0.12, 0.17), 0.4);
                    local.Solidos.Add(tazaBidet);
                    break;
                case TipoAparato.Lavatorio:
                    var poza = ExtrudeRectangle(-0.26, 0, 0.7, 0.26, 0.46, 0.84);
                    AddDecal(poza, EllipsePoints(0, 0.25, 0.18, 0.13), 0.84);
                    local.Solidos.Add(poza);
                    local.Solidos.Add(ExtrudeEllipse(0, 0.16, 0.08, 0.07, 0, 0.7));
                    local.Lineas.Add(new[] { new Punto3(0, 0.04, 0.84), new Punto3(0, 0.04, 0.95), new Punto3(0, 0.13, 0.95) });
                    break;
                case TipoAparato.Lavadero:
                    var batea = ExtrudeRectangle(-0.3, 0, 0.76, 0.3, 0.55, 0.9);
                    AddDecal(batea, RectanglePoints(-0.24, 0.07, 0.24, 0.48), 0.9);
                    local.Solidos.Add(batea);
                    foreach (double xPata in new[] { -0.26, 0.26 }) local.Lineas.Add(new[] { new Punto3(xPata, 0.5, 0.76), new Punto3(xPata, 0.5, 0) });
                    local.Lineas.Add(new[] { new Punto3(0, 0.03, 0.9), new Punto3(0, 0.03, 1.02), new Punto3(0, 0.14, 1.02) });
                    break;
                case TipoAparato.Urinario:
                {
                    var cuerpoUrinario = ExtrudeEllipse(0, 0.16, 0.18, 0.15, 0.45, 0.95);
                    AddDecal(cuerpoUrinario, EllipsePoints(0, 0.18, 0.12, 0.09), 0.95);
                    local.Solidos.Add(cuerpoUrinario);
                    break;
                }
                case TipoAparato.Tina:
                {
                    var cuerpoTina = ExtrudeRectangle(-0.75, 0, 0, 0.75, 0.75, 0.45);
                    AddDecal(cuerpoTina, RectanglePoints(-0.68, 0.07, 0.68, 0.68), 0.45);
                    local.Solidos.Add(cuerpoTina);
                    break;
                }
                case TipoAparato.Ducha:
                    if (!esAgua)
                    {
                        // The drainage side of a shower is drawn only as floor-level outlines, a
                        // 0.8 m square tray with a small drain circle. It has no solids, so it
                        // never hides anything else.
                        local.Lineas.Add(ClosedOutline(RectanglePoints(-0.4, 0, 0.4, 0.8), 0));
                        local.Lineas.Add(ClosedOutline(EllipsePoints(0, 0.4, 0.05, 0.05, 16), 0));
                    }
                    else
                    {
                        // The connection point is converted back into the local frame, using the
                        // same axes as PlaceFixture and dividing by PiesPorM. Because origen.Z
                        // equals the floor level, cab is the height of the connection above the
                        // floor, in metres.
                        var mano = new Punto3(frente.Y, -frente.X, 0);
                        var rel = new Punto3(aparato.Punto.X, aparato.Punto.Y, aparato.Punto.Z) - origen;
                        double px = rel.Escalar(mano) / PiesPorM;
                        double py = rel.Escalar(frente) / PiesPorM;
                        double cab = rel.Z / PiesPorM;
                        // The riser rises to at least 2.0 m and is skipped when it would be
                        // shorter than 0.02 m. For example, with cab = 1.2 a 0.8 m riser is drawn.
                        // With cab = 2.3, tuboZ is 2.3, so the arm and head start straight from
                        // the connection.
                        double tuboZ = Math.Max(cab, 2.0);
                        if (tuboZ - cab > 0.02)
                            local.Lineas.Add(new[] { new Punto3(px, py, cab), new Punto3(px, py, tuboZ) });
                        local.Lineas.Add(new[] { new Punto3(px, py, tuboZ), new Punto3(px, py + 0.26, tuboZ - 0.04) });
                        var cabezal = ExtrudeEllipse(px, py + 0.30, 0.08, 0.08, tuboZ - 0.10, tuboZ - 0.05, 16);
                        local.Solidos.Add(cabezal);
                    }
                    break;
            }
            return PlaceFixture(local, origen, frente);
        }

        /// <summary>
        /// The box extents are converted to metres. The box is accepted when its smallest side is
        /// at least half of minimo and its largest side is at most maximo; a missing corner rejects
        /// it.
        /// </summary>
        private static bool HasUsableBox(AparatoIso aparato, double minimo, double maximo)
        {
            if (aparato.CajaMin == null || aparato.CajaMax == null) return false;
            Punto3 lo = aparato.CajaMin.Value, hi = aparato.CajaMax.Value;
            double dx = (hi.X - lo.X) / PiesPorM, dy = (hi.Y - lo.Y) / PiesPorM, dz = (hi.Z - lo.Z) / PiesPorM;
            return Math.Min(dx, Math.Min(dy, dz)) >= minimo * 0.5 && Math.Max(dx, Math.Max(dy, dz)) <= maximo;
        }
    }
}
