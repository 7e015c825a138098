/*
 * Restricts interactive picking to structural framing family instances that belong to the given
 * document and are not members of a group.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace MelteLor
{
    /// <summary>
    /// Permite únicamente vigas estructurales.
    /// Se usa solo como apoyo visual/práctico durante la selección.
    /// </summary>
    public sealed class BeamSelectionFilter : ISelectionFilter
    {
        private readonly Document _document;

        public BeamSelectionFilter(Document document)
        {
            _document = document ?? throw new System.ArgumentNullException(nameof(document));
        }

        public bool AllowElement(Element elem)
        {
            if (elem == null)
                return false;

            // Elements from any other document are rejected.
            if (!elem.Document.Equals(_document))
                return false;

            var category = elem.Category;

            if (category == null)
                return false;

            if (!category.BuiltInCategory.Equals(BuiltInCategory.OST_StructuralFraming))
                return false;

            if (!(elem is FamilyInstance))
                return false;

            // Elements inside a group are rejected.
            if (elem.GroupId != ElementId.InvalidElementId)
                return false;

            return true;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // References are never accepted, so picking can only return whole elements that passed
            // AllowElement.
            return false;
        }
    }
}
