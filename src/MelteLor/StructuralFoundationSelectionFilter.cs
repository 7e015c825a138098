/*
 * Restricts picking to structural foundations in one document, optionally rejecting group members.
 * IsUsableRebarHost then checks a chosen foundation before reinforcement is placed, in the same
 * order as the column filter: the element still exists, it is not checked out by another user, it
 * is not a group member, and it is a valid rebar host. The first failing check sets a localized
 * reason and returns false.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using MelteLor.UI;

namespace MelteLor
{
    /// <summary>
    /// Filtro de picado para cimentaciones estructurales validas como hospedero
    /// de armaduras (OST_StructuralFoundation).
    /// Rechaza los MIEMBROS de grupo, igual que
    /// los pilares (ver StructuralColumnSelectionFilter).
    /// </summary>
    public sealed class StructuralFoundationSelectionFilter : ISelectionFilter
    {
        private readonly Document _document;
        private readonly bool _rejectGroupMembers;

        public StructuralFoundationSelectionFilter(Document document, bool rejectGroupMembers = true)
        {
            _document = document ?? throw new System.ArgumentNullException(nameof(document));
            _rejectGroupMembers = rejectGroupMembers;
        }

        public bool AllowElement(Element elem)
        {
            if (elem == null)
            {
                return false;
            }

            // Elements from any other document are rejected.
            if (!elem.Document.Equals(_document))
            {
                return false;
            }

            Category cat = elem.Category;
            if (cat == null || cat.BuiltInCategory != BuiltInCategory.OST_StructuralFoundation)
            {
                return false;
            }

            if (_rejectGroupMembers && elem.GroupId != ElementId.InvalidElementId)
            {
                return false;
            }

            return true;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Returning false means no face or edge references can be picked, only whole elements.
            return false;
        }

        public static bool IsUsableRebarHost(Element foundation, out string reason)
        {
            reason = string.Empty;
            if (foundation == null)
            {
                reason = Loc.T("r.helperNoHost");
                return false;
            }

            Document doc = foundation.Document;
            // A null result means the foundation was deleted after it was selected.
            if (doc.GetElement(foundation.Id) == null)
            {
                reason = Loc.T("r.helperNoLongerInDb");
                return false;
            }

            // Ownership is checked only when worksharing is enabled. When the owner comes back
            // null, a localized fallback is used in the message.
            if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, foundation.Id, out string owner) == CheckoutStatus.OwnedByOtherUser)
            {
                reason = Loc.T("r.helperFoundationBy") + (owner ?? Loc.T("r.helperSomeoneElse")) + Loc.T("r.helperLooseNeeded");
                return false;
            }

            // Unlike AllowElement, this group check does not depend on a rejectGroupMembers
            // setting.
            if (foundation.GroupId != ElementId.InvalidElementId)
            {
                reason = Loc.T("r.helperFoundationIsGroup");
                return false;
            }

            // A missing hostData counts as an invalid host.
            RebarHostData hostData = RebarHostData.GetRebarHostData(foundation);
            if (hostData == null || !hostData.IsValidHost())
            {
                reason = Loc.T("r.helperFoundationType");
                return false;
            }

            return true;
        }
    }
}
