/*
 * Builds the preview for one floor: the base class supplies the concrete, and four bar layers are
 * placed from the floor's bounding box heights and its cover settings. The constructor reads the
 * heights, the three covers and the outline once. BuildFloorScene then stacks the main and
 * secondary bars of each face, each layer clipped to the outline.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Geometry;
using MelteLor;
using MelteLor.Acero;

namespace FloorRebar
{
    /// <summary>
    /// Escena 3D de una losa: concreto real más los cuatro lechos de la malla
    /// (inferior y superior, principal y secundario), recortados al contorno.
    /// </summary>
    internal sealed class FloorRebarSceneBuilder : SlabSceneBuilder
    {
        private readonly double _zInf;
        private readonly double _zSup;
        private readonly double _recInf;
        private readonly double _recSup;
        private readonly double _recLado;
        private readonly List<(XYZ, XYZ)> _lados;

        public IList<Curve> Contorno { get; }

        public FloorRebarSceneBuilder(Document doc, Floor losa)
            : base(CentroCaja(losa), new[] { losa })
        {
            BoundingBoxXYZ caja = losa.get_BoundingBox(null);
            // With no bounding box, both heights fall back to 0 and the origin to XYZ.Zero.
            _zInf = caja?.Min.Z ?? 0d;
            _zSup = caja?.Max.Z ?? 0d;
            _recInf = GetCoverDistance(doc, losa, BuiltInParameter.CLEAR_COVER_BOTTOM);
            _recSup = GetCoverDistance(doc, losa, BuiltInParameter.CLEAR_COVER_TOP);
            _recLado = GetCoverDistance(doc, losa, BuiltInParameter.CLEAR_COVER_OTHER);
            Contorno = MallaArea.ContornoLosa(doc, losa);
            // A null outline leaves no segments, and AddRebarLayer then draws nothing because
            // fewer than three sides remain.
            _lados = Contorno == null ? new List<(XYZ, XYZ)>() : GetCurveSegments(Contorno);
        }

        private static XYZ CentroCaja(Element elemento)
        {
            BoundingBoxXYZ caja = elemento.get_BoundingBox(null);
            if (caja == null)
                return XYZ.Zero;
            return (caja.Min + caja.Max) / 2d;
        }

        public Visor3DEscena BuildFloorScene(XYZ direccion, MallaArea.Capas capas)
        {
            Visor3DEscena escena = BuildScene();
            // Only the plan component of the direction is kept. The secondary axis is it rotated
            // 90° counterclockwise in plan.
            XYZ principal = new XYZ(direccion.X, direccion.Y, 0d).Normalize();
            XYZ secundaria = new XYZ(-principal.Y, principal.X, 0d);

            double dInfPrincipal = GetBarDiameter(capas.InfPrincipal);
            double dInfSecundaria = GetBarDiameter(capas.InfSecundaria);
            double dSupPrincipal = GetBarDiameter(capas.SupPrincipal);
            double dSupSecundaria = GetBarDiameter(capas.SupSecundaria);

            // Only the Z of the level point matters. The bottom main layer sits one cover plus
            // half a bar above the underside.
            AddRebarLayer(escena, _lados, capas.InfPrincipal, principal, secundaria,
                new XYZ(0d, 0d, _zInf + _recInf + dInfPrincipal / 2d),
                _recLado, Inferior, Visor3DCapa.Barras);
            // The bottom secondary layer rests on the main one. Example: underside 0, cover 0.1,
            // main bar 0.05, secondary bar 0.04 gives centres at 0.125 and 0.17.
            AddRebarLayer(escena, _lados, capas.InfSecundaria, secundaria, principal,
                new XYZ(0d, 0d, _zInf + _recInf + dInfPrincipal + dInfSecundaria / 2d),
                _recLado, Inferior, Visor3DCapa.Estribos);
            // The top layers mirror the bottom ones downward from the top face, with the main
            // layer outermost.
            AddRebarLayer(escena, _lados, capas.SupPrincipal, principal, secundaria,
                new XYZ(0d, 0d, _zSup - _recSup - dSupPrincipal / 2d),
                _recLado, Superior, Visor3DCapa.Barras);
            AddRebarLayer(escena, _lados, capas.SupSecundaria, secundaria, principal,
                new XYZ(0d, 0d, _zSup - _recSup - dSupPrincipal - dSupSecundaria / 2d),
                _recLado, Superior, Visor3DCapa.Estribos);

            return escena;
        }
    }
}
