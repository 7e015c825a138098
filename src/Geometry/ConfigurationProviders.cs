/*
 * Groups five stateless providers that each turn a document and selected elements into a rebar
 * definition along one path: build the matching generator view model, pass it through
 * MelteLor.Comun.ModoPrueba.AplicarValores, then call BuildDefinition on what comes back. They
 * share no state, so they can be created and called in any order.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelteLor;

namespace Geometry
{
	internal static class ConfigurationProviders
	{
		internal sealed class RebarConfigurationProvider : IRebarConfigurationProvider
		{
			public bool TryGetDefinition(Document doc, IReadOnlyList<ColumnGeometry> columns, out RebarDefinition definition)
			{
				// The view model is built first and handed to AplicarValores before
				// BuildDefinition runs; the method always returns true.
				definition = MelteLor.Comun.ModoPrueba.AplicarValores<RebarGeneratorViewModel>(new RebarGeneratorViewModel(doc, columns)).BuildDefinition();
				return true;
			}
		}

		internal sealed class FoundationConfigurationProvider : IFoundationConfigurationProvider
		{
			public bool TryGetDefinition(Document doc, IReadOnlyList<FoundationGeometry> foundations, out FoundationRebarDefinition definition)
			{
				definition = MelteLor.Comun.ModoPrueba.AplicarValores<FoundationGeneratorViewModel>(new FoundationGeneratorViewModel(doc, foundations)).BuildDefinition();
				return true;
			}
		}

		internal sealed class PlateConfigurationProvider : IPlacaConfigurationProvider
		{
			public bool TryGetDefinition(Document doc, IReadOnlyList<PlacaGeometry> placas, out PlacaRebarDefinition definition)
			{
				definition = MelteLor.Comun.ModoPrueba.AplicarValores<PlacaGeneratorViewModel>(new PlacaGeneratorViewModel(doc, placas)).BuildDefinition();
				return true;
			}
		}

		internal sealed class BeamConfigurationProvider : IBeamConfigurationProvider
		{
			public bool TryGetDefinition(Document doc, IReadOnlyList<BeamChain> chains, out BeamRebarDefinition definition)
			{
				// The whole list of chains goes to one view model, so all chains get one
				// definition.
				definition = MelteLor.Comun.ModoPrueba.AplicarValores<BeamGeneratorViewModel>(new BeamGeneratorViewModel(doc, chains)).BuildDefinition();
				return true;
			}
		}

		internal sealed class SlabConfigurationProvider : ISlabConfigurationProvider
		{
			public bool TryGetDefinition(Document doc, Floor floor, out SlabRebarDefinition definition)
			{
				definition = MelteLor.Comun.ModoPrueba.AplicarValores<SlabGeneratorViewModel>(new SlabGeneratorViewModel(doc, floor)).BuildDefinition();
				return true;
			}

			/// <summary>
			/// Differs from the single-floor overload only in passing the whole list to the view
			/// model constructor.
			/// </summary>
			public bool TryGetDefinition(Document doc, IReadOnlyList<Floor> floors, out SlabRebarDefinition definition)
			{
				definition = MelteLor.Comun.ModoPrueba.AplicarValores<SlabGeneratorViewModel>(new SlabGeneratorViewModel(doc, floors)).BuildDefinition();
				return true;
			}
		}
	}
}
