/*
 * Decides which elements the pipe-picking prompt accepts and, separately, whether a picked element
 * can be used by the generator. The instance filter is fast and silent: it accepts only pipes of
 * one document, and by default only pipes outside groups. IsUsable is static and reports a
 * readable reason for each refusal. It checks, in order: null, an element its document cannot
 * resolve, a non-pipe, a pipe whose centerline is not straight, a pipe checked out by another
 * user, and a grouped pipe. The first failing check sets the reason.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;

namespace MelteLor;

/// <summary>
/// Prefilters the "Pick Pipes" prompt to pipes of one document.
/// </summary>
/// <remarks>
/// References are never accepted, so elements inside linked models cannot be picked
/// through this filter.
/// </remarks>
public sealed class PipeNetworkSelectionFilter : ISelectionFilter
{
    private readonly Document _document;
    private readonly bool _rejectGroupMembers;

    /// <summary>
    /// <paramref name="rejectGroupMembers"/> refuses pipes that belong to a group.
    /// </summary>
    public PipeNetworkSelectionFilter(Document document, bool rejectGroupMembers = true)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _rejectGroupMembers = rejectGroupMembers;
    }

    /// <summary>
    /// The cheap null and document checks come before the type and group tests. A pipe from another
    /// open document is refused even though it is a Pipe.
    /// </summary>
    public bool AllowElement(Element elem)
    {
        if (elem == null)
        {
            return false;
        }
        if (!elem.Document.Equals(_document))
        {
            return false;
        }
        if (elem is not Pipe)
        {
            return false;
        }
        if (_rejectGroupMembers && elem.GroupId != ElementId.InvalidElementId)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every reference is refused, which also refuses linked and sub-element picks.
    /// </summary>
    public bool AllowReference(Reference reference, XYZ position) => false;

    /// <summary>
    /// Refuses a pipe the generator could not act on, saying why.
    /// </summary>
    public static bool IsUsable(Element? element, out string reason)
    {
        // The reason is set to empty up front so a successful result always leaves it empty.
        reason = string.Empty;
        if (element is null)
        {
            reason = Strings.PickEmpty;
            return false;
        }

        var document = element.Document;
        // Looking the element up again by its id catches an element that its own document no
        // longer resolves.
        if (document.GetElement(element.Id) is null)
        {
            reason = Strings.PickSourceUnreadable;
            return false;
        }

        if (element is not Pipe pipe)
        {
            reason = Strings.PickNotPipe;
            return false;
        }

        // A missing location or a curved centerline both end here, because only a Line passes the
        // pattern.
        var line = pipe.Location as LocationCurve;
        if (line?.Curve is not Line)
        {
            reason = Strings.PickNotStraightPipe;
            return false;
        }

        // Checkout status is queried only in workshared documents. The owner name can be null, so
        // a placeholder name is used instead.
        if (document.IsWorkshared
            && WorksharingUtils.GetCheckoutStatus(document, element.Id, out var owner)
                == CheckoutStatus.OwnedByOtherUser)
        {
            reason = Strings.PickCheckedOutBy(owner ?? Strings.HitCheckoutUnknownOwner);
            return false;
        }

        // Unlike the instance filter, this group check cannot be turned off.
        if (element.GroupId != ElementId.InvalidElementId)
        {
            reason = Strings.PickGroupedElement;
            return false;
        }

        return true;
    }
}
