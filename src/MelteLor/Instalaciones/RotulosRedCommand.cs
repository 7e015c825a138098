/*
 * Rótulos de tuberías (ribbon "meltelor.sanit.rotulos"). The first commit holds no body for this
 * command: only the two helpers other commands call (FormatDiameter, GetViewZRange) and the
 * licence gate like its siblings.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8604, CS8625
using System;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Instalaciones
{
    [Transaction(TransactionMode.Manual)]
    public class RotulosRedCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            // Sin cuerpo en el primer commit.
            return Result.Cancelled;
        }

        /// <summary>
        /// Rótulo de un diámetro dado en pies: en pulgadas comerciales (octavos, p. ej. 3/8", 1 3/8")
        /// cuando cae en una de ellas, si no en milímetros enteros (p. ej. 12mm).
        /// </summary>
        public static string FormatDiameter(double diametroPies)
        {
            double mm = diametroPies * 304.8;
            double octavos = Math.Round(mm / 25.4 * 8.0);
            if (octavos > 0 && Math.Abs(octavos * 25.4 / 8.0 - mm) < 0.1)
            {
                int enteras = (int)(octavos / 8), resto = (int)(octavos % 8), den = 8;
                while (resto > 0 && resto % 2 == 0) { resto /= 2; den /= 2; }
                string fraccion = resto > 0 ? resto + "/" + den : "";
                return (enteras > 0 ? enteras + (fraccion.Length > 0 ? " " : "") : "") + fraccion + "\"";
            }
            return Math.Round(mm).ToString(System.Globalization.CultureInfo.InvariantCulture) + "mm";
        }

        /// <summary>
        /// Cotas Z (pies) que abarca el rango de la vista en planta: del plano inferior (o de la
        /// profundidad de vista, con <paramref name="conProfundidad"/>) al plano superior. Un plano
        /// sin nivel propio se mide desde el nivel de la vista.
        /// </summary>
        public static (double, double) GetViewZRange(Document doc, ViewPlan vp, bool conProfundidad)
        {
            PlanViewRange rango = vp.GetViewRange();
            double Cota(PlanViewPlane plano)
            {
                Level nivel = doc.GetElement(rango.GetLevelId(plano)) as Level ?? vp.GenLevel;
                return (nivel?.Elevation ?? 0.0) + rango.GetOffset(plano);
            }
            double zMin = Cota(conProfundidad ? PlanViewPlane.ViewDepthPlane : PlanViewPlane.BottomClipPlane);
            double zMax = Cota(PlanViewPlane.TopClipPlane);
            return (Math.Min(zMin, zMax), Math.Max(zMin, zMax));
        }
    }
}
