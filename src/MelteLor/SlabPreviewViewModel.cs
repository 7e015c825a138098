/*
 * Builds the ribbed slab preview. Update sends the layout and bar definition to the plan, section
 * and rib-cut child view models, rebuilds the 3D scene and composes the quantity summary text.
 * Only the view models are written to, and the summary has a private setter, so it changes only
 * through Update. ShowRibCut and ShowCrossSection are opposite switches between the rib cut and
 * the cross section. With a null layout the scene and summary are cleared.
 */
using System.Linq;

namespace MelteLor
{
    /// <summary>
    /// Modelo de vista para la vista previa del trazado de armado de losa de casetón
    /// (planta y corte).
    /// </summary>
    public sealed class SlabPreviewViewModel : ObservableObject
    {
        private string _quantitySummary = string.Empty;

        public SlabPlanViewModel Plan { get; } = new SlabPlanViewModel();
        public SlabSectionViewModel Section { get; } = new SlabSectionViewModel();
        public SlabRibCutViewModel RibCut { get; } = new SlabRibCutViewModel();

        private bool _ver3D;
        public bool ShowRibCut
        {
            get => _showRibCut;
            // ShowCrossSection has no field of its own, so its change notice is raised here
            // whenever Set reports that ShowRibCut changed.
            set { if (Set(ref _showRibCut, value)) { OnPropertyChanged(nameof(ShowCrossSection)); } }
        }

        private bool _showRibCut = true;

        public bool ShowCrossSection => !_showRibCut;

        public string QuantitySummary
        {
            get => _quantitySummary;
            private set => Set(ref _quantitySummary, value);
        }

        public bool Ver3D { get => _ver3D; set => Set(ref _ver3D, value); }
        private Visor3DEscena _escena3D;
        public Visor3DEscena Escena3D { get => _escena3D; private set => Set(ref _escena3D, value); }

        public void Update(SlabLayout layout, SlabRebarDefinition definition)
        {
            // The child view models get the layout before the null check, so they are also passed
            // null when nothing is laid out.
            Plan.Update(layout);
            Section.Update(layout, definition);
            RibCut.Update(layout, definition);
            Escena3D = layout == null ? null : Visor3DAligerado.Construir(layout);
            if (layout == null)
            {
                QuantitySummary = string.Empty;
                return;
            }

            // Each run adds the hook ends of one bar times its bar count, so 2 ends on 10 bars
            // gives 20.
            int hooks = layout.Runs.Sum(c => c.HookEnds * c.Count);

            // The hook clause is joined to the format string before formatting, and only when
            // hooks is positive. Lengths go from feet to centimetres and are divided by 100 to
            // print metres.
            QuantitySummary = string.Format(Language.SpanishPreviewSummaryFormat + (hooks > 0 ? string.Format(Language.SpanishHooksEndsFormat, hooks) : string.Empty), layout.CountOf(SlabBarRole.Positive), Units.FeetToCm(layout.LengthOf(SlabBarRole.Positive)) / 100.0, layout.CountOf(SlabBarRole.Negative), Units.FeetToCm(layout.LengthOf(SlabBarRole.Negative)) / 100.0, layout.CountOf(SlabBarRole.Temperature), Units.FeetToCm(layout.LengthOf(SlabBarRole.Temperature)) / 100.0, Units.FeetToCm(layout.Runs.Sum(c => c.TotalLength)) / 100.0);

            if (layout.Bricks.Count > 0)
            {
                // The block line is added only when blocks exist, and gives the total count and
                // how many are cut.
                QuantitySummary += string.Format(Language.SpanishPreviewBrickFormat, layout.Bricks.Count, layout.CutBrickCount);
            }
        }
    }
}
