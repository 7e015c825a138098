/*
 * Cotas de ejes (ribbon "meltelor.cotasejes"). The first commit holds no body for the command
 * itself; CreateAxisDimensions, which the plan commands call, is here: it dimensions the straight
 * grids of a view, one chain per family of parallel grids, beyond their ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.General
{
    [Transaction(TransactionMode.Manual)]
    public class CotasEjesCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            // Sin cuerpo en el primer commit.
            return Result.Cancelled;
        }

        /// <summary>
        /// Acota los ejes rectos de la vista: por cada familia de ejes paralelos (dos o más), una
        /// cota en cadena entre ejes consecutivos (<paramref name="cadena"/>) y una cota total entre
        /// el primero y el último (<paramref name="total"/>), a <paramref name="separacion"/> más allá
        /// del extremo de los ejes (la total al doble). Devuelve cuántas cotas creó; los fallos van a
        /// <paramref name="avisos"/>.
        /// </summary>
        public static int CreateAxisDimensions(Document doc, View vista, List<Grid> ejes, bool cadena, bool total,
            double separacion, DimensionType tipo, List<string> avisos)
        {
            int creadas = 0;
            var rectos = ejes.Where(g => g.Curve is Line).ToList();
            var familias = new List<List<Grid>>();
            foreach (Grid g in rectos)
            {
                XYZ d = ((Line)g.Curve).Direction;
                var familia = familias.FirstOrDefault(f => Math.Abs(((Line)f[0].Curve).Direction.DotProduct(d)) > 0.9999);
                if (familia == null) familias.Add(familia = new List<Grid>());
                familia.Add(g);
            }
            foreach (var familia in familias.Where(f => f.Count >= 2))
            {
                XYZ d = ((Line)familia[0].Curve).Direction;
                XYZ n = new XYZ(-d.Y, d.X, 0);
                // Orden por la posición a lo largo de la normal; la línea de cota va más allá del
                // extremo de los ejes más alejado a lo largo de su dirección.
                var orden = familia.OrderBy(g => g.Curve.GetEndPoint(0).DotProduct(n)).ToList();
                double a = orden.SelectMany(g => new[] { g.Curve.GetEndPoint(0), g.Curve.GetEndPoint(1) }).Max(p => p.DotProduct(d));
                double n0 = orden[0].Curve.GetEndPoint(0).DotProduct(n), n1 = orden[^1].Curve.GetEndPoint(0).DotProduct(n);
                if (n1 - n0 < 1e-6) continue;
                double z = orden[0].Curve.GetEndPoint(0).Z;
                Line LineaA(double distancia) => Line.CreateBound(
                    d * (a + distancia) + n * n0 + new XYZ(0, 0, z), d * (a + distancia) + n * n1 + new XYZ(0, 0, z));
                void Acotar(IEnumerable<Grid> grupo, double distancia)
                {
                    var refs = new ReferenceArray();
                    foreach (Grid g in grupo) refs.Append(new Reference(g));
                    try { doc.Create.NewDimension(vista, LineaA(distancia), refs, tipo); creadas++; }
                    catch (Exception ex) { avisos.Add(ex.Message); }
                }
                if (cadena) Acotar(orden, separacion);
                if (total && (orden.Count > 2 || !cadena)) Acotar(new[] { orden[0], orden[^1] }, 2 * separacion);
            }
            return creadas;
        }
    }
}
