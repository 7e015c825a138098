/*
 * Wraps project bar and hook types for drop-down lists, giving each a readable label and picking
 * the closest or preferred entry. Distancia is the shared measure: ClosestTo sorts by it, keeps
 * input order on ties and returns null for an empty list, and RebarDefinition uses it for
 * defaults. HookTypeInfo lists always start with a straight-end entry, which Preferred skips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Wrapper de un tipo de barra de refuerzo para los desplegables de la
    /// interfaz. El nombre que se muestra lleva el diámetro al lado.
    /// </summary>
    public sealed class BarTypeInfo
    {
        /// <summary>
        /// Diameters and label are read once, here; the label shows the nominal diameter in
        /// centimetres with up to three decimals.
        /// </summary>
        public BarTypeInfo(RebarBarType barType)
        {
            BarType = barType;
            NominalDiameter = barType.BarNominalDiameter;
            ModelDiameter = barType.BarModelDiameter;
            DisplayName = $"{barType.Name}  ·  {Units.FeetToCm(NominalDiameter):0.###} cm";
        }

        public RebarBarType BarType { get; }
        public string DisplayName { get; }
        public double NominalDiameter { get; }
        public double ModelDiameter { get; }

        public override string ToString() => DisplayName;

        /// <summary>
        /// Same filter and order as CreateDefault's bar list, so drop-downs and defaults offer the
        /// same types, smallest first.
        /// </summary>
        public static List<BarTypeInfo> LoadAll(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .Where(t => t.BarNominalDiameter > 0.0)   // solo tipos con diámetro: un tipo fantasma no sirve
                .OrderBy(t => t.BarNominalDiameter)
                .Select(t => new BarTypeInfo(t))
                .ToList();
        }

        /// <summary>El de diámetro más parecido a un valor objetivo (en pies).</summary>
        public static BarTypeInfo ClosestTo(IEnumerable<BarTypeInfo> types, double targetDiameter)
            => types.OrderBy(b => Distancia(b.BarType, targetDiameter)).FirstOrDefault();

        /// <summary>
        /// Distancia de un tipo al diámetro objetivo, leyéndolo del nombre si lo
        /// lleva; si no, del nominal del tipo.
        /// </summary>
        public static double Distancia(RebarBarType tipo, double targetDiameter)
        {
            double? cm = MelteLor.Metrados.MetradoServicio.DiametroDelNombre(tipo.Name);
            // A diameter read from the name wins over the nominal one. It is divided by ten before
            // CmToFeet, so both branches end in feet, like the target.
            double nominal = cm.HasValue ? Units.CmToFeet(cm.Value / 10.0) : tipo.BarNominalDiameter;
            return Math.Abs(nominal - targetDiameter);
        }
    }

    /// <summary>Wrapper de un tipo de gancho con su nombre de ángulo.</summary>
    public sealed class HookTypeInfo
    {
        public HookTypeInfo(RebarHookType hookType)
        {
            HookType = hookType;   // null = sin gancho (recto)
            DisplayName = hookType?.Name ?? "(sin gancho — recto)";
            Style = hookType?.Style;   // null = sin gancho
        }

        public RebarHookType HookType { get; }
        public string DisplayName { get; }
        public RebarStyle? Style { get; }

        public override string ToString() => DisplayName;

        public static List<HookTypeInfo> LoadAll(Document doc, RebarStyle style)
        {
            // The null entry means a straight end. It is added first even when no hook matches the
            // style, so the list is never empty.
            var l = new List<HookTypeInfo> { new HookTypeInfo(null) };
            l.AddRange(new FilteredElementCollector(doc).OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                // Solo los ganchos del estilo pedido.
                .Where(h => h.Style == style)
                .OrderBy(h => h.Name).Select(h => new HookTypeInfo(h)));
            return l;
        }

        /// <summary>
        /// Gancho preferido entre una lista de nombres candidatos. Se prueban en
        /// orden hasta que aparezca uno. Devuelve null si no hay ninguno.
        /// </summary>
        public static HookTypeInfo Preferred(IEnumerable<HookTypeInfo> types, params string[] preferredAngles)
        {
            // The straight-end entry is dropped first and is never returned. Angles are tried in
            // the order passed and matched as substrings of the name, so with "135" then "90" a
            // hook named with 135 wins.
            var ganchos = types.Where(t => t.HookType != null).ToList();
            foreach (var angle in preferredAngles)
            {
                HookTypeInfo h = ganchos.FirstOrDefault(x => x.DisplayName.Contains(angle));
                if (h != null) return h;
            }
            return ganchos.FirstOrDefault();   // primer gancho no-null disponible
        }
    }
}
