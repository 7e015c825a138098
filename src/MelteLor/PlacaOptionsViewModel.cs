/*
 * Collects the placement options shared by every selected placa and turns them into a
 * PlacaRebarOptions snapshot for the solver. The options are the design code, a cover override,
 * boundary detection, visibility in the view and a partition. The cover is seeded from the first
 * placa only and kept in centimetres for editing. Build converts it to feet and sends it only
 * while the override is on. The partition comes from a fixed list, and its empty entry means none.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Tunable options for placing rebar in a placa, bound two-way to
    /// the options dialog.
    /// </summary>
    public sealed class PlacaOptionsViewModel : ObservableObject
    {
        /// <summary>
        /// Starts on the E060 option. Build reads its Value, so a null Code would throw there.
        /// </summary>
        private DesignCodeOption _code = DesignCodeOption.For(DesignCode.E060);
        private bool _overrideCover;
        /// <summary>
        /// Holds the seeded cover even while the override is off, so switching the override on
        /// starts from the detected value.
        /// </summary>
        private double _coverCm;
        private bool _useDetectedBoundaries = true;
        private bool _unobscuredInView = true;
        private string _partitionName = string.Empty;

        /// <summary>Build the options viewmodel, seeded from the first placa's computed cover.</summary>
        /// <param name="placas">All selected <see cref="PlacaGeometry"/> instances (the first
        /// supplies the seed cover only — the options apply to all).</param>
        public PlacaOptionsViewModel(IReadOnlyList<PlacaGeometry> placas)
        {
            Placas = placas;
            // placas[0] is read at once, so the list must hold at least one placa. For example, a
            // cover of 0.15 ft is 4.572 cm and is shown as 4.6.
            _coverCm = System.Math.Round(Units.FeetToCm(placas[0].Cover), 1);
            // The leading empty string is the "no partition" choice, which Build maps to null.
            AvailablePartitions = new List<string>
            {
                string.Empty,
                "Y",
                "W",
                "M",
            };
        }

        /// <summary>The placas the options apply to.</summary>
        public IReadOnlyList<PlacaGeometry> Placas { get; }

        /// <summary>Partition names offered in the dialog; empty = none.</summary>
        public IReadOnlyList<string> AvailablePartitions { get; }

        /// <summary>Selectable design codes.</summary>
        public IReadOnlyList<DesignCodeOption> CodeOptions => DesignCodeOption.All;

        /// <summary>Selected design code.</summary>
        public DesignCodeOption Code { get => _code; set => Set(ref _code, value); }

        /// <summary>Whether to override the auto-detected cover.</summary>
        public bool OverrideCover { get => _overrideCover; set => Set(ref _overrideCover, value); }

        /// <summary>Cover override (cm).</summary>
        public double CoverCm { get => _coverCm; set => Set(ref _coverCm, value); }

        /// <summary>Whether to anchor bars to the placa's measured boundary faces.</summary>
        public bool UseDetectedBoundaries { get => _useDetectedBoundaries; set => Set(ref _useDetectedBoundaries, value); }

        /// <summary>Whether bars must stay unobscured in the current view.</summary>
        public bool UnobscuredInView { get => _unobscuredInView; set => Set(ref _unobscuredInView, value); }

        /// <summary>Selected partition name; empty = none. Build() maps empty → null.</summary>
        public string PartitionName { get => _partitionName; set => Set(ref _partitionName, value ?? string.Empty); }

        /// <summary>
        /// Line about the host geometry: the first placa's cover in cm, plus a note
        /// when the cover is not uniform.
        /// </summary>
        public string HostCoverSummary
        {
            get
            {
                // Recomputed from the first placa on each read. It shows the unrounded geometric
                // cover with at most one decimal, so neither CoverCm nor the override changes it.
                var firstPlaca = Placas[0];
                var summary = string.Format(
                    "Thickness {0:0.#} cm",
                    Units.FeetToCm(firstPlaca.Cover));

                // The note depends only on the first placa; the other placas are not checked.
                if (!firstPlaca.CoverIsUniform)
                {
                    summary += " (calculation uses the maximum; the buttress will be thicker)";
                }

                return summary;
            }
        }

        /// <summary>Snapshot the current UI state as the extracted placa-policy contract.</summary>
        /// <returns>The <see cref="PlacaRebarOptions"/> the solver consumes.</returns>
        public PlacaRebarOptions Build() => new PlacaRebarOptions
        {
            Code = _code.Value,
            CoverOverride = _overrideCover
                ? (double?)Units.CmToFeet(_coverCm)
                : null,
            UseDetectedBoundaries = _useDetectedBoundaries,
            UnobscuredInView = _unobscuredInView,
            PartitionName = System.String.IsNullOrWhiteSpace(_partitionName) ? null : _partitionName,
        };
    }
}
