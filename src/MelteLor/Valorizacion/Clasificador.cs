/*
 * Sorts budget items and Revit elements into the same work classes and measurement kinds, so that
 * measurements can be matched to budget items. A class is found by scanning Clases for the first
 * entry whose keys occur in normalized text. MedidaDe picks a measurement kind from an item's
 * description and unit. ClasificarPartidas combines the two into each item's Clave and falls back
 * to the texts of its parent titles. ClaseDeElemento and ClaseDeEncofrado classify model elements
 * by type or family text first, then by category.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor.Metrados;

namespace MelteLor.Valorizacion
{
    /// <summary>
    /// Identidad de un elemento 3D frente a una partida: qué 'clase' de obra es y
    /// con qué medida debe pagarse.
    /// </summary>
    public static class Clasificador
    {
        public const string Concreto = "CONCRETO";
        public const string Encofrado = "ENCOFRADO";
        public const string Acero = "ACERO";
        public const string Curado = "CURADO";

        // Medidas que ordenan las líneas de una clase: cantidad, longitud y área.
        public const string Cantidad = "und";
        public const string Longitud = "m";
        public const string Area = "m²";

        /// <summary>
        /// Id is what ends up in a clave and Nombre is only for display; each entry of Claves is
        /// tested as a substring of already normalized text, and one hit is enough.
        /// </summary>
        public sealed record Clase(string Id, string Nombre, string[] Claves);

        // Sobre el texto normalizado de la partida.
        public static readonly Clase[] Clases =
        {
            new(Resources.Messages.xZ(), Resources.Messages.YA(), [Resources.Messages.Ya(), Resources.Messages.YB(), Resources.Messages.Yb(), Resources.Messages.YC(), Resources.Messages.Yc()]),
            new(Resources.Messages.YD(), Resources.Messages.Yd(), [Resources.Messages.YE(), Resources.Messages.Ye(), Resources.Messages.YF(), Resources.Messages.Yf(), Resources.Messages.YG()]),
            new(Resources.Messages.xU(), Resources.Messages.Yg(), [Resources.Messages.YH(), Resources.Messages.Yh(), Resources.Messages.YI()]),
            new(Resources.Messages.Yi(), Resources.Messages.YJ(), [Resources.Messages.Yj(), Resources.Messages.YK()]),
            new(Resources.Messages.xT(), Resources.Messages.Yk(), [Resources.Messages.xT()]),
            new(Resources.Messages.YL(), Resources.Messages.Yl(), [Resources.Messages.YL()]),
            new(Resources.Messages.xt(), Resources.Messages.YM(), [Resources.Messages.Ym(), Resources.Messages.YN(), Resources.Messages.Yn()]),
            new(Resources.Messages.YO(), Resources.Messages.Yo(), [Resources.Messages.YO()]),
            new(Resources.Messages.YP(), Resources.Messages.Yp(), [Resources.Messages.YQ(), Resources.Messages.Yq()]),
            new(Resources.Messages.YR(), Resources.Messages.Yr(), [Resources.Messages.YR()]),
            new(Resources.Messages.xu(), Resources.Messages.YS(), [Resources.Messages.xu(), Resources.Messages.Ys()]),
            new(Resources.Messages.xX(), Resources.Messages.YT(), [Resources.Messages.xX(), Resources.Messages.Yt(), Resources.Messages.YU(), Resources.Messages.Yu(), Resources.Messages.YV()]),
            new(Resources.Messages.xY(), Resources.Messages.Yv(), [Resources.Messages.YW(), Resources.Messages.Yw()]),
            new(Resources.Messages.xx(), Resources.Messages.YX(), [Resources.Messages.Yx(), Resources.Messages.YY(), Resources.Messages.Yy()]),
            new(Resources.Messages.xv(), Resources.Messages.YZ(), [Resources.Messages.xv()]),
            new(Resources.Messages.Yz(), Resources.Messages.yA(), [Resources.Messages.Yz()]),
            new(Resources.Messages.ya(), Resources.Messages.yB(), [Resources.Messages.ya()]),
            new(Resources.Messages.yb(), Resources.Messages.yC(), [Resources.Messages.yb()]),
            new(Resources.Messages.xW(), Resources.Messages.yc(), [Resources.Messages.yD()]),
            new(Resources.Messages.xw(), Resources.Messages.VQ(), [Resources.Messages.xw()]),
            new(Resources.Messages.xV(), Resources.Messages.Gk(), [Resources.Messages.xV()]),
        };

        /// <summary>
        /// Nombre legible de una clase; el propio id cuando no hay clase con ese id.
        /// </summary>
        public static string NombreClase(string id) =>
            Clases.FirstOrDefault(c => c.Id == id)?.Nombre ?? id;

        /// <summary>
        /// Nombre legible de una medida; la propia medida cuando no se reconoce.
        /// </summary>
        public static string NombreMedida(string m)
        {
            // These are exact comparisons against the four medida ids that MedidaDe can return;
            // any other value passes through unchanged.
            if (m == Resources.Messages.xe())
                return Resources.Messages.xm();
            if (m == Resources.Messages.xf())
                return Resources.Messages.xN();
            if (m == Resources.Messages.xF())
                return Resources.Messages.xn();
            if (m == Resources.Messages.xM())
                return Resources.Messages.xO();
            return m;
        }

        /// <summary>Unidad de una medida.</summary>
        public static string Unidad(string m) =>
            m == Resources.Messages.xe() ? Resources.Messages.xo()
            : m == Resources.Messages.xF() ? Resources.Messages.xP()
            : Resources.Messages.xp();

        /// <summary>
        /// Primera clase cuyas claves aparecen en el texto normalizado.
        /// </summary>
        public static string? ClaseDeTexto(string normalizado)
        {
            // Empty input yields null at once, without scanning the table.
            if (normalizado.Length == 0)
                return null;
            // Clases is scanned in declaration order and the first hit wins, so when a text holds
            // keys of several classes the earlier entry decides; reordering the table changes
            // results.
            foreach (Clase c in Clases)
            {
                // Contains is a plain substring test, so a key also matches inside a longer word.
                if (c.Claves.Any(normalizado.Contains))
                    return c.Id;
            }
            return null;
        }

        /// <summary>Medida de una partida según su descripción y su unidad.</summary>
        public static string? MedidaDe(Partida p)
        {
            // Description and unit go through the same Presupuesto.Norm as the text given to
            // ClaseDeTexto, so the keys below are compared in that form.
            string d = Presupuesto.Norm(p.Descripcion);
            string u = Presupuesto.Norm(p.Und);
            // The tests run in a fixed order: xf() and xM() depend on the description alone and
            // are checked first, so they win over the unit-dependent tests below.
            if (d.Contains(Resources.Messages.xf()))
                return Resources.Messages.xf();
            if (d.Contains(Resources.Messages.xM()))
                return Resources.Messages.xM();
            // xF() needs both a matching description and a unit starting with xR(); if the unit
            // fails, evaluation falls through to the xr()/xS() test instead of returning.
            if (d.Contains(Resources.Messages.xF()) || d.Contains(Resources.Messages.xQ()) || d.Contains(Resources.Messages.xq()))
            {
                if (u.StartsWith(Resources.Messages.xR()))
                    return Resources.Messages.xF();
            }
            if (d.Contains(Resources.Messages.xr()) || d.Contains(Resources.Messages.xS()))
            {
                if (u.StartsWith(Resources.Messages.xs()))
                    return Resources.Messages.xe();
            }
            // Returning null makes ClasificarPartidas leave the item with its default clave.
            return null;
        }

        /// <summary>
        /// Asigna a cada partida su clave "clase|medida". Los títulos y las partidas sin
        /// medida o sin clase reconocible quedan con la clave por defecto.
        /// </summary>
        public static void ClasificarPartidas(Presupuesto p)
        {
            foreach (Partida n in p.Partidas)
            {
                // Each item is reset first, so a second run clears claves from an earlier pass,
                // and titles and unmatched items all share the same default.
                n.Clave = Resources.Messages.bu();
                if (n.EsTitulo)
                    continue;
                // The medida is decided before any class search; without one, the item is skipped
                // even if its text names a class.
                string? medida = MedidaDe(n);
                if (medida == null)
                    continue;
                // The item's own description is tried first; Padres is then walked from its last
                // entry, so it must list containing titles from outermost to innermost.
                string? clase = ClaseDeTexto(Presupuesto.Norm(n.Descripcion));
                // Sin clase en su propio texto, la dan los títulos que la contienen,
                // del más cercano al más lejano.
                for (int k = n.Padres.Count - 1; clase == null && k >= 0; k--)
                    clase = ClaseDeTexto(Presupuesto.Norm(p.Partidas[n.Padres[k]].Descripcion));
                // Exportador later splits claves on '|' and uses index 0 as the class id and index
                // 1 as the medida.
                if (clase != null)
                    n.Clave = clase + Resources.Messages.nK() + medida;
            }
        }

        /// <summary>
        /// Clase de un elemento 3D: por el texto del tipo o de la familia y, si no hay,
        /// por su categoría.
        /// </summary>
        public static string? ClaseDeElemento(Element e, string tipo, bool tieneConcreto,
            ICollection<string> clasesDelPresupuesto)
        {
            // Only a FamilyInstance with a symbol contributes a family name; every other element
            // gets bu().
            string familia = (e as FamilyInstance)?.Symbol?.FamilyName ?? Resources.Messages.bu();
            // The type name is tried before the family name; a match from either skips the
            // category fallback entirely.
            string? clase = ClaseDeTexto(Presupuesto.Norm(tipo)) ?? ClaseDeTexto(Presupuesto.Norm(familia));
            // An element without a category gets 0, which equals none of the built-in categories
            // tested below, so it keeps the text result, possibly null.
            long cat = e.Category?.Id.Value ?? 0;
            if (clase == null)
            {
                // For structural foundations the API class decides: a Floor gives xU(), a
                // WallFoundation gives xt(), and any other foundation gives xT().
                if (cat == (long)BuiltInCategory.OST_StructuralFoundation)
                    clase = e is Floor ? Resources.Messages.xU()
                        : e is WallFoundation ? Resources.Messages.xt()
                        : Resources.Messages.xT();
                else if (cat == (long)BuiltInCategory.OST_StructuralColumns) clase = Resources.Messages.xu();
                else if (cat == (long)BuiltInCategory.OST_StructuralFraming) clase = Resources.Messages.xV();
                else if (cat == (long)BuiltInCategory.OST_Stairs) clase = Resources.Messages.xv();
                else if (cat == (long)BuiltInCategory.OST_Floors)
                {
                    // A missing parameter reads as non-structural, because the null-conditional
                    // comparison with 1 is false.
                    bool estructural = e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1;
                    // A non-structural concrete floor whose type IsSlabOnGrade accepts gets xW();
                    // other structural or concrete floors get xw(); a floor that is neither stays
                    // null.
                    if (!estructural && tieneConcreto && MetradoServicio.IsSlabOnGrade(tipo))
                        clase = Resources.Messages.xW();
                    else if (estructural || tieneConcreto)
                        clase = Resources.Messages.xw();
                }
                else if (cat == (long)BuiltInCategory.OST_Walls)
                {
                    // Walls are classified only when flagged as structurally significant or when
                    // tieneConcreto is set.
                    if (e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1 || tieneConcreto)
                        clase = Resources.Messages.xX();
                }
            }
            // xw(), from text or from the floor rule, becomes the class the budget uses. Example:
            // a budget holding xY() but not xx() turns every xw() element into xY().
            if (clase == Resources.Messages.xw())
                clase = clasesDelPresupuesto.Contains(Resources.Messages.xx()) ? Resources.Messages.xx()
                    : clasesDelPresupuesto.Contains(Resources.Messages.xY()) ? Resources.Messages.xY()
                    : Resources.Messages.xw();
            return clase;
        }

        /// <summary>
        /// Clase de un tipo de encofrado según su nombre.
        /// </summary>
        public static string? ClaseDeEncofrado(string tipo)
        {
            // The pattern is tested on the upper-cased raw type name, before normalization, and a
            // match returns xZ() without any key lookup.
            if (System.Text.RegularExpressions.Regex.IsMatch(tipo.ToUpperInvariant(), Resources.Messages.xy()))
                return Resources.Messages.xZ();

            // Otherwise every xf() and xz() occurrence in the normalized name is replaced by bu()
            // before the ordinary lookup, which may still return null.
            return ClaseDeTexto(Presupuesto.Norm(tipo).Replace(Resources.Messages.xf(), Resources.Messages.bu()).Replace(Resources.Messages.xz(), Resources.Messages.bu()));
        }
    }
}
