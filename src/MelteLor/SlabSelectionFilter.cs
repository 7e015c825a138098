/*
 * Lets the user pick only floors from the open model, and re-checks a previously picked floor
 * before it is changed. During picking, Revit calls AllowElement once per candidate, and the flags
 * given to the constructor decide whether grouped or non-structural floors are skipped. Later,
 * IsUsableBrickHost or IsUsableRebarHost runs the same ordered checks on one slab and returns the
 * first failure as a reason. The rebar check adds a structural test and a rebar-host test at the
 * end.
 */
#nullable enable
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;

namespace MelteLor
{
    /// <summary>
    /// Selection filter that only lets the user pick floors of the given
    /// document, optionally rejecting group members and non-structural
    /// floors. It returns false rather than throwing if anything is off.
    /// <para>
    /// The static <see cref="IsUsableBrickHost(Element, out string)"/> and
    /// <see cref="IsUsableRebarHost(Element, out string)"/> helpers re-check
    /// a previously picked slab before it is modified.
    /// </para>
    /// </summary>
    public sealed class SlabSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Elements are accepted only when their document equals this one.
        /// </summary>
        private readonly Document _document;
        /// <summary>
        /// Both flags are fixed at construction, so one filter instance applies the same rules to
        /// every candidate.
        /// </summary>
        private readonly bool _rejectGroupMembers;
        private readonly bool _requireStructural;

        /// <param name="document">The document being scanned; elements are
        /// accepted only if their Revit document equals this one.</param>
        /// <param name="rejectGroupMembers">
        /// True (default) rejects floors that belong to a model group.</param>
        /// <param name="requireStructural">
        /// True (default) only accepts floors with the built-in STRUCTURAL
        /// boolean = 1.
        /// </param>
        public SlabSelectionFilter(Document document, bool rejectGroupMembers = true, bool requireStructural = true)
        {
            // A null document is refused here, so AllowElement never has to test _document itself.
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _rejectGroupMembers = rejectGroupMembers;
            _requireStructural = requireStructural;
        }

        /// <summary>
        /// Rejects anything that isn't a floor resident in
        /// <see cref="_document"/>, optionally rejecting non-structural
        /// floors and group members. Called by Revit once per candidate element.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            if (elem is null) return false;

            // Reject elements from other documents (e.g. linked models).
            if (!elem.Document.Equals(_document)) return false;

            // An element with a null category fails this pattern and is rejected the same way as a
            // non-floor.
            if (elem.Category is not Category c ||
                c.BuiltInCategory != BuiltInCategory.OST_Floors)
                return false;

            // The category check runs first, so IsStructural only ever reads the parameter from
            // floors.
            if (_requireStructural && !IsStructural(elem))
                return false;

            // An invalid GroupId means the element is not in a group; any other id means it is a
            // group member.
            if (_rejectGroupMembers && elem.GroupId != ElementId.InvalidElementId)
                return false;

            return true;
        }

        /// <summary>Rejects all references.</summary>
        public bool AllowReference(Reference reference, Autodesk.Revit.DB.XYZ position) => false;

        /// <summary>
        /// Returns true when the floor is a STRUCTURAL floor.
        /// </summary>
        public static bool IsStructural(Element floor)
        {
            // If the floor has no such parameter, the result is false rather than an exception.
            Parameter p = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            // Only the value 1 counts; 0 or any other integer gives false.
            return p != null && p.AsInteger() == 1;
        }

        /// <summary>
        /// Re-check of a previously selected slab before it is modified:
        /// rejects null or deleted elements, non-floors, floors checked out
        /// by another user and floors inside groups. Returns false with a
        /// reason instead of throwing so the caller can report the rejection.
        /// </summary>
        public static bool IsUsableBrickHost(Element? slab, out string reason)
        {
            // The reason stays empty only when every check passes and the method returns true.
            reason = string.Empty;
            if (slab is null) { reason = "Null slab"; return false; }

            if (!slab.IsValidObject) { reason = "Slab no longer in model"; return false; }
            Document doc = slab.Document;
            // The element is looked up again by its Id, and a null result is treated as a slab
            // that has been deleted since it was picked.
            if (doc.GetElement(slab.Id) is null) { reason = "Slab no longer in model"; return false; }

            if (slab is not Floor) { reason = "Element is not a Floor"; return false; }

            // In a model that is not workshared there are no ownership locks, so this check is
            // skipped.
            if (doc.IsWorkshared)
            {
                // CheckoutStatus.OwnedByOtherUser: another local model owns it,
                // we have no lock.
                CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(doc, slab.Id, out string owner);
                if (status == CheckoutStatus.OwnedByOtherUser)
                {
                    // If no owner name comes back, the text falls back to "another user".
                    reason = "Slab is checked out by " + (owner ?? "another user") + " — original lock lost";
                    return false;
                }
            }

            if (slab.GroupId != ElementId.InvalidElementId)
            {
                reason = "Slab became member of a group after selection";
                return false;
            }

            // STRUCTURAL is NOT checked for the brick path.

            return true;
        }

        /// <summary>
        /// Re-check used before modifying a slab as a rebar host.
        /// Rejects null or deleted elements, non-floors, floors checked out
        /// by another user, floors inside groups, non-structural floors and
        /// floors that are not valid rebar hosts.
        /// </summary>
        public static bool IsUsableRebarHost(Element? slab, out string reason)
        {
            reason = string.Empty;
            if (slab is null) { reason = "Null slab"; return false; }

            if (!slab.IsValidObject) { reason = "Slab no longer in model"; return false; }
            Document doc = slab.Document;
            if (doc.GetElement(slab.Id) is null) { reason = "Slab no longer in model"; return false; }

            if (slab is not Floor) { reason = "Element is not a Floor"; return false; }

            // The checks run in the same order as in IsUsableBrickHost, so only the first failure
            // is reported. For example, a non-structural floor that is inside a group reports the
            // group reason, not the structural one.
            if (doc.IsWorkshared)
            {
                CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(doc, slab.Id, out string owner);
                if (status == CheckoutStatus.OwnedByOtherUser)
                {
                    reason = "Slab is checked out by " + (owner ?? "another user") + " — original lock lost";
                    return false;
                }
            }

            if (slab.GroupId != ElementId.InvalidElementId)
            {
                reason = "Slab became member of a group after selection";
                return false;
            }

            if (!IsStructural(slab))
            {
                reason = "Slab is not structural";
                return false;
            }
            // Host data is read only after the structural check has passed, and either a null
            // result or an invalid host rejects the slab.
            RebarHostData rebarData = RebarHostData.GetRebarHostData(slab);
            if (rebarData is null || !rebarData.IsValidHost())
            {
                reason = "Slab is not a valid modeless rebar host";
                return false;
            }

            return true;
        }
    }
}
