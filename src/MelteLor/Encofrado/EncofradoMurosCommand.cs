/*
 * Asks for walls, a level and a formwork wall type, then lines both faces of each straight wall
 * with formwork walls in one transaction. Each face is cut into segments of at most 2.40 m; the
 * second face starts with a half segment so the joints of the two faces are staggered.
 */
using System;
using System.Collections.Generic;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Encofrado
{
    /// <summary>
    /// Encofrado Muros — encofrado de los muros seleccionados con segmentos escalonados de
    /// 2.40 m como máximo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EncofradoMurosCommand : ComandoSeguro
    {
        private const string Titulo = "Encofrado de muros";
        /// <summary>2.40 m en pies.</summary>
        internal const double Tablero = 2.40 / 0.3048;

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Result.Cancelled;
            }
            UIDocument uIDocument = FormworkTools.GetActiveUIDocument(commandData, ref message);
            if (uIDocument == null)
            {
                return Result.Failed;
            }
            Document document = uIDocument.Document;
            IList<Element> muros;
            try
            {
                muros = Seleccion.Elementos(uIDocument, Titulo, new BuiltInCategory[] { BuiltInCategory.OST_Walls });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (muros.Count == 0)
            {
                return Result.Cancelled;
            }
            FormworkTools.ApplyFormworkTypes(document);
            Formulario formulario = new Formulario(Titulo, "Ambas caras de los muros, en segmentos de 2.40 m como máximo.");
            formulario.BotonAceptar = Resources.Messages.CreateButton();
            formulario.Nivel(Resources.Messages.LevelField(), Resources.Messages.LevelLabel(), document, false, null);
            formulario.Tipo<WallType>(Resources.Messages.WallTypeField(), Resources.Messages.WallTypeLabel(), document, FormworkTools.MakeWallTypeExistsPredicate(document), FormworkTools.TipoMuros);
            if (!formulario.Mostrar(commandData.Application))
            {
                return Result.Cancelled;
            }
            Level level = formulario.LeerNivel(Resources.Messages.LevelField());
            WallType wallType = formulario.LeerTipo<WallType>(Resources.Messages.WallTypeField());
            if (level == null || wallType == null)
            {
                Informe.Mostrar(Titulo, Resources.Messages.LevelOrTypeMissing(), null);
                return Result.Cancelled;
            }
            List<string> informe = new List<string>();
            int creados = Generar(document, muros, level, wallType, informe);
            Informe.Mostrar(Titulo, FormworkTools.BuildNoteText(creados.ToString() + Resources.Messages.WallsInSuffix() + muros.Count.ToString(), creados, informe), informe);
            return Result.Succeeded;
        }

        /// <summary>En una transacción, los segmentos de encofrado de ambas caras de cada muro; devuelve cuántos creó.</summary>
        public static int Generar(Document doc, IList<Element> muros, Level level, WallType wallType, List<string> informe)
        {
            int creados = 0;
            double espesor = wallType.Width;
            using (Transaction transaction = new Transaction(doc, Titulo))
            {
                transaction.Start();
                FormworkTools.SuppressWarnings(transaction);
                foreach (Element element in muros)
                {
                    // Formwork walls themselves and walls that are not straight are passed over.
                    if (!(element is Wall muro) || !(muro.Location is LocationCurve lc) || !(lc.Curve is Line eje)
                        || FormworkTools.ContainsKeyword(doc.GetElement(muro.GetTypeId())?.Name)
                        || FormworkTools.TryNumberPreviousElement(doc, muro, espesor, informe, wallType.Id))
                    {
                        continue;
                    }
                    BoundingBoxXYZ caja = muro.get_BoundingBox(null);
                    if (caja == null)
                    {
                        continue;
                    }
                    XYZ p0 = eje.GetEndPoint(0);
                    XYZ dir = eje.Direction;
                    XYZ perp = new XYZ(-dir.Y, dir.X, 0.0).Normalize();
                    double desfase = muro.Width / 2.0 + espesor / 2.0;
                    foreach (double lado in new double[] { 1.0, -1.0 })
                    {
                        // la segunda cara empieza con medio tablero: juntas escalonadas
                        foreach ((double t0, double t1) in Tramos(eje.Length, Tablero, lado > 0.0 ? Tablero : Tablero / 2.0))
                        {
                            try
                            {
                                Line trazo = Line.CreateBound(p0 + dir.Multiply(t0) + perp.Multiply(lado * desfase), p0 + dir.Multiply(t1) + perp.Multiply(lado * desfase));
                                FormworkTools.CreateWall(doc, trazo, wallType, level, caja.Max.Z - caja.Min.Z, caja.Min.Z - FormworkTools.GetElevation(level));
                                creados++;
                            }
                            catch (Exception ex)
                            {
                                informe.Add(Resources.Messages.ElementPrefix() + muro.Id.Value.ToString() + Resources.Messages.ErrorSeparator() + ex.Message);
                            }
                        }
                    }
                }
                transaction.Commit();
            }
            return creados;
        }

        /// <summary>
        /// Corta un largo en tramos [t0, t1]: el primero de <paramref name="primero"/> y los demás
        /// de <paramref name="maximo"/>, el último lo que quede. Ejemplo: 5.00 m con 2.40 y 1.20 da
        /// 1.20, 2.40 y 1.40.
        /// </summary>
        public static List<(double T0, double T1)> Tramos(double largo, double maximo, double primero)
        {
            List<(double, double)> tramos = new List<(double, double)>();
            double t = 0.0;
            double paso = Math.Min(primero, maximo);
            while (largo - t > FormworkTools.Tol2mm)
            {
                double fin = Math.Min(largo, t + paso);
                tramos.Add((t, fin));
                t = fin;
                paso = maximo;
            }
            return tramos;
        }
    }
}
