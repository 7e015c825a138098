/*
 * Bundles the section view, the elevation view, an optional 3D scene, a 3D switch and a quantity
 * summary for one chain. The section and elevation instances are created once and never replaced,
 * so bindings to them stay valid.
 */
namespace MelteLor
{
    /// <summary>Aggregates the section and elevation views of one chain.</summary>
    public sealed class BeamPreviewViewModel : ObservableObject
    {
        public BeamSectionViewModel Section { get; } = new BeamSectionViewModel();
        public BeamElevationViewModel Elevation { get; } = new BeamElevationViewModel();
        private Visor3DEscena _escena3D;
        private bool _ver3D;
        private string _quantitySummary = string.Empty;

        public Visor3DEscena Escena3D
        {
            get => _escena3D;
            set => Set(ref _escena3D, value);
        }

        public bool Ver3D
        {
            get => _ver3D;
            set => Set(ref _ver3D, value);
        }

        public string QuantitySummary
        {
            get => _quantitySummary;
            set => Set(ref _quantitySummary, value);
        }
    }
}
