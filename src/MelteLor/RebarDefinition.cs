/*
 * Builds the column reinforcement settings the user fills in, and checks them before any bars are
 * placed. CreateDefault reads the document's bar types, stirrup hooks and stirrup shapes, and
 * picks bar sizes through BarTypeMasCercano, which measures with BarTypeInfo.Distancia. It also
 * seeds three stirrup zones. Validate then walks the longitudinal, stirrup and hook settings and
 * returns one message per problem. If a catalogue yields nothing, the matching property stays null
 * and Validate reports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Parámetros del usuario para el armado de un pilar. Lo que el usuario llena
    /// y lo que el algoritmo usa. La geometría no está aquí: el dibujo a mano
    /// alzada es <see cref="Sketch"/>, lo único que el usuario dibuja.
    /// </summary>
    public sealed class RebarDefinition
    {
        /// <summary>
        /// Lo que el usuario dibujó a mano alzada: la sección de su pilar y las
        /// barras dibujadas dentro de ella.
        /// </summary>
        public SectionSketch Sketch { get; set; }

        /// <summary>
        /// Each part starts as a fresh instance rather than null, so Validate can read Longitudinal
        /// and Stirrups on a definition made with new.
        /// </summary>
        public LongitudinalDefinition Longitudinal { get; set; } = new LongitudinalDefinition();
        public StirrupDefinition Stirrups { get; set; } = new StirrupDefinition();
        public RebarOptions Options { get; set; } = new RebarOptions();

        // ------------------------------------------------------------------
        //  Valores por defecto razonados
        // ------------------------------------------------------------------

        /// <summary>Crea una definición con valores razonables, leyendo los catálogos.</summary>
        public static RebarDefinition CreateDefault(Document doc)
        {
            // Solo tipos con diámetro: un RebarBarType sin diámetro nominal es un
            // tipo fantasma que no puede usarse para armar.
            var barTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>().Where(t => t.BarNominalDiameter > 0.0)
                .OrderBy(t => t.BarNominalDiameter).ToList();

            // Preferencias de grado: longitudinal #5 (5/8") y estribo #3 (3/8").
            // Pragmáticas; si no existen, cuenta el más cercano (ver BarTypeMasCercano).
            RebarBarType barraEsquina = BarTypeMasCercano(barTypes, Units.CmToFeet(1.5875));   // 5/8" → #5
            // Both targets are given in centimetres and converted to feet before the search; if
            // the project has no usable bar types, both picks are null.
            RebarBarType estribo = BarTypeMasCercano(barTypes, Units.CmToFeet(0.9525));       // 3/8" → #3

            // Solo ganchos de estribo.
            var hookTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>().Where(h => h.Style == RebarStyle.StirrupTie).ToList();

            // Only StirrupTie shapes are kept, and the default is simply the first one returned,
            // or null when there is none.
            var shapes = new FilteredElementCollector(doc).OfClass(typeof(RebarShape))
                .Cast<RebarShape>().Where(s => s.RebarStyle == RebarStyle.StirrupTie).ToList();

            // The stirrup hook prefers a stirrup hook whose name contains "135", falls back to the
            // first stirrup hook, and stays null if there is none; EqualizeCorners true makes
            // Validate skip the four per-corner checks.
            var d = new RebarDefinition
            {
                Longitudinal = new LongitudinalDefinition
                {
                    CornerBarType = barraEsquina,
                    EqualizeCorners = true,
                    FrontCount = 1,
                    BackCount = 1,
                    LeftCount = 0,
                    RightCount = 0,
                    ExtendToUpperLevel = true,
                    LapDiameterFactor = 40.0
                },
                Stirrups = new StirrupDefinition
                {
                    BarType = estribo,
                    Shape = shapes.FirstOrDefault(),
                    HookType = hookTypes.FirstOrDefault(h => h.Name.Contains("135"))
                              ?? hookTypes.FirstOrDefault(),
                    MirrorAtTop = true,
                    DensifyAtJoints = false
                },
                Options = new RebarOptions()
            };
            // Zones are stored in the order added; Validate accepts the distribution only if some
            // zone has a positive Quantity or IsRemainder set.
            d.Stirrups.Zones.Add(StirrupZoneDefinition.FromCm(1, 5));     // 5 cm en la primera
            d.Stirrups.Zones.Add(StirrupZoneDefinition.FromCm(8, 10));    // 10 cm en las siguientes
            d.Stirrups.Zones.Add(StirrupZoneDefinition.RemainderFromCm(20)); // 20 cm hasta cerrar
            return d;
        }

        /// <summary>
        /// Linear scan for the smallest Distancia. The comparison is strict, so a tie keeps the
        /// earlier entry, and the list is sorted by nominal diameter, so the smaller bar wins. An
        /// empty list returns null.
        /// </summary>
        private static RebarBarType BarTypeMasCercano(IReadOnlyList<RebarBarType> barTypes, double diametroObjetivo)
        {
            // Compara con BarTypeInfo.Distancia: el diámetro leído del nombre del
            // tipo si lo lleva, y si no, el nominal.
            RebarBarType mejor = null;
            double mejorDif = double.MaxValue;
            foreach (RebarBarType bt in barTypes)
            {
                double dif = BarTypeInfo.Distancia(bt, diametroObjetivo);
                if (dif < mejorDif) { mejorDif = dif; mejor = bt; }
            }
            return mejor;
        }

        // ------------------------------------------------------------------
        //  Validación
        // ------------------------------------------------------------------

        /// <summary>Mensajes de todo lo que impide generar. Vacía si todo está bien.</summary>
        public IReadOnlyList<string> Validate()
        {
            var w = new List<string>();

            if (Longitudinal.CornerBarType == null)
                w.Add("Falta elegir el tipo de barra de esquina.");

            // A face with zero bars needs no type, so a missing type matters only when
            // CountForFace is positive.
            foreach (SectionFace f in new[] { SectionFace.Front, SectionFace.Back, SectionFace.Left, SectionFace.Right })
                if (Longitudinal.CountForFace(f) > 0 && Longitudinal.BarTypeForFace(f) == null)
                    w.Add("Falta elegir el tipo de las barras de la cara " + f + ".");

            // When corners are equalized, only CornerBarType, tested above, is required.
            if (!Longitudinal.EqualizeCorners)
                foreach (SectionCorner c in new[] { SectionCorner.TopLeft, SectionCorner.TopRight, SectionCorner.BottomLeft, SectionCorner.BottomRight })
                    if (Longitudinal.BarTypeForCorner(c) == null)
                        w.Add("Falta elegir el tipo de la barra de la esquina " + c + ".");

            if (Stirrups.BarType == null)
                w.Add("Falta elegir el tipo de estribo.");
            // A zone with zero quantity that is not a remainder counts neither here nor in the
            // spacing check below.
            if (!Stirrups.Zones.Any(z => z.Quantity > 0 || z.IsRemainder))
                w.Add("Falta la distribución de los estribos.");
            // The 2 cm limit is converted to feet to match Spacing. The same message is added once
            // per zone under the limit, so two zones at 1.5 cm give two identical lines.
            foreach (StirrupZoneDefinition z in Stirrups.Zones.Where(z => z.Quantity > 0 || z.IsRemainder))
                if (z.Spacing < Units.CmToFeet(2.0))
                    w.Add("Los estribos están demasiado juntos.");
            // Joint spacing is checked only when DensifyAtJoints is on.
            if (Stirrups.DensifyAtJoints && Stirrups.JointSpacing < Units.CmToFeet(2.0))
                w.Add("La separación en las juntas entre forjados está demasiado junta.");

            if (Longitudinal.UseBottomHook && Longitudinal.BottomHookType == null)
                w.Add("Falta elegir el gancho de la base.");
            if (Longitudinal.UseTopHook && Longitudinal.TopHookType == null)
                w.Add("Falta elegir el gancho de la coronación.");

            return w;
        }
    }
}
