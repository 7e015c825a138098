/*
 * Asks for floors, a level and a formwork floor type, then lays the bottom formwork of each slab in
 * one transaction as floor panels of 0.75 m x 2.40 m under the slab's plan box, each cut to the slab
 * (its outline, openings out), in rows of 0.75 m whose joints are staggered by half a panel from one
 * row to the next.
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
    /// Encofrado Losas — fondo de las losas seleccionadas con segmentos escalonados de
    /// 0.75 m x 2.40 m.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EncofradoLosasCommand : ComandoSeguro
    {
        private const string Titulo = "Encofrado de losas";
        /// <summary>0.75 m en pies.</summary>
        internal const double Ancho = 0.75 / 0.3048;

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
            IList<Element> losas;
            try
            {
                losas = Seleccion.Elementos(uIDocument, Titulo, new BuiltInCategory[] { BuiltInCategory.OST_Floors });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (losas.Count == 0)
            {
                return Result.Cancelled;
            }
            FormworkTools.ApplyFormworkTypes(document);
            Formulario formulario = new Formulario(Titulo, "Fondo de las losas en tableros de 0.75 m x 2.40 m.");
            formulario.BotonAceptar = Resources.Messages.CreateButton();
            formulario.Nivel(Resources.Messages.LevelField(), Resources.Messages.LevelLabel(), document, false, null);
            formulario.Tipo<FloorType>(FormworkTools.TipoLosasFondo, "Tipo del fondo", document, FormworkTools.MakeFloorTypeExistsPredicate(document), FormworkTools.TipoLosasFondo);
            if (!formulario.Mostrar(commandData.Application))
            {
                return Result.Cancelled;
            }
            Level level = formulario.LeerNivel(Resources.Messages.LevelField());
            FloorType floorType = formulario.LeerTipo<FloorType>(FormworkTools.TipoLosasFondo);
            if (level == null || floorType == null)
            {
                Informe.Mostrar(Titulo, Resources.Messages.LevelOrTypeMissing(), null);
                return Result.Cancelled;
            }
            List<string> informe = new List<string>();
            int creados = Generar(document, losas, level, floorType, informe);
            Informe.Mostrar(Titulo, FormworkTools.BuildNoteText(creados.ToString() + " tableros en " + losas.Count.ToString() + " losas", creados, informe), informe);
            return Result.Succeeded;
        }

        /// <summary>En una transacción, los tableros de fondo de cada losa; devuelve cuántos creó.</summary>
        public static int Generar(Document doc, IList<Element> losas, Level level, FloorType floorType, List<string> informe)
        {
            int creados = 0;
            double cotaNivel = FormworkTools.GetElevation(level);
            using (Transaction transaction = new Transaction(doc, Titulo))
            {
                transaction.Start();
                FormworkTools.SuppressWarnings(transaction);
                foreach (Element losa in losas)
                {
                    // Formwork floors themselves are passed over.
                    BoundingBoxXYZ caja = losa.get_BoundingBox(null);
                    if (caja == null || FormworkTools.ContainsKeyword(doc.GetElement(losa.GetTypeId())?.Name)
                        || FormworkTools.TryNumberPreviousElement(doc, losa, 0.0, informe, floorType.Id))
                    {
                        continue;
                    }
                    List<Solid> solidos = FormworkTools.GetSolids(losa, FormworkTools.CreateGeometryOptions());
                    int fila = 0;
                    foreach ((double y0, double y1) in EncofradoMurosCommand.Tramos(caja.Max.Y - caja.Min.Y, Ancho, Ancho))
                    {
                        // filas alternas empiezan con medio tablero: juntas escalonadas
                        foreach ((double x0, double x1) in EncofradoMurosCommand.Tramos(caja.Max.X - caja.Min.X, EncofradoMurosCommand.Tablero, fila++ % 2 == 0 ? EncofradoMurosCommand.Tablero : EncofradoMurosCommand.Tablero / 2.0))
                        {
                            try
                            {
                                XYZ[] esquinas = new XYZ[]
                                {
                                    new XYZ(caja.Min.X + x0, caja.Min.Y + y0, caja.Min.Z),
                                    new XYZ(caja.Min.X + x1, caja.Min.Y + y0, caja.Min.Z),
                                    new XYZ(caja.Min.X + x1, caja.Min.Y + y1, caja.Min.Z),
                                    new XYZ(caja.Min.X + x0, caja.Min.Y + y1, caja.Min.Z)
                                };
                                CurveLoop bucle = new CurveLoop();
                                for (int i = 0; i < 4; i++)
                                {
                                    bucle.Append(Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4]));
                                }
                                // el tablero se queda con lo que tiene la losa encima: su contorno, sin sus huecos
                                Solid prisma = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { bucle }, XYZ.BasisZ, caja.Max.Z - caja.Min.Z);
                                foreach (List<CurveLoop> contorno in solidos.SelectMany(s => GeometryHelpers.GetHorizontalFaceLoops(BooleanOperationsUtils.ExecuteBooleanOperation(s, prisma, BooleanOperationsType.Intersect), cotaNivel)))
                                {
                                    Floor tablero = Floor.Create(doc, contorno, floorType.Id, level.Id);
                                    // la cara superior del tablero queda bajo la losa
                                    tablero.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(caja.Min.Z - cotaNivel);
                                    creados++;
                                }
                            }
                            catch (Exception ex)
                            {
                                informe.Add(Resources.Messages.ElementPrefix() + losa.Id.Value.ToString() + Resources.Messages.ErrorSeparator() + ex.Message);
                            }
                        }
                    }
                }
                transaction.Commit();
            }
            return creados;
        }
    }
}
