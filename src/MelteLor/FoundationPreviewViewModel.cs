/*
 * Groups the state behind the foundation preview: one plan and one section view model, display
 * toggles, a quantity summary text, and a switch between the 2D cuts and an optional 3D scene.
 * Apart from creating the two child view models, it holds no logic; each property only stores its
 * value through Set.
 */
namespace MelteLor
{
    /// <summary>
    /// Vista previa de la cimentación: una escena 3D (<see cref="Visor3DEscena"/>)
    /// y los cortes 2D en planta y sección.
    /// </summary>
    public sealed class FoundationPreviewViewModel : ObservableObject
    {
        /// <summary>
        /// Plan and Section are created once and never replaced, so bound views keep the same
        /// instances and are refreshed through the children's own methods, such as Section.Update.
        /// </summary>
        public FoundationPlanViewModel Plan { get; } = new FoundationPlanViewModel();
        public FoundationSectionViewModel Section { get; } = new FoundationSectionViewModel();

        private bool _showConcrete = true;
        public bool ShowConcrete
        {
            get => _showConcrete;
            set => Set(ref _showConcrete, value);
        }

        private bool _showBars = true;
        public bool ShowBars
        {
            get => _showBars;
            set => Set(ref _showBars, value);
        }

        private bool _showDimensions = true;
        public bool ShowDimensions
        {
            get => _showDimensions;
            set => Set(ref _showDimensions, value);
        }

        private string _quantitySummary = string.Empty;
        public string QuantitySummary
        {
            get => _quantitySummary;
            set => Set(ref _quantitySummary, value);
        }

        private bool _ver3D;
        /// <summary>
        /// Alterna entre la escena 3D y los cortes 2D.
        /// </summary>
        public bool Ver3D
        {
            get => _ver3D;
            set => Set(ref _ver3D, value);
        }

        private Visor3DEscena _escena3D;
        /// <summary>
        /// Escena 3D de la vista previa, o null.
        /// </summary>
        public Visor3DEscena Escena3D
        {
            get => _escena3D;
            // May hold null, in which case no 3D scene is available.
            set => Set(ref _escena3D, value);
        }
    }
}
