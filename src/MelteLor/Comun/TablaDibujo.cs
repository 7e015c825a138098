/*
 * Draws schedule graphics into a drafting view, with every coordinate given in paper millimetres
 * and converted to feet through Mm. Vista finds or creates the view, sets its scale to 1 so a
 * millimetre drawn is a millimetre on paper, and clears an existing view's text and lines for
 * redrawing. Tabla and Notas are built on Texto and Linea, and Texto gets its style from
 * TipoTexto. Every method creates or deletes elements, so calls must run inside an open Revit
 * transaction.
 */
namespace MelteLor.Comun;

using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

/// <summary>Utilidades para dibujar en Revit: tablas, textos, líneas con tamaño físico en papel.</summary>
public static class TablaDibujo
{
    /// <summary>Milímetro en pies (Revit trabaja en pies).</summary>
    public const double Mm = 1.0 / 304.8;

    /// <summary>Vista de dibujo (vista 2D para poner tablas dentro de al plano).</summary>
    public static ViewDrafting Vista(Document doc, string nombre)
    {
        var existente = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
            .FirstOrDefault(c => c.Name == nombre);
        if (existente != null)
        {
            // Only text notes and curve elements owned by the reused view are collected and
            // deleted, so a redraw does not stack on old content while other elements stay.
            var anotaciones = new FilteredElementCollector(doc, existente.Id).OfClass(typeof(TextNote))
                .ToElementIds().Concat(new FilteredElementCollector(doc, existente.Id)
                    .OfClass(typeof(CurveElement)).ToElementIds()).ToList();
            if (anotaciones.Count > 0) doc.Delete(anotaciones);
            return existente;
        }

        // First throws if the document has no drafting view family type.
        var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .First(c => c.ViewFamily == ViewFamily.Drafting);
        var v = ViewDrafting.Create(doc, tipo.Id);
        v.Name = nombre;
        v.Scale = 1;
        return v;
    }

    /// <summary>Tipo de texto por tamaño aproximado en mm (cuerpo) y si es negrita.</summary>
    public static TextNoteType TipoTexto(Document doc, double mm, bool negrita)
    {
        // The name is the lookup key, e.g. 2.5 mm bold gives "Texto_2.5_Neg". The comma is
        // replaced so cultures with a decimal comma produce the same name.
        var nombre = $"Texto_{mm}".Replace(",", ".") + (negrita ? "_Neg" : "");
        var tipos = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        var hallado = tipos.FirstOrDefault(c => c.Name == nombre);
        if (hallado != null) return hallado;

        // A new style copies the first text type in the document and inherits every setting not
        // overwritten below; First throws if there is none.
        var nuevo = (TextNoteType)tipos.First().Duplicate(nombre);
        // Size is stored in feet, e.g. 2.5 mm becomes 2.5/304.8 ft. A missing parameter is skipped
        // by the null-conditional.
        nuevo.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(mm * Mm);
        nuevo.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(negrita ? 1 : 0);
        nuevo.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(1);
        return nuevo;
    }

    /// <summary>Línea entre dos puntos (en mm desde el origen de la vista).</summary>
    public static void Linea(Document doc, View v, double xa, double ya, double xb, double yb)
    {
        doc.Create.NewDetailCurve(v, Line.CreateBound(new XYZ(xa * Mm, ya * Mm, 0), new XYZ(xb * Mm, yb * Mm, 0)));
    }

    /// <summary>Texto centrado o a la izquierda en (x,y) en mm.</summary>
    public static void Texto(Document doc, View v, string s, double x, double y, double mm = 2.5,
        bool negrita = false, bool centrado = true)
    {
        // Middle vertical alignment puts the text's centre line at y, which lets Tabla centre text
        // inside a row.
        var opciones = new TextNoteOptions(TipoTexto(doc, mm, negrita).Id)
        {
            HorizontalAlignment = centrado ? HorizontalTextAlignment.Center : HorizontalTextAlignment.Left,
            VerticalAlignment = VerticalTextAlignment.Middle,
        };
        TextNote.Create(doc, v.Id, new XYZ(x * Mm, y * Mm, 0), s, opciones);
    }

    /// <summary>
    /// Dibuja una tabla: título y filas (cada fila = sus celdas de texto). Devuelve la altura total.
    /// </summary>
    public static double Tabla(Document doc, View v, string titulo,
        IList<(string[] celdas, bool negrita)> filas, double[] anchos, double x0 = 0, double y0 = 0,
        double alto = 7)
    {
        var ancho = anchos.Sum();
        // The title is centred over the full width, 6 mm above the top border.
        Texto(doc, v, titulo, x0 + ancho / 2, y0 + 6, 3.5, negrita: true);

        // Rows grow downward from y0 toward negative y.
        double y = y0;
        Linea(doc, v, x0, y, x0 + ancho, y); // línea superior de la tabla
        foreach (var (celdas, negrita) in filas)
        {
            double x = x0;
            for (int i = 0; i < anchos.Length; i++)
            {
                // Missing or empty cells draw nothing, but x still advances so columns stay
                // aligned; cells beyond the number of widths are ignored.
                if (i < celdas.Length && !string.IsNullOrEmpty(celdas[i]))
                {
                    // La primera columna a la izquierda; el resto centrado en su ancho.
                    Texto(doc, v, celdas[i], i == 0 ? x + 2 : x + anchos[i] / 2, y - alto / 2,
                        2.5, negrita, centrado: i > 0);
                }
                x += anchos[i];
            }
            // With y0 0 and two rows of height 7, row lines fall at -7 and -14, and each row's
            // text sits 3.5 mm above its lower line.
            y -= alto;
            Linea(doc, v, x0, y, x0 + ancho, y);
        }
        // Líneas verticales.
        double posicion = x0;
        // One vertical line per column edge, anchos.Length + 1 in total, from the top border down
        // to the last row line.
        Linea(doc, v, posicion, y0, posicion, y);
        foreach (var a in anchos) { posicion += a; Linea(doc, v, posicion, y0, posicion, y); }
        // The value returned is the y of the bottom border, e.g. -14 in the example above.
        return y;
    }

    /// <summary>Bloque de notas a la izquierda del plano.</summary>
    public static double Notas(Document doc, View v, IEnumerable<string> notas, double x0, double y0)
    {
        // With y0 0 and three notes, text sits at -5, -9.5 and -14 and -18.5 is returned; with no
        // notes the result is y0 - 5.
        double y = y0 - 5;
        foreach (var n in notas)
        {
            Texto(doc, v, n, x0, y, 2.0, centrado: false);
            y -= 4.5;
        }
        return y;
    }
}
