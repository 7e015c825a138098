/*
 * Asks the user for structural foundation footings, a formwork thickness, a level and a wall type.
 * In one transaction, it then draws formwork walls around the bottom outline of each footing and
 * reports what it did. Ejecutar handles the selection, the input form and the loop over footings.
 * CrearEncofradoZapata does the geometry for one footing: it takes the height from
 * LeerAlturaZapata or from the solids' bounding boxes, the outer outline from ContornoMayor and
 * the wall lines from AlinearTramos. Every message about a skipped or failed footing goes into one
 * shared report list, which is shown at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Encofrado
{
    /// <summary>
    /// Encofrado Zapatas — crea muros de encofrado alrededor de las zapatas seleccionadas.
    ///
    /// Geometría por zapata:
    ///   1. Toma cada cara inferior del sólido y su contorno mayor.
    ///   2. Desfasa ese contorno la mitad del grosor de encofrado indicado.
    ///   3. Cada tramo recto desfasado se sustituye por el lado paralelo más próximo del
    ///      contorno original, trasladado hasta la posición del tramo desfasado.
    ///   4. Crea un muro por tramo con la altura de la zapata (parámetro del tipo o, si no
    ///      existe, altura de su geometría) y desfase base medido desde el nivel elegido.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EncofradoZapatasCommand : ComandoSeguro
    {
        private const string Titulo = "Encofrado de zapatas";
        private const string ParamGrosor = "Grosor de cimentación";

        /// <summary>
        /// Returns Cancelled for a refused license, an escaped or empty selection, a closed form,
        /// or a missing level or type. Returns Failed only when no active document is found, and
        /// Succeeded otherwise, even if every footing failed.
        /// </summary>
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
            IList<Element> zapatas;
            try
            {
                // Only structural foundation elements can be picked. Escaping the pick raises
                // OperationCanceledException, which is caught below and treated as a cancel.
                zapatas = MelteLor.Comun.Seleccion.Elementos(uIDocument, Resources.Messages.SelectFootingsPrompt(), new BuiltInCategory[]
                {
                    BuiltInCategory.OST_StructuralFoundation
                });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (zapatas.Count == 0)
            {
                return Result.Cancelled;
            }
            FormworkTools.ApplyFormworkTypes(document);
            MelteLor.Comun.Formulario formulario = new MelteLor.Comun.Formulario(Resources.Messages.FootingFormworkTitle(), Resources.Messages.FootingFormworkDescription());
            formulario.BotonAceptar = Resources.Messages.CreateButton();
            // The form shows 2.0 as the default. The value is read back below through LeerCmEnPies
            // and used as feet in all the geometry.
            formulario.Numero(Resources.Messages.ThicknessField(), Resources.Messages.ThicknessLabel(), 2.0, Resources.Messages.ThicknessHint());
            formulario.Nivel(Resources.Messages.LevelField(), Resources.Messages.LevelLabel(), document, false, null);
            formulario.Tipo<WallType>(Resources.Messages.WallTypeField(), Resources.Messages.WallTypeLabel(), document, FormworkTools.MakeWallTypeExistsPredicate(document), Resources.Messages.WallTypeHint());
            if (!formulario.Mostrar(commandData.Application))
            {
                return Result.Cancelled;
            }
            double grosor = formulario.LeerCmEnPies(Resources.Messages.ThicknessField());
            Level level = formulario.LeerNivel(Resources.Messages.LevelField());
            WallType wallType = formulario.LeerTipo<WallType>(Resources.Messages.WallTypeField());
            // This check runs before any transaction is opened, so cancelling here leaves the
            // model untouched.
            if (level == null || wallType == null)
            {
                MelteLor.Comun.Informe.Mostrar(Resources.Messages.FootingFormworkTitle(), Resources.Messages.LevelOrTypeMissing(), null);
                return Result.Cancelled;
            }
            List<string> informe = new List<string>();
            int murosCreados = 0;
            int zapatasConMuros = 0;
            Options opciones = FormworkTools.CreateGeometryOptions();
            double cotaNivel = FormworkTools.GetElevation(level);
            string nota = null;
            // All footings share one transaction. It is committed even when some footings failed,
            // so the walls made for the others are kept.
            using (Transaction transaction = new Transaction(document, Resources.Messages.FootingFormworkTransaction()))
            {
                transaction.Start();
                FormworkTools.SuppressWarnings(transaction);
                using (IEnumerator<Element> enumerator = zapatas.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Element element = enumerator.Current;
                        // When TryNumberPreviousElement returns true, the footing is passed over
                        // and no walls are drawn for it. Otherwise the footing goes on to the
                        // geometry step.
                        if (!FormworkTools.TryNumberPreviousElement(document, element, grosor, informe, new ElementId[]
                        {
                            wallType != null ? wallType.Id : null
                        }))
                        {
                            // Any exception for one footing is logged with its id and the loop
                            // moves on, so a single bad footing does not roll back the rest.
                            try
                            {
                                int muros = EncofradoZapatasCommand.CrearEncofradoZapata(document, element, opciones, grosor, level, wallType, cotaNivel, informe);
                                if (muros > 0)
                                {
                                    // Only footings that produced at least one wall count toward
                                    // zapatasConMuros, the middle number of the final summary.
                                    murosCreados += muros;
                                    zapatasConMuros++;
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                informe.Add(Resources.Messages.ElementPrefix() + element.Id.Value.ToString() + Resources.Messages.ErrorSeparator() + ex.Message);
                                continue;
                            }
                        }
                    }
                }
                // The view change runs only when something was drawn, and the note it returns is
                // shown with the summary.
                if (murosCreados > 0)
                {
                    nota = FormworkTools.ChangeViewDiscipline(document.ActiveView);
                }
                transaction.Commit();
            }
            // The summary gives walls made, footings that got walls and footings selected,
            // followed by the report lines.
            MelteLor.Comun.Informe.Mostrar(Resources.Messages.FootingFormworkTitle(), FormworkTools.BuildNoteText(murosCreados.ToString() + Resources.Messages.WallsInSuffix() + zapatasConMuros.ToString() + Resources.Messages.OfSuffix() + zapatas.Count.ToString() + Resources.Messages.FootingsSuffix(), murosCreados, informe, nota), informe);
            return Result.Succeeded;
        }

        /// <summary>
        /// Returns the number of walls created for one footing, or 0 after adding a reason to
        /// informe. Missing solids, missing height and a failed offset are logged and return 0
        /// rather than throwing.
        /// </summary>
        public static int CrearEncofradoZapata(Document doc, Element zapata, Options opciones, double grosor, Level nivel, WallType tipoMuro, double cotaNivel, List<string> informe)
        {
            List<Solid> solidos = FormworkTools.GetSolids(zapata, opciones);
            if (solidos.Count == 0)
            {
                informe.Add(Resources.Messages.ElementPrefix() + zapata.Id.Value.ToString() + Resources.Messages.NoSolidsSuffix());
                return 0;
            }
            // A type parameter of 0.002 m or less counts as missing, so the height falls back to
            // the vertical extent of the solids.
            double altura = EncofradoZapatasCommand.LeerAlturaZapata(doc, zapata);
            if (altura <= 0.006561679790026247) // 0.002 m en pies
            {
                double zMin = double.MaxValue;
                double zMax = double.MinValue;
                foreach (Solid solid in solidos)
                {
                    BoundingBoxXYZ boundingBox = solid.GetBoundingBox();
                    // Both box corners go through the box transform, and the lower and higher Z of
                    // each are kept, so the extent stays right even if the transform flips Z.
                    // Example: solids spanning Z 1.0 to 2.64 ft give a height of 1.64 ft.
                    XYZ p = boundingBox.Transform.OfPoint(boundingBox.Min);
                    XYZ p2 = boundingBox.Transform.OfPoint(boundingBox.Max);
                    zMin = System.Math.Min(zMin, System.Math.Min(p.Z, p2.Z));
                    zMax = System.Math.Max(zMax, System.Math.Max(p.Z, p2.Z));
                }
                altura = zMax - zMin;
                informe.Add(string.Concat(new string[]
                {
                    Resources.Messages.ElementPrefix(),
                    zapata.Id.Value.ToString(),
                    Resources.Messages.HeightFromGeometrySuffix(),
                    MelteLor.Comun.Unidades.ACm(altura).ToString(Resources.Messages.DecimalFormat()),
                    Resources.Messages.CentimetersSuffix()
                }));
            }
            // Checked again after the fallback, so a flat or empty geometry still ends the footing
            // here.
            if (altura <= 0.006561679790026247) // 0.002 m en pies
            {
                informe.Add(Resources.Messages.ElementPrefix() + zapata.Id.Value.ToString() + Resources.Messages.NoHeightSuffix());
                return 0;
            }
            int muros = 0;
            foreach (Solid solido in solidos)
            {
                foreach (Face face in solido.Faces)
                {
                    PlanarFace planarFace = face as PlanarFace;
                    // Only planar faces pointing straight down are used as wall footprints. A
                    // footing with several downward faces gets a separate set of walls for each
                    // face.
                    if (planarFace != null && planarFace.FaceNormal.Z <= -0.999999)
                    {
                        CurveLoop curveLoop = EncofradoZapatasCommand.ContornoMayor(planarFace);
                        if (curveLoop != null)
                        {
                            // The offset distance is half the chosen thickness, so the offset
                            // outline runs half a formwork thickness away from the footing edge.
                            CurveLoop contornoDesfasado = FormworkTools.GetLargestOffsetLoop(curveLoop, grosor / 2.0);
                            if (contornoDesfasado == null)
                            {
                                informe.Add(Resources.Messages.ElementPrefix() + zapata.Id.Value.ToString() + Resources.Messages.OffsetFailedSuffix());
                            }
                            else
                            {
                                // The face is horizontal, so the Z of its origin is the face's
                                // elevation. Subtracting the level elevation gives the wall base
                                // offset; for example, a face at 3.0 ft over a level at 4.0 ft
                                // gives -1.0 ft.
                                double desfaseBase = planarFace.Origin.Z - cotaNivel;
                                foreach (Curve curve in EncofradoZapatasCommand.AlinearTramos(curveLoop, contornoDesfasado))
                                {
                                    // Segments at or under the application's short-curve tolerance
                                    // are skipped, because Revit rejects walls on curves that
                                    // short.
                                    if (curve.Length > doc.Application.ShortCurveTolerance)
                                    {
                                        try
                                        {
                                            Wall wall = FormworkTools.CreateWall(doc, curve, tipoMuro, nivel, altura, desfaseBase);
                                            // The wall is first made on the chosen level with that
                                            // offset, then handed to RebaseToLevel together with
                                            // the footing's own level.
                                            FormworkTools.RebaseToLevel(doc, wall, FormworkTools.GetElementLevel(doc, zapata));
                                            muros++;
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed wall is logged, and the other segments of
                                            // the face still get their walls.
                                            informe.Add(string.Concat(new string[]
                                            {
                                                Resources.Messages.ElementPrefix(),
                                                zapata.Id.Value.ToString(),
                                                Resources.Messages.WallErrorSeparator(),
                                                ex.Message,
                                                Resources.Messages.ClosingParenthesis()
                                            }));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The count is still zero here when every face lacked a loop, every offset failed or
            // every wall threw.
            if (muros == 0)
            {
                informe.Add(Resources.Messages.ElementPrefix() + zapata.Id.Value.ToString() + Resources.Messages.NoWallsSuffix());
            }
            return muros;
        }

        /// <summary>
        /// Looks up the two names in order on the footing's type, not on the instance, and returns
        /// the first one that stores a double and has a value. Returns 0 when there is no type or
        /// neither parameter qualifies, which the caller treats as missing.
        /// </summary>
        private static double LeerAlturaZapata(Document doc, Element zapata)
        {
            Element element = doc.GetElement(zapata.GetTypeId());
            string[] nombres = new string[]
            {
                Resources.Messages.PrimaryThicknessParameter(),
                Resources.Messages.AlternateThicknessParameter()
            };
            for (int i = 0; i < nombres.Length; i++)
            {
                Parameter parameter = element != null ? element.LookupParameter(nombres[i]) : null;
                if (parameter != null && parameter.StorageType == StorageType.Double)
                {
                    if (parameter.HasValue)
                    {
                        return parameter.AsDouble();
                    }
                }
            }
            return 0.0;
        }

        /// <summary>
        /// Lazily yields one curve per segment of the offset loop, in loop order. A straight offset
        /// segment is replaced by the nearest parallel original edge (same or opposite direction)
        /// whose span, widened by 0.002 m at each end, contains the projection of the segment's
        /// midpoint; that edge is then moved by the perpendicular vector to the midpoint. Example:
        /// edge (0,0)-(4,0) and offset segment (-0.1,-0.1)-(4.1,-0.1) give midpoint (2,-0.1),
        /// projection 2 and vector (0,-0.1), so the result is (0,-0.1)-(4,-0.1) and keeps the
        /// edge's length. Arcs, and lines with no match, pass through unchanged.
        /// </summary>
        private static IEnumerable<Curve> AlinearTramos(CurveLoop contorno, CurveLoop contornoDesfasado)
        {
            // Only straight edges of the original outline are candidates.
            List<Line> original = contorno.OfType<Line>().ToList<Line>();
            using (IEnumerator<Curve> enumerator = contornoDesfasado.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Curve desfasado = enumerator.Current;
                    Line line = desfasado as Line;
                    if (line != null)
                    {
                        Line masCercana = null;
                        XYZ traslacion = null;
                        double distanciaMinima = double.MaxValue;
                        foreach (Line candidata in original)
                        {
                            if (System.Math.Abs(System.Math.Abs(candidata.Direction.DotProduct(line.Direction)) - 1.0) <= 1E-06)
                            {
                                XYZ puntoMedio = line.Evaluate(0.5, true);
                                double proyeccion = (puntoMedio - candidata.GetEndPoint(0)).DotProduct(candidata.Direction);
                                if (proyeccion >= -0.006561679790026247 && proyeccion <= candidata.Length + 0.006561679790026247) // ±0.002 m en pies
                                {
                                    // This is the vector from the foot of the perpendicular on the
                                    // candidate to the midpoint; its length is the gap between the
                                    // two parallel lines.
                                    XYZ vector = puntoMedio - (candidata.GetEndPoint(0) + candidata.Direction.Multiply(proyeccion));
                                    if (vector.GetLength() < distanciaMinima)
                                    {
                                        distanciaMinima = vector.GetLength();
                                        masCercana = candidata;
                                        traslacion = vector;
                                    }
                                }
                            }
                        }
                        // A match on an edge of 0.002 m or less is not used, and the offset
                        // segment is yielded as it is.
                        if (masCercana != null && traslacion != null && masCercana.Length > 0.006561679790026247) // 0.002 m en pies
                        {
                            yield return masCercana.CreateTransformed(Transform.CreateTranslation(traslacion));
                            continue;
                        }
                    }
                    yield return desfasado;
                }
            }
            yield break;
        }

        /// <summary>
        /// Picks the edge loop with the largest area, which is the outer boundary when the face has
        /// holes. Because the running maximum starts at -1, the first loop is taken even if its
        /// area is 0, and null comes back only when the face has no loops.
        /// </summary>
        private static CurveLoop ContornoMayor(PlanarFace cara)
        {
            CurveLoop result = null;
            double areaMaxima = -1.0;
            foreach (CurveLoop curveLoop in cara.GetEdgesAsCurveLoops())
            {
                double area = FormworkTools.ComputeLoopArea(curveLoop);
                if (area > areaMaxima)
                {
                    areaMaxima = area;
                    result = curveLoop;
                }
            }
            return result;
        }
    }
}
