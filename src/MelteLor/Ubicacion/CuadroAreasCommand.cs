/*
 * Builds a table of roofed area per level in a drafting view and can place that view on a sheet.
 * The command reads the dialog inputs and works out a plot area, either the typed one or one taken
 * from a property line. It then sums the levels through the shared calculators and formats the
 * rows. A single transaction redraws the table in a reused or new view and optionally places it on
 * a sheet. Warnings from every step go into one report, which is shown after the commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using Messages = Resources.Messages;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Manual mode: the command opens and commits its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CuadroAreasCommand : ComandoSeguro
    {
        private const string Titulo = "Cuadro de áreas";
        /// <summary>
        /// Square feet to square meters, for example 1000 ft² becomes 92.90304 m².
        /// </summary>
        private const double M2PorPie2 = 0.09290304;
        /// <summary>
        /// One millimeter in feet, Revit's internal length unit, so drawing sizes in millimeters
        /// are multiplied by this.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Forwards to the public overload, which needs only the UIApplication.
            return Ejecutar(commandData.Application, ref message);
        }

        public Result Ejecutar(UIApplication app, ref string message)
        {
            // When LicenseGate refuses the command, it cancels before touching the document.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true))
            {
                return Result.Cancelled;
            }

            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Messages.DocumentoValido();
                return Result.Failed;
            }

            // Property lines are collected up front but used only when no positive plot area is
            // typed.
            var lineasPredio = new FilteredElementCollector(doc).OfClass(typeof(PropertyLine))
                .Cast<PropertyLine>().ToList();

            var form = new Formulario(Messages.CuadroAreas(), Messages.CuadroAreasDesc());
            form.BotonAceptar = Messages.VistaAnadir();
            form.Numero(Messages.AreaTerreno(), Messages.AreaAyuda(), 0, Messages.Ninguno());
            form.Cadena(Messages.Niveles(), Messages.NivelesAyuda(), Messages.Todos(), true);
            form.SiNo(Messages.NivelesDesde(), Messages.NivelesDesdeAyuda(), true);
            form.SiNo(Messages.GenerarEnLamina(), Messages.GenerarEnLaminaAyuda(), true);

            if (!form.Mostrar(app))
            {
                return Result.Cancelled;
            }

            var avisos = new List<string>();
            // The level field is split on commas, trimmed, and stripped of empty pieces, so a
            // blank entry gives an empty array.
            string[] select = form.LeerCadena(Messages.Niveles()).Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            var calculo = LaminaUbicacionCommand.CalcularEnvolvente(doc, form.LeerSiNo(Messages.NivelesDesde()), select, new string[0], avisos);

            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation).ToList();

            double areaTerreno = form.LeerNumero(Messages.AreaTerreno());
            string areaTerrenoOrigen = Messages.AreaPersonalizada();
            // Zero or a negative entry means no plot area was given. The first property line from
            // ElegirTramo is tried instead; if that fails, the area stays at or below zero
            // and the plot rows are left out.
            if (areaTerreno <= 0)
            {
                PropertyLine predio = LaminaUbicacionCommand.ElegirTramo(lineasPredio, avisos);
                // Only the area output is used; the three lists are thrown away.
                if (predio != null && LaminaUbicacionCommand.LeerTramo(predio, new List<XYZ>(), new List<double>(), new List<XYZ>(), out double areaPredio))
                {
                    areaTerreno = areaPredio;
                    areaTerrenoOrigen = Messages.AreaPredioTeorica();
                }
                else { avisos.Add(Messages.AreaSinArea()); areaTerrenoOrigen = Messages.Vacio(); }
            }

            // Elevations go from feet to meters (×0.3048) and areas from ft² to m².
            var nivelesArea = calculo.Niveles.Select(n => new NivelArea(n.Nivel.Name, n.Nivel.ProjectElevation * 0.3048, n.Area * M2PorPie2)).ToList();

            // Nivel de referencia: el que lleva el nombre indicado o, si no hay, el principal del proyecto.
            Level nivel1 = niveles.Where(l => l.Name.IndexOf(Messages.NombreNivelBase(), StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault()
                ?? LaminaUbicacionCommand.NivelAzotea(doc, niveles, avisos);

            // Reference height in meters, or null when no reference level was found.
            double? alturaReferencia = nivel1 != null ? nivel1.ProjectElevation * 0.3048 : (double?)null;
            ResultadoAreas resultado = CuadroAreas.Calcular(nivelesArea, areaTerreno, null, new ParametrosUrbanos(), new DatosProyecto(), alturaReferencia);
            avisos.AddRange(resultado.Avisos);
            // With no floor rows, the command stops before any transaction, so no view or sheet is
            // created.
            if (resultado.Filas.Count == 0) { Aviso.Mostrar(Messages.CuadroAreas(), Messages.CuadroAreasVacio()); return Result.Cancelled; }

            // The first row is the bold header, then one plain row per floor in upper case, then
            // the bold total. The plot and free-area rows are added only when a positive plot area
            // exists.
            var filas = new List<(string Texto, string Valor, bool EnNegrita)>();
            filas.Add((Messages.AreaNivel(), Messages.AreaEncabezado(), true));
            foreach (FilaPiso fila in resultado.Filas)
            {
                filas.Add((fila.Nombre.ToUpper(CultureInfo.CurrentCulture), Formatear(fila.Area), false));
            }
            filas.Add((Messages.CuadroTotalTechado(), Formatear(resultado.AreaTechadaTotal), true));
            if (areaTerreno > 0)
            {
                filas.Add((Messages.CuadroAreaTerreno(), Formatear(areaTerreno), true));
                filas.Add((Messages.CuadroAreaLibre(), Formatear(resultado.AreaLibre) + Messages.SeparadorPorcentaje()
                    + resultado.PorcentajeLibre.ToString(Messages.FormatoPorcentaje(), CultureInfo.InvariantCulture)
                    + Messages.CierrePorcentaje(), true));
            }

            using (var t = new Transaction(doc, Messages.AreaTransaccion()))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                // SinAvisos is set as the failures preprocessor for everything this transaction
                // does.
                fho.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(fho);

                t.Start();
                ViewDrafting view = CrearVista(doc);
                Dibujar(doc, view, Messages.CuadroTabla(), filas);

                string infoLamina = Messages.Vacio();
                if (form.LeerSiNo(Messages.GenerarEnLamina()))
                {
                    infoLamina = ColocarEnLamina(doc, view);
                }

                // The commit comes before the report is built, so the dialog is shown once the
                // view and sheet are stored.
                t.Commit();

                var informe = new List<string>(avisos);
                // The summary goes in at index 0, so it comes before the collected warnings.
                informe.Insert(0, string.Format(Messages.InformeTotal(), Formatear(resultado.AreaTechadaTotal), resultado.NumeroPisos)
                    + (areaTerreno > 0
                        ? string.Format(Messages.InformeTerreno(), Formatear(areaTerreno), areaTerrenoOrigen, Formatear(resultado.AreaLibre), resultado.PorcentajeLibre)
                        : Messages.Fin()));
                if (infoLamina.Length > 0)
                {
                    informe.Add(infoLamina);
                }

                Informe.Mostrar(Messages.CuadroAreas(),
                    Messages.Listo() + view.Name + Messages.Punto(),
                    informe);
                return Result.Succeeded;
            }
        }

        private static string Formatear(double m2)
        {
            // Both the number format and the culture come from Messages, so separators follow that
            // culture and not the user's.
            return m2.ToString(Messages.FormatoArea(), CultureInfo.GetCultureInfo(Messages.CulturaArea()));
        }

        /// <summary>
        /// Reuses the drafting view with the fixed name. The view's own text notes and curve
        /// elements are deleted first, so a second run redraws the table instead of stacking a copy
        /// on top.
        /// </summary>
        private static ViewDrafting CrearVista(Document doc)
        {
            var existente = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .FirstOrDefault(v => v.Name == Messages.NombreVista());
            if (existente != null)
            {
                var previos = new FilteredElementCollector(doc, existente.Id).OfClass(typeof(TextNote)).ToElementIds()
                    .Concat(new FilteredElementCollector(doc, existente.Id).OfClass(typeof(CurveElement)).ToElementIds())
                    .ToList();
                if (previos.Count > 0) doc.Delete(previos);
                return existente;
            }

            var tipoVista = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.Drafting);
            var nueva = ViewDrafting.Create(doc, tipoVista.Id);
            nueva.Name = Messages.NombreVista();
            // At scale 1 the millimeter geometry drawn below has the same size as the paper-sized
            // text.
            nueva.Scale = 1;
            return nueva;
        }

        /// <summary>
        /// Bundles the document, target view and cached text types, so the drawing helpers share
        /// one cache through ref.
        /// </summary>
        private struct DrawingState
        {
            public List<TextNoteType> Tipos;
            public Document Doc;
            public View View;
        }

        /// <summary>
        /// Coordinates are in millimeters with the top-left corner at the origin, and y falls
        /// downward. Each row is 7 mm high, the label column 60 mm wide and the value column 45 mm.
        /// For example, three rows end at y = −21, and the three vertical rules run from 0 to −21
        /// at x = 0, 60 and 105.
        /// </summary>
        private static void Dibujar(Document doc, View v, string titulo,
            List<(string Texto, string Valor, bool EnNegrita)> filas)
        {
            var d = default(DrawingState);
            d.Doc = doc;
            d.View = v;
            d.Tipos = new FilteredElementCollector(d.Doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();

            double anchoTexto = 60.0;
            double anchoValor = 45.0;
            double filaH = 7.0;
            double x0 = 0;
            double y = 0;
            // The title sits 6 mm above the top rule, centered over the full 105 mm width.
            Texto(titulo, x0, y + 6.0, anchoTexto + anchoValor, true, 3.5, ref d);
            Linea(x0, y, x0 + anchoTexto + anchoValor, y, ref d);
            foreach (var fila in filas)
            {
                string texto = fila.Texto;
                string valor = fila.Valor;
                bool negrita = fila.EnNegrita;
                // Text is set at the row's mid-height: y − 3.5.
                Texto(texto, x0, y - filaH / 2, anchoTexto, negrita, 2.5, ref d);
                Texto(valor, x0 + anchoTexto, y - filaH / 2, anchoValor, negrita, 2.5, ref d);
                y -= filaH;
                Linea(x0, y, x0 + anchoTexto + anchoValor, y, ref d);
            }
            Linea(x0, 0, x0, y, ref d);
            Linea(x0 + anchoTexto, 0, x0 + anchoTexto, y, ref d);
            Linea(x0 + anchoTexto + anchoValor, 0, x0 + anchoTexto + anchoValor, y, ref d);
        }

        /// <summary>
        /// Returns a one-line message for the report and never throws for a view that is already
        /// placed or can't be placed. A sheet is created only when Tablas.LaminaPropia finds none.
        /// It gets the first title-block type and, when needed, the free number from
        /// Tablas.NumeroLibre.
        /// </summary>
        private static string ColocarEnLamina(Document doc, View vista)
        {
            ViewSheet sheet = Tablas.LaminaPropia(doc, Messages.PrefijoLamina(), Messages.CuadroTabla());
            if (sheet == null)
            {
                ElementId cajetin = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType().FirstElementId();
                string numero = Tablas.NumeroLibre(doc, Messages.PrefijoLamina());
                sheet = ViewSheet.Create(doc, cajetin ?? ElementId.InvalidElementId);
                if (numero != null && sheet.SheetNumber != numero)
                {
                    sheet.SheetNumber = numero;
                }
                sheet.Name = Messages.CuadroTabla();
            }
            LaminaVolumetria.StoreSheetTag(sheet, Tablas.ApplyNumberPrefix(Messages.PrefijoLamina()));

            // The view is already on this sheet, so it is not placed a second time.
            if (new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Any(vp => vp.ViewId == vista.Id))
            {
                return Messages.YaEnLamina() + sheet.SheetNumber + Messages.Fin();
            }
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, vista.Id))
            {
                return Messages.NoSePuedeColocar();
            }

            // Regenerating first makes the title block of a newly created sheet report its current
            // bounding box.
            doc.Regenerate();
            BoundingBoxXYZ caja = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .FirstElement()?.get_BoundingBox(sheet);
            // The viewport point is its center, set 0.4 ft right of the title block's left edge
            // and 0.3 ft below its top edge. Without a title block, the fixed point (0.4, 1.5) ft
            // is used.
            XYZ punto = caja != null ? new XYZ(caja.Min.X + 0.4, caja.Max.Y - 0.3, 0) : new XYZ(0.4, 1.5, 0);
            Viewport.Create(doc, sheet.Id, vista.Id, punto);
            return Messages.ColocadoEnLamina() + sheet.SheetNumber + Messages.Separador() + sheet.Name + Messages.Punto();
        }

        /// <summary>
        /// Finds or makes a text type named from the size and bold flag. A new type is a duplicate
        /// of the first type in the cache, with size, bold and background set, and is added to the
        /// cache so later rows and later runs reuse it by name. For example, 2.5 mm becomes
        /// 2.5/304.8 ≈ 0.0082 ft.
        /// </summary>
        private static TextNoteType TipoTexto(double tamano, bool negrita, ref DrawingState d)
        {
            string nombre = string.Format(Messages.NombreTipoTexto(), tamano) + (negrita ? Messages.SufijoNegrita() : Messages.Vacio());
            TextNoteType tipo = d.Tipos.FirstOrDefault(t => t.Name == nombre);
            if (tipo != null)
            {
                return tipo;
            }
            // First throws if the document has no text note types.
            tipo = (TextNoteType)d.Tipos.First().Duplicate(nombre);
            tipo.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(tamano * Mm);
            tipo.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(negrita ? 1 : 0);
            tipo.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
            d.Tipos.Add(tipo);
            return tipo;
        }

        private static void Linea(double x1, double y1, double x2, double y2, ref DrawingState d)
        {
            d.Doc.Create.NewDetailCurve(d.View, Line.CreateBound(new XYZ(x1 * Mm, y1 * Mm, 0), new XYZ(x2 * Mm, y2 * Mm, 0)));
        }

        /// <summary>
        /// x is the cell's left edge. Centered alignment at x + ancho/2 puts the text in the middle
        /// of the cell, for example 60 + 45/2 = 82.5 mm for a value.
        /// </summary>
        private static void Texto(string texto, double x, double y, double ancho, bool negrita, double tamano, ref DrawingState d)
        {
            var opciones = new TextNoteOptions(TipoTexto(tamano, negrita, ref d).Id)
            {
                HorizontalAlignment = HorizontalTextAlignment.Center,
                VerticalAlignment = VerticalTextAlignment.Middle
            };
            TextNote.Create(d.Doc, d.View.Id, new XYZ((x + ancho / 2) * Mm, y * Mm, 0), texto, opciones);
        }
    }
}
