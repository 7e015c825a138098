/*
 * Holds the editable state of two dialog sections, a boundary element at one wall node and a
 * lap-length policy, and turns each into a plain definition for the solver. Both classes keep
 * lengths in centimetres while the user edits and convert them to feet only inside Build, so the
 * solver always gets one unit. Every setter goes through Set from ObservableObject for two-way
 * binding. Computed display properties with no field of their own, such as FormulaError, are
 * re-raised by hand. Build copies the current field values into a new object on each call, so
 * later edits do not reach a definition that was already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>One boundary element the user tunes; bound two-way to the dialog.</summary>
    public sealed class BoundaryElementViewModel : ObservableObject
    {
        /// <summary>
        /// The dialog edits only the fields below. The constructor reads Enabled, Length and
        /// BarsPerFace from the seed and leaves the rest at these defaults or at the lookups it makes.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Rounded to one decimal when seeded. Build converts it back to feet, so a round trip can
        /// move the seed length by up to 0.05 cm.
        /// </summary>
        private double _lengthCm;
        /// <summary>
        /// The setter accepts any integer, and Build passes it on unchanged.
        /// </summary>
        private int _barsPerFace = 1;
        /// <summary>
        /// Build always converts and sends this value, whatever UseVariableTieSpacing says.
        /// </summary>
        private double _tieSpacingCm = 10;
        /// <summary>
        /// This text is parsed only while variable spacing is on, so it raises no error while that
        /// option is off.
        /// </summary>
        private string _tieSpacingFormulaText = "16*db_l";
        private bool _mirrorTieZonesAtTop = true;
        private bool _useCrossTies = true;
        private bool _useVariableTieSpacing;
        private string _summary = string.Empty;
        private BarTypeInfo _longitudinalBarType;

        private BarTypeInfo _tieBarType;

        /// <summary>
        /// One hook serves both tie kinds: Build writes it to TieHookType and to CrossTieHookType.
        /// </summary>
        private HookTypeInfo _tieHookType;

        /// <summary>
        /// Starts as the same BarTypeInfo instance as the tie bar. After that it is changed
        /// independently of it.
        /// </summary>
        private BarTypeInfo _crossTieBarType;

        /// <summary>Build the viewmodel for a node, seeded from the detected default.</summary>
        /// <param name="node">The boundary node this element is anchored to.</param>
        /// <param name="seed">Detected default definition for the element.</param>
        /// <param name="barTypes">The project's longitudinal bar types.</param>
        /// <param name="hookTypes">The project's rebar hook types.</param>
        public BoundaryElementViewModel(
            PlacaNode node,
            BoundaryElementDefinition seed,
            IReadOnlyList<BarTypeInfo> barTypes,
            IReadOnlyList<HookTypeInfo> hookTypes)
        {
            // The constructor dereferences node and seed at once, so neither may be null.
            Node = node;
            NodeIndex = node.Index;
            AvailableBarTypes = barTypes;
            AvailableHookTypes = hookTypes;
            _enabled = seed.Enabled;
            // Feet to centimetres, rounded to one decimal. For example, a seed length of 1.5 ft is
            // 45.72 cm and is shown as 45.7.
            _lengthCm = Math.Round(Units.FeetToCm(seed.Length), 1);
            _barsPerFace = seed.BarsPerFace;
            // Picks the listed bar types closest to 1.59 cm and 0.95 cm. Both sizes are converted
            // to feet before the lookup.
            _longitudinalBarType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(1.59));
            _tieBarType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(0.95));
            // Passes an ordered list of preferred hook names to HookTypeInfo.Preferred.
            _tieHookType = HookTypeInfo.Preferred(hookTypes, new[] { "Varilla con gancho", "Estándar" });
            _crossTieBarType = _tieBarType;
        }

        /// <summary>The boundary node this element sits on.</summary>
        public PlacaNode Node { get; }

        /// <summary>The node's index, carried through to the built definition.</summary>
        public int NodeIndex { get; }

        /// <summary>Longitudinal bar-type choices offered in the dialog.</summary>
        public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }

        /// <summary>Rebar-hook choices offered in the dialog.</summary>
        public IReadOnlyList<HookTypeInfo> AvailableHookTypes { get; }

        /// <summary>Human-readable name of the boundary node.</summary>
        public string Title => Node.Describe();

        /// <summary>"Edge" or "Corner", for the summary line.</summary>
        public string Kind => Node.Kind == PlacaNodeKind.Junction ? "Corner" : "Edge";

        /// <summary>How many closed ties one boundary element takes: one per distinct
        /// leg direction of the node (directions whose cosine reaches 0.9 count once),
        /// and never fewer than one.</summary>
        public int TieLoopCount
        {
            // The count is recomputed from the node's legs on every read and is not cached.
            get
            {
                var unique = new List<XYZ>();
                foreach (var leg in Node.LegDirections)
                {
                    var n = leg.GetLength();
                    // Zero-length legs are skipped, so they are never normalised.
                    if (n < 1e-9) continue;
                    var flat = leg.Normalize();
                    // A direction is kept only if its absolute dot product with every kept
                    // direction is below 0.9, which is about 25.8 degrees. Because the absolute
                    // value is used, opposite legs collapse as well as near-parallel ones. For
                    // example, legs along +X and +Y give two loops, while legs along +X and -X
                    // give one. The first leg seen in a group is the one kept.
                    if (unique.All(u => Math.Abs(u.DotProduct(flat)) < 0.9))
                        unique.Add(flat);
                }

                // A node with no usable legs still reports one loop.
                return Math.Max(1, unique.Count);
            }
        }

        /// <summary>Whether the element is built at this boundary node.</summary>
        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

        /// <summary>Element length (cm) along its axis.</summary>
        public double LengthCm { get => _lengthCm; set => Set(ref _lengthCm, value); }

        /// <summary>Longitudinal bar type for the element's bars.</summary>
        public BarTypeInfo LongitudinalBarType
        {
            get => _longitudinalBarType;
            set => Set(ref _longitudinalBarType, value);
        }

        /// <summary>Longitudinal bars per member face.</summary>
        public int BarsPerFace { get => _barsPerFace; set => Set(ref _barsPerFace, value); }

        /// <summary>Closed tie bar type.</summary>
        public BarTypeInfo TieBarType
        {
            get => _tieBarType;
            set => Set(ref _tieBarType, value);
        }

        /// <summary>Tie spacing (cm), used when no variable spacing is applied.</summary>
        public double TieSpacingCm { get => _tieSpacingCm; set => Set(ref _tieSpacingCm, value); }

        /// <summary>Rebar hook on the closed tie and the cross-tie.</summary>
        public HookTypeInfo TieHookType
        {
            get => _tieHookType;
            set => Set(ref _tieHookType, value);
        }

        /// <summary>Variable tie spacing computed from the spacing formula.</summary>
        public bool UseVariableTieSpacing
        {
            get => _useVariableTieSpacing;
            set => Set(ref _useVariableTieSpacing, value);
        }

        /// <summary>Perimeter-zone spacing formula with local distances and longitudinal bar data.</summary>
        public string TieSpacingFormulaText
        {
            get => _tieSpacingFormulaText;
            set
            {
                // Null becomes empty text. FormulaError and HasFormulaError are re-raised only
                // when Set reports a real change, because both are computed from this text and
                // have no field of their own.
                if (Set(ref _tieSpacingFormulaText, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(FormulaError));
                    OnPropertyChanged(nameof(HasFormulaError));
                }
            }
        }

        /// <summary>Repeat the variable zone sequence starting at the longitudinal bar nearest local Y=length.</summary>
        public bool MirrorTieZonesAtTop
        {
            get => _mirrorTieZonesAtTop;
            set => Set(ref _mirrorTieZonesAtTop, value);
        }

        /// <summary>Last validation error (empty when the formula is usable).</summary>
        public string FormulaError
        {
            get
            {
                // Parses the text on every read, discards the parsed formula and keeps only the
                // error message. With variable spacing off, it returns empty whatever the text
                // says.
                if (_useVariableTieSpacing && !TieSpacingFormula.TryParse(_tieSpacingFormulaText, out _, out var error))
                    return error;
                return string.Empty;
            }
        }

        /// <summary>Convenience flag for XAML validation icons.</summary>
        public bool HasFormulaError => FormulaError.Length > 0;

        /// <summary>Whether cross-ties are placed.</summary>
        public bool UseCrossTies
        {
            get => _useCrossTies;
            set => Set(ref _useCrossTies, value);
        }

        /// <summary>Bar type for the cross-ties.</summary>
        public BarTypeInfo CrossTieBarType
        {
            get => _crossTieBarType;
            set => Set(ref _crossTieBarType, value);
        }

        /// <summary>One-line structural summary shown for the selected node.</summary>
        public string Summary
        {
            get => _summary;
            set => Set(ref _summary, value);
        }

        /// <summary>Snapshot the current UI state as the extracted element contract.</summary>
        /// <returns>The plain <see cref="BoundaryElementDefinition"/> for the solver.</returns>
        public BoundaryElementDefinition Build()
        {
            // A null bar or hook choice becomes null in the definition rather than throwing.
            // Lengths go from cm to feet, so the 10 cm default spacing becomes about 0.328 ft.
            return new BoundaryElementDefinition
            {
                NodeIndex = NodeIndex,
                Enabled = _enabled,
                Length = Units.CmToFeet(_lengthCm),
                LongitudinalBarType = _longitudinalBarType?.BarType,
                BarsPerFace = _barsPerFace,
                TieBarType = _tieBarType?.BarType,
                TieSpacing = Units.CmToFeet(_tieSpacingCm),
                TieHookType = _tieHookType?.HookType,
                UseVariableTieSpacing = _useVariableTieSpacing,
                TieSpacingFormulaText = _tieSpacingFormulaText,
                MirrorTieZonesAtTop = _mirrorTieZonesAtTop,
                UseCrossTies = _useCrossTies,
                CrossTieBarType = _crossTieBarType?.BarType,
                CrossTieHookType = _tieHookType?.HookType,
            };
        }
    }

    /// <summary>Tunable lap length for one rebar class.</summary>
    public sealed class LapViewModel : ObservableObject
    {
        /// <summary>
        /// Laps start on, with no exact length.
        /// </summary>
        private bool _enabled = true, _useExplicit;
        /// <summary>
        /// The ratio defaults to 40 bar diameters. The 60 cm exact length is ignored until
        /// UseExplicit is on; Build then sends about 1.969 ft, and otherwise sends null to mean the
        /// diameter rule applies.
        /// </summary>
        private double _diameters = 40, _explicitCm = 60;
        /// <summary>
        /// The summary is only held for display; Build never reads it.
        /// </summary>
        private string _summary = string.Empty;

        /// <summary>Whether laps are applied.</summary>
        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

        /// <summary>Lap length, as a multiple of the bar's own diameter.</summary>
        public double Diameters { get => _diameters; set => Set(ref _diameters, value); }

        /// <summary>Whether to ignore the diameter rule and use an exact length.</summary>
        public bool UseExplicit { get => _useExplicit; set => Set(ref _useExplicit, value); }

        /// <summary>The exact overlap length, in centimetres.</summary>
        public double ExplicitCm { get => _explicitCm; set => Set(ref _explicitCm, value); }

        /// <summary>One-line summary shown next to the control group.</summary>
        public string Summary { get => _summary; set => Set(ref _summary, value); }

        /// <summary>Snapshot the tunables as the extracted lap-policy contract.</summary>
        /// <returns>The <see cref="LapDefinition"/> the solver consumes.</returns>
        public LapDefinition Build() => new LapDefinition
        {
            Enabled = _enabled,
            Diameters = _diameters,
            ExplicitLength = _useExplicit
                ? (double?)Units.CmToFeet(_explicitCm)
                : null,
        };
    }
}
