/*
 * Restricts interactive picking to straight model or detail lines in one document, by default
 * excluding group members. References are never accepted, so only whole elements can be picked.
 * IsUsable is a separate static check that returns a reason text on rejection. It also verifies
 * that the element still exists in its document and is not checked out by another user in a
 * workshared model.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace MelteLor;

/// <summary>Allows selecting only straight model or detail line curves of the given document.</summary>
public sealed class RoutingLineSelectionFilter : ISelectionFilter
{
    private readonly Document _document;
    /// <summary>
    /// When true, elements that belong to a group are refused.
    /// </summary>
    private readonly bool _rejectGroupMembers;

    public RoutingLineSelectionFilter(Document document, bool rejectGroupMembers = true)
    {
        _document = document ?? throw new ArgumentNullException(Resources.Messages.gO());
        _rejectGroupMembers = rejectGroupMembers;
    }

    public bool AllowElement(Element elem)
    {
        // Elements from any other document, such as a linked model, are refused.
        if (elem is null || !elem.Document.Equals(_document)) return false;
        if (elem is not CurveElement curveElement) return false;
        // Every other CurveElementType is refused.
        if (curveElement.CurveElementType != CurveElementType.ModelCurve &&
            curveElement.CurveElementType != CurveElementType.DetailCurve) return false;
        // Arcs, splines and other curve shapes are refused.
        if (curveElement.GeometryCurve is not Line) return false;
        if (_rejectGroupMembers && elem.GroupId != ElementId.InvalidElementId) return false;
        return true;
    }

    /// <summary>
    /// Returning false blocks picking faces, edges or points, so the user can only pick whole
    /// elements.
    /// </summary>
    public bool AllowReference(Reference reference, XYZ position) => false;

    /// <summary>
    /// Unlike AllowElement, this check ignores the curve element type and group membership. Each
    /// false result sets a reason, and a true result leaves the reason empty.
    /// </summary>
    public static bool IsUsable(Element? element, out string reason)
    {
        reason = string.Empty;
        if (element is null) {reason = Resources.Messages.GQ();return false;}
        var document=element.Document;
        // A null lookup means the element's id no longer resolves in its document.
        if(document.GetElement(element.Id) is null){reason = Resources.Messages.Gq();return false;}
        if (element is not CurveElement curveElement) {reason = Resources.Messages.TJ();return false;}
        if (curveElement.GeometryCurve is not Line) {reason = Resources.Messages.Tj();return false;}
        // The ownership test runs only for workshared documents. When no owner name comes back, a
        // fallback text is used in the reason.
        if (document.IsWorkshared && WorksharingUtils.GetCheckoutStatus(document, element.Id, out var owner) == CheckoutStatus.OwnedByOtherUser)
        {reason = Resources.Messages.TK()+(owner ?? Resources.Messages.Gr())+Resources.Messages.GS();return false;}
        return true;
    }
}
