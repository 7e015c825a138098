/*
 * Diagrama unifilar (ribbon "meltelor.elec.unifilar"). The first commit holds no body for this
 * command; what other commands call of it is here: the drafting-view helpers and DiagramWriter,
 * which puts a DibujoUnifilar (paper millimetres) into a drafting view at the given scale.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8604, CS8625
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Unifilar
{
    [Transaction(TransactionMode.Manual)]
    public class DiagramaUnifilarCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            // Sin cuerpo en el primer commit.
            return Result.Cancelled;
        }

        /// <summary>Nombre apto para una vista: los caracteres que Revit no admite pasan a guion.</summary>
        internal static string ValidViewName(string nombre) =>
            new string((nombre ?? "").Select(c => "{}[]|;<>?`~:\\".IndexOf(c) < 0 ? c : '-').ToArray()).Trim();

        /// <summary>La vista de diseño con ese nombre, o una nueva del tipo dado, a la escala dada.</summary>
        internal static ViewDrafting GetOrCreateDraftingView(Document doc, string nombre, ElementId tipoId, int escala)
        {
            ViewDrafting vista = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == nombre);
            if (vista == null)
            {
                vista = ViewDrafting.Create(doc, tipoId);
                vista.Name = nombre;
            }
            vista.Scale = escala;
            return vista;
        }

        /// <summary>Borra lo dibujado en la vista (líneas, textos, regiones).</summary>
        internal static void DeleteViewContents(Document doc, View vista)
        {
            List<ElementId> ids = new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == vista.Id && e.Id != vista.Id && (e is CurveElement || e is TextElement || e is FilledRegion))
                .Select(e => e.Id).ToList();
            if (ids.Count > 0) doc.Delete(ids);
        }

        /// <summary>Escribe un DibujoUnifilar en una vista de diseño: trazos y arcos como líneas de
        /// detalle, textos como notas del tipo de texto más cercano a la altura pedida.</summary>
        internal sealed class DiagramWriter
        {
            private readonly Document _doc;
            private readonly double _altoTextoMm;
            private readonly List<string> _avisos;
            private ElementId _tipoTexto;

            public DiagramWriter(Document doc, double altoTextoMm, List<string> avisos)
            {
                _doc = doc; _altoTextoMm = altoTextoMm; _avisos = avisos;
            }

            public void DrawDiagram(ViewDrafting vista, DibujoUnifilar dib, int escala)
            {
                double k = escala / 304.8;   // mm de lámina → pies de modelo
                XYZ P(double x, double y) => new XYZ(x * k, y * k, 0);
                double tol = _doc.Application.ShortCurveTolerance;
                int fallos = 0;
                foreach (Trazo t in dib.Trazos)
                {
                    XYZ a = P(t.X1, t.Y1), b = P(t.X2, t.Y2);
                    if (a.DistanceTo(b) <= tol) continue;
                    try { _doc.Create.NewDetailCurve(vista, Line.CreateBound(a, b)); }
                    catch (Exception) { fallos++; }
                }
                foreach (Arco c in dib.Arcos)
                {
                    try { _doc.Create.NewDetailCurve(vista, Arc.Create(P(c.X1, c.Y1), P(c.X2, c.Y2), P(c.Xm, c.Ym))); }
                    catch (Exception) { fallos++; }
                }
                _tipoTexto ??= new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                    .OrderBy(tt => Math.Abs((tt.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0.0) * 304.8 - _altoTextoMm))
                    .Select(tt => tt.Id).FirstOrDefault();
                // Sin ningún tipo de texto en el documento los textos no se pueden escribir.
                if (_tipoTexto == null) { _avisos.Add(vista.Name + ": " + nameof(TextNoteType)); return; }
                var opciones = new TextNoteOptions(_tipoTexto) { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Middle };
                foreach (Texto t in dib.Textos)
                {
                    try { TextNote.Create(_doc, vista.Id, P(t.X, t.Y), t.Contenido, opciones); }
                    catch (Exception) { fallos++; }
                }
                if (fallos > 0) _avisos.Add(vista.Name + ": " + fallos);
            }
        }
    }
}
