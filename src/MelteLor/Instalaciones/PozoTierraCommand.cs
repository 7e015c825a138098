/*
 * Sizes a vertical earth rod from four values entered in a form, draws the result as a table with
 * notes plus a rod sketch on a drafting view, and shows a summary report. The single-rod
 * resistance comes from the formula in the class summary. When the fourth value is positive, it is
 * used as the divisor that gives the rod count, and the combined resistance is taken as the single
 * value divided by that count. Validation happens before the transaction opens, so invalid input
 * leaves the document untouched.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8604, CS8625
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Instalaciones
{
    /// <summary>
    /// Pozo a tierra: resistencia de una pica enterrada verticalmente por la fórmula de Dwight,
    ///     R = (ρ / (2·π·L)) · (ln(8·L / d) − 1)
    /// con ρ la resistividad del terreno en Ω·m, L la longitud de la pica en m y d su diámetro en
    /// m. Si se indica una resistencia objetivo, el número de picas necesarias se obtiene dividiendo:
    ///     N = R / R_objetivo (redondeado hacia arriba)
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PozoTierraCommand : ComandoSeguro
    {
        private const string Titulo = "Pozo a tierra";

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
            => Ejecutar(commandData.Application, ref message);

        public Result Ejecutar(UIApplication app, ref string message)
        {
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;

            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Textos._("HbLiIw9c4FUYl9EbRlpqYdaA8/RyOuKKfkphFT4p");
                return Result.Failed;
            }

            Formulario f = new Formulario(Textos._("AD4gIBoLGhc0C18HGBQaN0o="), Textos._("DiYdJCsbBwEwNUcMBhYJGiA7ISlZIQ=="));
            f.BotonAceptar = Textos._("HCAJSR9QFCAEAA==");
            // The four fields are read back by the same keys further down. Their defaults are 0,
            // 2.4, 15.9 and 0, so the first field must always be typed in before the input passes
            // validation.
            f.Numero(Textos._("DAADJy5lIE0bCycXGBobPw=="), Textos._("EiQdD2sdGho/XRMQMVYB"), 0, Textos._("DCYxOhhVfg=="));
            f.Numero(Textos._("DAADJio="), Textos._("EiQdD2sdGho/XRMQM1YB"), 2.4, Textos._("alBdUFFS1MuM"));
            f.Numero(Textos._("AA4lLTZ7KRol"), Textos._("EiQdD2sdGho/XRMQMFYB"), 15.9, Textos._("XQ=="));
            f.Numero(Textos._("AAonIyZNBxEQOw=="), Textos._("EiQdD2sdGho/XRMQJ1YB"), 0, Textos._("CSIlOQhFTQ=="));
            if (!f.Mostrar(app)) return Result.Cancelled;

            double ro = f.LeerNumero(Textos._("DAADJy5lIE0bCycXGBobPw=="));
            double l = f.LeerNumero(Textos._("DAADJio="));
            // The third field is entered in millimetres and converted to metres here, so the
            // default of 15.9 becomes 0.0159 m.
            double d = f.LeerNumero(Textos._("AA4lLTZ7KRol")) / 1000;
            double separacion = f.LeerNumero(Textos._("AAonIyZNBxEQOw=="));
            // Resistivity, length and diameter must be strictly positive. A zero fourth value is
            // allowed and means a single rod with no rod-count step.
            if (ro <= 0 || l <= 0 || d <= 0)
            {
                Aviso.Mostrar(Textos._("AD4gIBoLGhc0C18HGBQaN0o="), Textos._("DCsVRh9YDwE0RAIACBwOK0o3DzdDCjNX"));
                return Result.Cancelled;
            }

            // R = (ρ / (2πL)) · (ln(8L/d) − 1), con ρ en Ω·m y L, d en m
            double r = ro / (2 * Math.PI * l) * (Math.Log(8 * l / d) - 1);

            // Número de picas: R del conjunto = R_una / N (paralelo); se redondea hacia arriba
            int n = separacion > 0
                ? Math.Max(1, (int)Math.Ceiling(r / separacion))
                : 1;
            double rEquivalente = r / n;

            // A fixed culture is used so that decimal separators in the table do not depend on the
            // machine's locale.
            CultureInfo ci = CultureInfo.GetCultureInfo(Textos._("B0oAT2ELRQFO"));
            // Each row carries a flag that the table drawer receives. The first row and the
            // resistance result row are flagged true.
            List<(string[] fila, bool cabecera)> filas = new List<(string[], bool)>
            {
                (new[] { Textos._("HCAJSVkFDwkSA0JDCikyCBEQHlcfHw=="), Textos._("HCAJSVkOGBoYH18PHAQO") }, true),
                (new[] { Textos._("HCAJSVgSGxAbAl9GPiE2Bw=="), ro.ToString(Textos._("HyYuKg=="), ci) + Textos._("IEUTUw==") }, false),
                (new[] { Textos._("HCAJSVgSGxAbAl9GPiAqCgcU"), Textos._("AhAJCSZPBRtFAQYUHBELLR9aLFleRFpY") + l.ToString(Textos._("YyMqVlFUOw=="), ci) + Textos._("KkVMU0whfVE=") + (d * 1000).ToString(Textos._("XQ=="), ci) + Textos._("E0ULVEk=") }, false),
                (new[] { Textos._("BQAUHSJKPBEG"), r.ToString(Textos._("HCwkLyZQVg=="), ci) + Textos._("P1ZIAVIZUQ==") }, true)
            };
            List<string> incidencias = new List<string>
            {
                Textos._("EDABBipMLxIwFFwRXF1NQRBLBw8hHQYRGxUeFQ==")
            };
            // The rod-count rows and their notes are added only when a positive fourth value was
            // given. Otherwise the table stops at the single-rod resistance.
            if (separacion > 0)
            {
                filas.Add((new[] { Textos._("HCAJSV0bFyEfHBBMVg=="), Textos._("BQAUHSJKPBEGVFtXDRYPG0JCSkEy") + separacion.ToString(Textos._("HCwkLyZQVg=="), ci) + Textos._("P1ZIAVIZUQ==") }, false));
                filas.Add((new[] { Textos._("HCAJSR4aBBoHOlhbBB8J"), n.ToString(ci) }, true));
                filas.Add((new[] { Textos._("HCAJSRoeBwkaDEpWBD87"), rEquivalente.ToString(Textos._("HCwkLyZQVg=="), ci) + Textos._("P1ZIAVIZUQ==") }, true));
                // This note is added only for more than one rod, and its text is formatted with
                // the rod count twice and with twice the rod length.
                if (n > 1)
                    incidencias.Add(string.Format(Textos._("ADdWQldQExxAElsVVDVzAw4CAQUDTwYSRUIMXn1BBQgAWmNDWFAXAgtBFm5LWBdaU2ZbRw0iRxlBSkAhBldPHgVT"), n, n, (2 * l).ToString(Textos._("HyYuKg=="), ci)));
                incidencias.Add(Textos._("D1xdASZNCxcDFFwVFVJBC0FTXERJCBMVHhARKA8CAkQGGgQXEUJAJTMrDBpyG0EhfCRQEC4lIA=="));
            }

            using (Transaction t = new Transaction(doc, Textos._("BiIeU2MuCQEXQlwRDyUrBDY4DiEvEAVaNRotEhsABx4=")))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(fho);
                t.Start();
                ViewDrafting vista = TablaDibujo.Vista(doc, Textos._("GBEFDyN9NF0CL1QcFjIAGx9VGjcsVwsfPA=="));
                // The table is drawn at the origin with columns 60 and 55 wide. The call returns
                // the table's lower edge, which is used to start the notes directly below it.
                double tablaAbajoMm = TablaDibujo.Tabla(doc, vista, Textos._("FBQFCTJORyc7UhUAEQcmOTcEW1ErASgnXRQgWQQ="), filas, new[] { 60.0, 55.0 }, 0, 0, 7);
                TablaDibujo.Notas(doc, vista, incidencias, 0, tablaAbajoMm);
                // The rod sketch is placed at x = 205 so that it sits to the right of the 115-wide
                // table.
                DibujarPica(doc, vista, x: 205, y: 0, longitudMetros: l);
                t.Commit();
            }
            // The report message always includes the single-rod resistance. Only when a positive
            // fourth value was given does it append the count, that value and the combined
            // resistance, choosing one of two texts depending on whether more than one rod is
            // needed.
            string mensaje = string.Format(Textos._("FiszNxEbFQkRLCFMJAAgEQsQHz4WGggVHBBhMBsJCBBCAUo6MV8pIQQbIQVIRRU/EBYbHg==acoVVAA=="), r) + (separacion > 0 ? string.Format(Textos._("BF9aW1MSXUMYG1McEBMHJ0MCNUhFKzJVFi8lGgoFDEITHUcvFws7H11EFVgbWQtbXSslHFlIAnwZUC4hGChFUw=="), n, separacion, rEquivalente) + (n > 1 ? Textos._("CncAXll/RiwdJHoQB1lGBA==") : Textos._("CFsCfQ==")) + Textos._("JGFDUlI9TBpdfw==") : Textos._("CVQufhY="));
            Informe.Mostrar(Textos._("AD4gIBoLGhc0C18HGBQaN0o="), mensaje, incidencias);
            return Result.Succeeded;
        }

        /// <summary>
        /// Esquema constructivo: pica enterrada verticalmente con la grapa de conexión y el
        /// conductor de tierra, rotulados al lado.
        /// </summary>
        private static void DibujarPica(Document doc, ViewDrafting vista, double x, double y, double longitudMetros)
        {
            // Drawing depth scales the rod length plus 0.3 m at 40 units per metre. For example, a
            // 2.4 m rod is drawn 108 units deep.
            double profundidadMm = (longitudMetros + 0.3) * 40;
            const double ancho = 32;
            const double grapaAlto = 16;

            TablaDibujo.Texto(doc, vista, Textos._("EiMlIlsMEQUREhlFHxkfKzgJNQI4JygkNFlJElYj"), x + ancho / 2, y + 6, 3.5, true, true);

            // Terreno: línea de tierra
            Linea(-10, 0, ancho + 10, 0);

            // Pica enterrada (vertical)
            Linea(0, 0, 0, -profundidadMm);
            Linea(ancho, 0, ancho, -profundidadMm);
            Linea(0, -profundidadMm, ancho, -profundidadMm);

            // Grapa de conexión sobre la pica, a nivel del terreno
            double mediaGrapa = (ancho - grapaAlto) / 2;
            Linea(mediaGrapa, 0, mediaGrapa, -grapaAlto * 0.8);
            Linea(mediaGrapa + grapaAlto, 0, mediaGrapa + grapaAlto, -grapaAlto * 0.8);
            Linea(mediaGrapa, -grapaAlto * 0.8, mediaGrapa + grapaAlto, -grapaAlto * 0.8);

            // Conductor de tierra por el eje de la pica
            Linea(ancho / 2, -grapaAlto * 0.4, ancho / 2, -profundidadMm + 4);

            const double escritura = 2;
            // Labels start 14 units right of the rod. They line up with the clamp, the rod's
            // mid-depth (two texts, 6 apart) and a point 8 below the rod tip.
            double margen = ancho + 14;
            TablaDibujo.Texto(doc, vista, Textos._("HyYRPl8GLzkgO0wnFT4SN0AuDS1aJlA2RRw9Ll8FJCADIQ=="), x + margen, y - grapaAlto * 0.4, escritura, false, false);
            TablaDibujo.Texto(doc, vista, string.Format(Textos._("PQ4uHAARLqf6"), longitudMetros), x + margen, y - profundidadMm / 2, escritura, false, false);
            TablaDibujo.Texto(doc, vista, Textos._("Fhc1BQoaAzMUCQMlG0IkIQ8NBQEhDzw9XCokEwUwCg=="), x + margen, y - profundidadMm / 2 - 6, escritura, false, false);
            TablaDibujo.Texto(doc, vista, Textos._("DgoKGgZLLgEnOx0wIg0FCwk1NDwmDAIrPRYkMic="), x, y - profundidadMm - 8, escritura, false, false);

            // Shifts every sketch coordinate by the x and y origin passed in, so the whole sketch
            // can be moved by changing that origin alone.
            void Linea(double x1, double y1, double x2, double y2)
                => TablaDibujo.Linea(doc, vista, x + x1, y + y1, x + x2, y + y2);
        }
    }
}
