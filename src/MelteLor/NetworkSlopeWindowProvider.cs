/*
 * Shows the slope dialog modally over the given owner window. Only when it closes with a true
 * result does it read the final settings from the view model. Cancel or the X returns false and
 * leaves the definition null.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace MelteLor;

/// <summary>
/// Abre el diálogo WPF de <see cref="NetworkSlopeWindow"/> y traduce el
/// resultado al <see cref="NetworkSlopeDefinition"/> que el comando consume.
/// </summary>
public sealed class NetworkSlopeWindowProvider : INetworkSlopeConfigurationProvider
{
    private readonly IntPtr _ownerHandle;

    public NetworkSlopeWindowProvider(IntPtr ownerHandle)
    {
        _ownerHandle = ownerHandle;
    }

    public bool TryGetDefinition(
        Document doc,
        IReadOnlyList<Pipe> pipes,
        out NetworkSlopeDefinition? definition)
    {
        definition = null;
        var viewModel = new NetworkSlopeViewModel(doc, pipes);
        var window = new NetworkSlopeWindow(viewModel, _ownerHandle);
        // ShowDialog returns a nullable bool; both null and false count as cancel.
        if (!window.ShowDialog().GetValueOrDefault()) return false;
        definition = viewModel.BuildDefinition();
        return true;
    }
}
