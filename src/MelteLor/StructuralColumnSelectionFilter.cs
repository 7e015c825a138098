/*
 * Restricts interactive picking to structural columns, and to basic walls when the caller opts in,
 * optionally excluding group members. IsUsableRebarHost separately checks a picked column or wall
 * before reinforcement is placed and returns a localized reason when the host is rejected. The
 * checks run in this order: the element still exists in the document, it is not checked out by
 * another user, it is not in a group, and Revit reports it as a valid rebar host.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using MelteLor.UI;

namespace MelteLor
{
    /// <summary>
    /// Filtro de picado para hospederos validos de armado:
    /// · <see cref="BuiltInCategory.OST_StructuralColumns"/> (family instances)
    /// · <see cref="BuiltInCategory.OST_Walls"/> de tipo basico
    ///   (Wall.WallType.Kind == WallKind.Basic), solo si <c>incluirMuros</c>=true.
    ///
    /// Con <c>rejectGroupMembers</c> (por defecto) rechaza los miembros de grupo
    /// (GroupId != InvalidElementId).
    /// </summary>
    public sealed class StructuralColumnSelectionFilter : ISelectionFilter
    {
        private readonly Document _document;
        private readonly bool _rejectGroupMembers;
        private readonly bool _incluirMuros;

        public StructuralColumnSelectionFilter(Document document, bool rejectGroupMembers = true, bool incluirMuros = false)
        {
            _document = document ?? throw new System.ArgumentNullException(nameof(document));
            _rejectGroupMembers = rejectGroupMembers;
            _incluirMuros = incluirMuros;
        }

        public bool AllowElement(Element elem)
        {
            if (elem == null)
            {
                return false;
            }

            // Only elements that belong to the document given to the constructor are accepted.
            if (!elem.Document.Equals(_document))
            {
                return false;
            }

            Category cat = elem.Category;
            if (cat == null)
            {
                return false;
            }

            // Muros: solo cuando el caller marco incluirMuros Y el muro es de
            // tipo basico (WallType.Kind == Basic); cortina y apilados se rechazan.
            if (_incluirMuros && cat.BuiltInCategory == BuiltInCategory.OST_Walls)
            {
                if (!(elem is Wall wall))
                {
                    return false;
                }
                WallType wt = wall.WallType;
                if (wt == null || wt.Kind != WallKind.Basic)
                {
                    return false;
                }
                // OK: muro basico — sigue al resto de validaciones (grupo, etc.)
            }
            else if (cat.BuiltInCategory != BuiltInCategory.OST_StructuralColumns)
            {
                return false;
            }
            else if (!(elem is FamilyInstance))
            {
                // OST_StructuralColumns ya cubre family instances; este guard
                // defensivo queda en caso de una familia de sistema.
                return false;
            }

            // The group check applies to both columns and walls that passed the category checks.
            if (_rejectGroupMembers && elem.GroupId != ElementId.InvalidElementId)
            {
                return false;
            }

            return true;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Returning false here means only whole elements can be picked, never references to
            // faces or edges.
            return false;
        }

        /// <summary>
        /// Comprueba que la columna pueda alojar armaduras: que siga en el
        /// documento, que no la tenga otro usuario, que no sea miembro de grupo
        /// y que sea un hospedero valido.
        /// </summary>
        public static bool IsUsableRebarHost(FamilyInstance column, out string reason)
        {
            // The cast is needed to call the Element overload. Without it, overload resolution
            // would choose this more specific method again and it would call itself.
            return IsUsableRebarHost((Element)column, out reason);
        }

        /// <summary>
        /// Forma generica para columnas Y muros estructurales. El mensaje de
        /// error del usuario depende del tipo del hospedero.
        /// </summary>
        public static bool IsUsableRebarHost(Element column, out string reason)
        {
            // The type test runs before the null check. A null host simply tests false, and the
            // label is unused in that case.
            string nombreHost = column is Wall ? "Muro estructural" : "Columna estructural";
            reason = string.Empty;
            if (column == null)
            {
                reason = Loc.T("r.helperNoHost");
                return false;
            }

            Document doc = column.Document;
            // GetElement returns null for an element that was deleted after it was picked.
            if (doc.GetElement(column.Id) == null)
            {
                reason = Loc.T("r.helperNoLongerInDb");
                return false;
            }

            // Ownership is checked only in workshared documents. When the owner name comes back
            // null, a localized fallback is used in the message.
            if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, column.Id, out string owner) == CheckoutStatus.OwnedByOtherUser)
            {
                reason = nombreHost + Loc.T("r.helperWorkedBy") + (owner ?? Loc.T("r.helperSomeoneElse")) + Loc.T("r.helperLooseNeeded");
                return false;
            }

            if (column.GroupId != ElementId.InvalidElementId)
            {
                reason = nombreHost + Loc.T("r.helperIsGroup");
                return false;
            }

            // A null hostData is treated the same as a host Revit reports as invalid. The message
            // differs for walls and columns.
            RebarHostData hostData = RebarHostData.GetRebarHostData(column);
            if (hostData == null || !hostData.IsValidHost())
            {
                reason = column is Wall
                    ? Loc.T("r.helperPickMember")
                    : Loc.T("r.helperTypeNotHost");
                return false;
            }

            return true;
        }
    }
}
