/*
 * Holds the state that the preview panes share: display toggles, a quantity summary, the 3D switch
 * and scene, and one instance each of the section, elevation and stack view models. ShowStack and
 * ShowSegmentElevation are two views of a single field, so changing one raises a change
 * notification for both.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>Central preview state shared by the preview panes.</summary>
    public sealed class PreviewViewModel : ObservableObject
    {
        public string QuantitySummary
        {
            get { return _quantitySummary; }
            set { Set(ref _quantitySummary, value); }
        }

        public bool ShowConcrete { get => _showConcrete; set => Set(ref _showConcrete, value); }
        public bool ShowStirrups { get => _showStirrups; set => Set(ref _showStirrups, value); }
        public bool ShowBars { get => _showBars; set => Set(ref _showBars, value); }
        public bool ShowDimensions { get => _showDimensions; set => Set(ref _showDimensions, value); }
        public bool ShowLevels { get => _showLevels; set => Set(ref _showLevels, value); }
        public bool ShowElevation { get => _showElevation; set => Set(ref _showElevation, value); }

        private bool _showStack;

        /// <summary>True while the stack view replaces the segment elevation.</summary>
        public bool ShowStack
        {
            get { return _showStack; }
            set
            {
                // ShowSegmentElevation is computed from this field, so it needs its own
                // notification whenever the stack flag actually changes.
                if (Set(ref _showStack, value))
                {
                    OnPropertyChanged(nameof(ShowSegmentElevation));
                }
            }
        }

        /// <summary>True while the segment elevation is on screen; setting it to true
        /// hides the stack view.</summary>
        public bool ShowSegmentElevation
        {
            get { return !_showStack; }
            set
            {
                // Setting this to true goes through the ShowStack setter, which raises both
                // notifications.
                if (value)
                {
                    ShowStack = false;
                }
                else
                {
                    // Setting this to false changes no state; the notification only makes bound
                    // controls re-read the value, so a toggle snaps back to true unless the stack
                    // view is already on.
                    OnPropertyChanged(nameof(ShowSegmentElevation));
                }
            }
        }

        /// <summary>Independent 3D column preview.</summary>
        public bool Ver3D
        {
            get { return _ver3D; }
            set { Set(ref _ver3D, value); }
        }

        /// <summary>The 3D scene shown by the 3D preview.</summary>
        public Visor3DEscena? Escena3D
        {
            get { return _escena3D; }
            set { Set(ref _escena3D, value); }
        }

        /// <summary>
        /// Every display layer starts out visible, while the stack view and the 3D preview start
        /// off.
        /// </summary>
        private bool _showConcrete = true;
        private bool _showStirrups = true;
        private bool _showBars = true;
        private bool _showDimensions = true;
        private bool _showLevels = true;
        private bool _showElevation = true;
        private bool _ver3D;
        private Visor3DEscena? _escena3D;
        private string _quantitySummary = string.Empty;

        /// <summary>
        /// The child view models are created once with this object and are never replaced, so
        /// bindings to them stay valid for its whole lifetime.
        /// </summary>
        public SectionPreviewViewModel Section { get; } = new SectionPreviewViewModel();
        public ElevationPreviewViewModel Elevation { get; } = new ElevationPreviewViewModel();
        public StackPreviewViewModel Stack { get; } = new StackPreviewViewModel();
    }
}
