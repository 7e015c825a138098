/*
 * Supplies a rebar definition by showing the settings dialog modally over the given owner handle.
 * A definition is built from the view model only when the dialog returns true. Otherwise the out
 * value stays null and false is returned.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor;

public sealed class PlacaWindowConfigurationProvider : IPlacaConfigurationProvider
{
	private readonly IntPtr _ownerHandle;
	public PlacaWindowConfigurationProvider(IntPtr ownerHandle)
	{
		_ownerHandle = ownerHandle;
	}
	public bool TryGetDefinition(Document doc, IReadOnlyList<PlacaGeometry> placas, out PlacaRebarDefinition? definition)
	{
		definition = null;
		PlacaGeneratorViewModel viewModel = new PlacaGeneratorViewModel(doc, placas);
		PlacaGeneratorWindow placaGeneratorWindow = new PlacaGeneratorWindow(viewModel, _ownerHandle);
		var dialogResult = placaGeneratorWindow.ShowDialog();
		if (!dialogResult.GetValueOrDefault())
		{
			return false;
		}
		definition = viewModel.BuildDefinition();
		return true;
	}
}
