/*
 * Element picking limited to categories. The current selection is used when it holds elements of
 * those categories; otherwise the user picks (Esc throws OperationCanceledException). In test mode
 * the elements come from ModoPrueba.Seleccion.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace MelteLor.Comun
{
    /// <summary>Selección de elementos de unas categorías.</summary>
    public static class Seleccion
    {
        public static IList<Element> Elementos(UIDocument uidoc, string indicacion, params BuiltInCategory[] categorias)
        {
            var doc = uidoc.Document;
            var filtro = new PorCategoria(categorias);
            var previa = ModoPrueba.SeleccionOActual(uidoc).Select(doc.GetElement).Where(e => e != null && filtro.AllowElement(e)).ToList();
            if (previa.Count > 0 || ModoPrueba.Activo) return previa;
            return uidoc.Selection.PickObjects(ObjectType.Element, filtro, indicacion).Select(r => doc.GetElement(r.ElementId)).ToList();
        }

        public static IList<Element> Rooms(UIDocument uidoc, string indicacion) => Elementos(uidoc, indicacion, BuiltInCategory.OST_Rooms);

        private sealed class PorCategoria : ISelectionFilter
        {
            private readonly BuiltInCategory[] _categorias;
            public PorCategoria(BuiltInCategory[] categorias) { _categorias = categorias; }
            public bool AllowElement(Element elem) => _categorias.Length == 0 || (elem.Category != null && _categorias.Contains(elem.Category.BuiltInCategory));
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
