/*
 * Turns the panel's editable beam reinforcement settings into the request objects that generation
 * consumes. Each view model keeps user-facing lengths in centimetres or metres and converts them
 * to feet, Revit's internal length unit, only when its Build method runs. A bar run owns at most
 * two extra bar lines, renumbers them and raises change notices whenever the collection or a line
 * changes, and its Build appends the lines' own built results through the AddLines extension at
 * the end. The stirrup, per-support and per-span view models pick default bar and hook types from
 * the available lists in their constructors. The options view model reads its starting cover from
 * the first beam chain, and Summary strings are only stored here while change notices tell the
 * owner when to refresh them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Annotations;

namespace MelteLor
{
    /// <summary>
    /// Edits one bar run together with up to MaxExtraLines extra bar lines, and builds a BeamBarRun
    /// that carries the run's own values followed by each extra line's built result.
    /// </summary>
    public sealed class BeamBarRunViewModel : ObservableObject
    {
        /// <summary>
        /// Both AddLine and CanAddLine check this limit, so the add command is disabled once two
        /// lines exist and AddLine still refuses if it is invoked anyway.
        /// </summary>
        public const int MaxExtraLines = 2;

        private bool _enabled;
        private BarTypeInfo? _barType;
        private int _count;
        /// <summary>
        /// Starts at 1. Build raises anything below 1 to 1 and ignores this value entirely whenever
        /// extra lines exist.
        /// </summary>
        private int _layers = 1;
        private HookTypeInfo? _hookType;
        private string _summary = string.Empty;

        public BeamBarRunViewModel(string title, string hint, bool enabled, int count, double defaultDiameterCm, IReadOnlyList<BarTypeInfo> barTypes, IReadOnlyList<HookTypeInfo> hookTypes, bool supportsHooks)
        {
            Title = title;
            Hint = hint;
            AvailableBarTypes = barTypes;
            AvailableHookTypes = hookTypes;
            SupportsHooks = supportsHooks;
            _enabled = enabled;
            _count = count;
            // The default diameter is given in centimetres and converted to feet before ClosestTo
            // searches barTypes with it.
            _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(defaultDiameterCm));
            // A hook default is chosen only for runs that support hooks. Otherwise _hookType stays
            // null, and Build then sends a null EndHookType.
            if (supportsHooks)
                _hookType = HookTypeInfo.Preferred(hookTypes, new string[] { Resources.Messages.HookKeyPrimary(), Resources.Messages.HookKeySecondary() });
            AddLineCommand = new RelayCommand(AddLine, CanAddLine);
            // The command parameter is cast with as, so anything that is not a line becomes null,
            // and RemoveLine ignores null.
            RemoveLineCommand = new RelayCommand(param => RemoveLine(param as BeamBarLineViewModel));
            // Because this handler is attached to the collection, every add or remove, including
            // one made directly on ExtraLines, renumbers the lines and refreshes HasExtraLines,
            // Summary and the add command.
            ExtraLines.CollectionChanged += ExtraLinesChanged;
        }

        public string Title { get; }
        public string Hint { get; }
        public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }
        public IReadOnlyList<HookTypeInfo> AvailableHookTypes { get; }
        public bool SupportsHooks { get; }
        public ObservableCollection<BeamBarLineViewModel> ExtraLines { get; } = new ObservableCollection<BeamBarLineViewModel>();
        public bool HasExtraLines { get { return ExtraLines.Count > 0; } }

        /// <summary>
        /// Extra lines are offered only on runs that were built with hook support.
        /// </summary>
        public bool AllowsLines { get { return SupportsHooks; } }
        public RelayCommand AddLineCommand { get; }
        public RelayCommand RemoveLineCommand { get; }

        private void AddLine()
        {
            if (ExtraLines.Count >= MaxExtraLines) return;
            // A new line copies the bar type of the last extra line, or the run's own bar type for
            // the first one, so consecutive lines start with matching bars.
            BarTypeInfo? last = ExtraLines.Count == 0 ? _barType : ExtraLines[ExtraLines.Count - 1].BarType;
            var line = new BeamBarLineViewModel(AvailableBarTypes, last, MaxExtraLines);
            // Any edit inside a line is reported as a Summary change of the run, so a summary
            // shown for the run can be rebuilt.
            line.PropertyChanged += LinePropertyChanged;
            ExtraLines.Add(line);
        }

        private void RemoveLine(BeamBarLineViewModel? line)
        {
            // A line that is not in the collection leaves it unchanged, and in that case no
            // CollectionChanged event is raised.
            if (line != null) ExtraLines.Remove(line);
        }

        private void ExtraLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Numbering starts at 2, so the lines read 2 and 3. After the first line is removed,
            // the remaining line is renumbered back to 2.
            for (int i = 0; i < ExtraLines.Count; i++)
                ExtraLines[i].Number = i + 2;
            OnPropertyChanged(nameof(HasExtraLines));
            OnPropertyChanged(nameof(Summary));
            // Re-evaluates CanAddLine so the add command is enabled again after a removal and
            // disabled when the limit is reached.
            AddLineCommand.RaiseCanExecuteChanged();
        }

        private void LinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(Summary));
        }

        private bool CanAddLine()
        {
            return ExtraLines.Count < MaxExtraLines;
        }

        public bool Enabled { get { return _enabled; } set { Set(ref _enabled, value, nameof(Enabled)); } }
        public BarTypeInfo? BarType { get { return _barType; } set { Set(ref _barType, value, nameof(BarType)); } }
        public int Count { get { return _count; } set { Set(ref _count, value, nameof(Count)); } }

        public int Layers
        {
            get { return _layers; }
            set { Set(ref _layers, value, nameof(Layers)); }
        }

        public HookTypeInfo? HookType { get { return _hookType; } set { Set(ref _hookType, value, nameof(HookType)); } }
        public string Summary { get { return _summary; } set { Set(ref _summary, value, nameof(Summary)); } }

        public BeamBarRun Build()
        {
            // Layers is forced to 1 whenever extra lines exist and is otherwise at least 1. For
            // example, Layers 0 with no lines builds 1, and Layers 3 with one extra line also
            // builds 1.
            return new BeamBarRun
            {
                Enabled = _enabled,
                BarType = _barType?.BarType,
                Count = _count,
                Layers = ExtraLines.Count > 0 ? 1 : Math.Max(1, _layers),
                EndHookType = _hookType?.HookType,
            }.AddLines(ExtraLines);
        }
    }

    /// <summary>
    /// One extra bar line with its own bar type and count. Its position number is assigned by the
    /// owning run.
    /// </summary>
    public sealed class BeamBarLineViewModel : ObservableObject
    {
        /// <summary>
        /// Starts at 2 to match the first number the owning run assigns.
        /// </summary>
        private int _number = 2;
        private BarTypeInfo? _barType;
        private int _count;

        public BeamBarLineViewModel(IReadOnlyList<BarTypeInfo> barTypes, BarTypeInfo? barType, int count)
        {
            AvailableBarTypes = barTypes;
            _barType = barType;
            _count = count;
        }

        public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }
        /// <summary>
        /// Title is derived from the number, so its change notice is raised only when Set reports
        /// that the number actually changed.
        /// </summary>
        public int Number { get { return _number; } set { if (Set(ref _number, value, nameof(Number))) OnPropertyChanged(nameof(Title)); } }
        public string Title { get { return Resources.Messages.LinePrefix() + _number; } }
        public BarTypeInfo? BarType { get { return _barType; } set { Set(ref _barType, value, nameof(BarType)); } }
        public int Count { get { return _count; } set { Set(ref _count, value, nameof(Count)); } }

        public BeamBarLine Build()
        {
            // A missing bar type selection builds a line with a null BarType.
            return new BeamBarLine { BarType = _barType?.BarType, Count = _count };
        }
    }

    /// <summary>
    /// Holds the beam's general stirrup settings. Spacing comes either from a parsed spacing
    /// formula or from one uniform spacing, and confinement from code applies only in formula mode.
    /// </summary>
    public sealed class BeamStirrupViewModel : ObservableObject
    {
        private bool _enabled = true;
        private BarTypeInfo? _barType;
        private HookTypeInfo? _hookType;
        private bool _useFormula = true;
        /// <summary>
        /// Starts from the same template text that the per-span formula uses.
        /// </summary>
        private string _formulaText = Resources.Messages.FormulaTemplate();
        private bool _confinementFromCode = true;
        private double _uniformSpacingCm = 20d;
        private int _innerLegs;
        private string _summary = string.Empty;

        public BeamStirrupViewModel(IReadOnlyList<BarTypeInfo> barTypes, IReadOnlyList<HookTypeInfo> hookTypes)
        {
            AvailableBarTypes = barTypes;
            AvailableHookTypes = hookTypes;
            _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(0.95));
            // Uses the same two hook keys as a bar run, but in reverse order, so the secondary key
            // takes priority for stirrups.
            _hookType = HookTypeInfo.Preferred(hookTypes, new string[] { Resources.Messages.HookKeySecondary(), Resources.Messages.HookKeyPrimary() });
        }

        public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }
        public IReadOnlyList<HookTypeInfo> AvailableHookTypes { get; }
        public bool Enabled { get { return _enabled; } set { Set(ref _enabled, value, nameof(Enabled)); } }
        public BarTypeInfo? BarType { get { return _barType; } set { Set(ref _barType, value, nameof(BarType)); } }
        public HookTypeInfo? HookType { get { return _hookType; } set { Set(ref _hookType, value, nameof(HookType)); } }

        public bool UseFormula
        {
            get { return _useFormula; }
            set { Set(ref _useFormula, value, nameof(UseFormula)); }
        }

        public string FormulaText
        {
            get { return _formulaText; }
            set
            {
                // Null is stored as an empty string. The follow-up notices and the confinement
                // reset happen only when the text actually changes.
                if (Set(ref _formulaText, value ?? string.Empty, nameof(FormulaText)))
                {
                    OnPropertyChanged(nameof(FormulaError));
                    OnPropertyChanged(nameof(Summary));
                    // Any real edit to the formula switches confinement from code off. The user
                    // can turn it back on afterwards, and it then stays on until the next edit.
                    ConfinementFromCode = false;
                }
            }
        }

        public bool ConfinementFromCode
        {
            get { return _confinementFromCode; }
            set { Set(ref _confinementFromCode, value, nameof(ConfinementFromCode)); }
        }

        public double UniformSpacingCm
        {
            get { return _uniformSpacingCm; }
            set { Set(ref _uniformSpacingCm, value, nameof(UniformSpacingCm)); }
        }

        public int InnerLegs
        {
            get { return _innerLegs; }
            set { Set(ref _innerLegs, value, nameof(InnerLegs)); }
        }

        public string FormulaError
        {
            get
            {
                string message;
                TieSpacingFormula.Parsed parsed;
                // The formula is parsed again on every read and the parsed result is discarded.
                // The message is empty when formula mode is off or the text parses, and otherwise
                // it is the message from TryParse.
                return _useFormula && !TieSpacingFormula.TryParse(_formulaText, out parsed, out message)
                    ? message
                    : string.Empty;
            }
        }

        /// <summary>
        /// Reads FormulaError, so each read parses the formula again.
        /// </summary>
        public bool HasFormulaError { get { return FormulaError.Length > 0; } }
        public string Summary { get { return _summary; } set { Set(ref _summary, value, nameof(Summary)); } }

        public BeamStirrupDefinition Build()
        {
            // Confinement from code is sent only in formula mode. Uniform spacing is converted
            // from centimetres to feet, so the default of 20 cm is sent in feet.
            return new BeamStirrupDefinition
            {
                Enabled = _enabled,
                BarType = _barType?.BarType,
                HookType = _hookType?.HookType,
                UseFormula = _useFormula,
                FormulaText = _formulaText,
                ConfinementFromCode = _useFormula && _confinementFromCode,
                UniformSpacing = Units.CmToFeet(_uniformSpacingCm),
                InnerLegs = _innerLegs,
            };
        }
    }

    /// <summary>
    /// Extra bars at one support, on the top side, the bottom side or both, extending LeftLengthCm
    /// and RightLengthCm into the neighbouring spans.
    /// </summary>
    public sealed class BeamNodeViewModel : ObservableObject
    {
        private bool _topEnabled;
        private bool _bottomEnabled;
        private BarTypeInfo? _barType;
        private int _count = 2;
        private double _leftLengthCm;
        private double _rightLengthCm;
        private string _summary = string.Empty;

        public BeamNodeViewModel(BeamSupport support, BeamSpan? left, BeamSpan? right, IReadOnlyList<BarTypeInfo> barTypes)
        {
            Support = support;
            SupportIndex = support.Index;
            AvailableBarTypes = barTypes;
            // A support without a span on one side shows a fixed message instead of a span
            // description.
            LeftSpanLabel = left?.Describe() ?? Resources.Messages.NoLeftSpan();
            RightSpanLabel = right?.Describe() ?? Resources.Messages.NoRightSpan();
            // The default bar type is looked up from 1.59 cm converted to feet.
            _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(1.59));
        }

        public BeamSupport Support { get; }
        public int SupportIndex { get; }
        public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }
        public string Title { get { return Support.Describe(); } }
        public string HostName { get { return Support.Name; } }
        public string LeftSpanLabel { get; }
        public string RightSpanLabel { get; }

        public bool TopEnabled { get { return _topEnabled; } set { Set(ref _topEnabled, value, nameof(TopEnabled)); } }
        public bool BottomEnabled { get { return _bottomEnabled; } set { Set(ref _bottomEnabled, value, nameof(BottomEnabled)); } }
        public bool AnyEnabled { get { return _topEnabled || _bottomEnabled; } }
        public BarTypeInfo? BarType { get { return _barType; } set { Set(ref _barType, value, nameof(BarType)); } }
        public int Count { get { return _count; } set { Set(ref _count, value, nameof(Count)); } }
        public double LeftLengthCm { get { return _leftLengthCm; } set { Set(ref _leftLengthCm, value, nameof(LeftLengthCm)); } }
        public double RightLengthCm { get { return _rightLengthCm; } set { Set(ref _rightLengthCm, value, nameof(RightLengthCm)); } }
        public string Summary { get { return _summary; } set { Set(ref _summary, value, nameof(Summary)); } }

        /// <summary>
        /// Carries SupportIndex so the request can be matched to its support. Both lengths are
        /// converted from centimetres to feet.
        /// </summary>
        public BeamNodeReinforcement Build()
        {
            return new BeamNodeReinforcement
            {
                SupportIndex = SupportIndex,
                TopEnabled = _topEnabled,
                BottomEnabled = _bottomEnabled,
                BarType = _barType?.BarType,
                Count = _count,
                LeftLength = Units.CmToFeet(_leftLengthCm),
                RightLength = Units.CmToFeet(_rightLengthCm),
            };
        }
    }

    /// <summary>
    /// Extra bars for one span at its start, middle and end positions on the top and bottom. The
    /// span can also have its own stirrup formula instead of the general one.
    /// </summary>
    public sealed class BeamSpanViewModel : ObservableObject
    {
        private bool _topStart;
        private bool _topMiddle;
        private bool _topEnd;
        private bool _bottomStart;
        private bool _bottomMiddle;
        private bool _bottomEnd;
        private BarTypeInfo? _barType;
        private int _count = 2;
        private int _layer = 1;
        private double _lengthFromFaceCm;
        private string _summary = string.Empty;
        /// <summary>
        /// Turns on the span's own stirrup formula. While it is off, the formula is neither
        /// validated nor sent.
        /// </summary>
        private bool _estriboPropio;
        private string _formulaEstribo = Resources.Messages.FormulaTemplate();
        private string _resumenEstribo = string.Empty;

        public BeamSpanViewModel(BeamSpan span, IReadOnlyList<BarTypeInfo> barTypes)
        {
            Span = span;
            SpanIndex = span.Index;
            AvailableBarTypes = barTypes;
            _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(1.59));
        }

        public BeamSpan Span { get; }
        public int SpanIndex { get; }
        public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }
        public string Title { get { return Span.Describe(); } }

        public bool TopStart { get { return _topStart; } set { Set(ref _topStart, value, nameof(TopStart)); } }
        public bool TopMiddle { get { return _topMiddle; } set { Set(ref _topMiddle, value, nameof(TopMiddle)); } }
        public bool TopEnd { get { return _topEnd; } set { Set(ref _topEnd, value, nameof(TopEnd)); } }
        public bool BottomStart { get { return _bottomStart; } set { Set(ref _bottomStart, value, nameof(BottomStart)); } }
        public bool BottomMiddle { get { return _bottomMiddle; } set { Set(ref _bottomMiddle, value, nameof(BottomMiddle)); } }
        public bool BottomEnd { get { return _bottomEnd; } set { Set(ref _bottomEnd, value, nameof(BottomEnd)); } }

        public BarTypeInfo? BarType { get { return _barType; } set { Set(ref _barType, value, nameof(BarType)); } }
        public int Count { get { return _count; } set { Set(ref _count, value, nameof(Count)); } }
        public int Layer { get { return _layer; } set { Set(ref _layer, value, nameof(Layer)); } }
        public double LengthFromFaceCm { get { return _lengthFromFaceCm; } set { Set(ref _lengthFromFaceCm, value, nameof(LengthFromFaceCm)); } }
        public string Summary { get { return _summary; } set { Set(ref _summary, value, nameof(Summary)); } }

        public bool EstriboPropio
        {
            get { return _estriboPropio; }
            // Re-announces FormulaError when the flag changes, because the error is always empty
            // while the flag is off.
            set { if (Set(ref _estriboPropio, value, nameof(EstriboPropio))) OnPropertyChanged(nameof(FormulaError)); }
        }

        public string FormulaEstribo
        {
            get { return _formulaEstribo; }
            set
            {
                if (Set(ref _formulaEstribo, value ?? string.Empty, nameof(FormulaEstribo)))
                {
                    OnPropertyChanged(nameof(FormulaError));
                    OnPropertyChanged(nameof(Summary));
                }
            }
        }

        public string FormulaError
        {
            get
            {
                // Validation is skipped while the span uses no formula of its own.
                if (!_estriboPropio) return string.Empty;
                string message;
                TieSpacingFormula.Parsed parsed;
                return TieSpacingFormula.TryParse(_formulaEstribo, out parsed, out message) ? string.Empty : message;
            }
        }

        public bool HasFormulaError { get { return FormulaError.Length > 0; } }
        public string ResumenEstribo { get { return _resumenEstribo; } set { Set(ref _resumenEstribo, value, nameof(ResumenEstribo)); } }

        public string TituloCorto
        {
            get
            {
                // The clear span is shown in metres and the width and height in centimetres. For
                // example, a clear span that converts to 450 cm is shown as 4.5.
                return string.Format(Resources.Messages.SpanSummary(), Span.Label, Units.FeetToCm(Span.ClearSpan) / 100d,
                    Units.FeetToCm(Span.Width), Units.FeetToCm(Span.Height));
            }
        }

        public BeamSpanReinforcement Build()
        {
            // StirrupFormula is null unless the span's own formula is on, and the edited text is
            // kept but not sent. Layer is sent as at least 1.
            return new BeamSpanReinforcement
            {
                SpanIndex = SpanIndex,
                StirrupFormula = _estriboPropio ? _formulaEstribo : null,
                TopStart = _topStart,
                TopMiddle = _topMiddle,
                TopEnd = _topEnd,
                BottomStart = _bottomStart,
                BottomMiddle = _bottomMiddle,
                BottomEnd = _bottomEnd,
                BarType = _barType?.BarType,
                Count = _count,
                Layer = Math.Max(1, _layer),
                LengthFromFace = Units.CmToFeet(_lengthFromFaceCm),
            };
        }
    }

    /// <summary>
    /// General generation options, built into a BeamRebarOptions object and a separate
    /// LapDefinition.
    /// </summary>
    public sealed class BeamOptionsViewModel : ObservableObject
    {
        /// <summary>
        /// Starts with the E060 option selected.
        /// </summary>
        private DesignCodeOption _code = DesignCodeOption.For(DesignCode.E060);
        private bool _overrideCover;
        private double _coverCm;
        private double _minLayerGapCm = 3.0;
        /// <summary>
        /// Given in metres. Build converts it through centimetres to feet and sends 0 for zero or
        /// negative values.
        /// </summary>
        private double _maxBarLengthM = 9d;
        private bool _lapEnabled = true;
        private double _lapDiameters = 40d;
        private bool _lapFromCode = true;
        private bool _wallsAsSupports = true;
        private double _minSupportWidthCm = 10d;
        private bool _unobscuredInView = true;
        private bool _beamCutsSlab = true;
        private string _partitionName = string.Empty;

        public BeamOptionsViewModel(IReadOnlyList<BeamChain> chains)
        {
            Chains = chains;
            // Requires at least one chain. The starting cover is the first chain's cover in
            // centimetres, rounded to one decimal.
            _coverCm = Math.Round(Units.FeetToCm(chains[0].Cover), 1);
            // The empty first entry is the "no partition" choice, and Build turns it, like any
            // blank name, into null.
            AvailablePartitions = new List<string> { string.Empty, Resources.Messages.PartitionBeams(), Resources.Messages.PartitionColumns() };
        }

        public IReadOnlyList<BeamChain> Chains { get; }
        public IReadOnlyList<string> AvailablePartitions { get; }
        public IReadOnlyList<DesignCodeOption> CodeOptions { get { return DesignCodeOption.All; } }

        public DesignCodeOption Code { get { return _code; } set { Set(ref _code, value, nameof(Code)); } }
        public bool OverrideCover { get { return _overrideCover; } set { Set(ref _overrideCover, value, nameof(OverrideCover)); } }
        public double CoverCm { get { return _coverCm; } set { Set(ref _coverCm, value, nameof(CoverCm)); } }
        public double MinLayerGapCm { get { return _minLayerGapCm; } set { Set(ref _minLayerGapCm, value, nameof(MinLayerGapCm)); } }
        public double MaxBarLengthM { get { return _maxBarLengthM; } set { Set(ref _maxBarLengthM, value, nameof(MaxBarLengthM)); } }
        /// <summary>
        /// LapDiametersEditable depends on both lap flags, so both setters announce it when their
        /// value changes.
        /// </summary>
        public bool LapEnabled { get { return _lapEnabled; } set { if (Set(ref _lapEnabled, value, nameof(LapEnabled))) OnPropertyChanged(nameof(LapDiametersEditable)); } }
        public double LapDiameters { get { return _lapDiameters; } set { Set(ref _lapDiameters, value, nameof(LapDiameters)); } }
        public bool LapFromCode { get { return _lapFromCode; } set { if (Set(ref _lapFromCode, value, nameof(LapFromCode))) OnPropertyChanged(nameof(LapDiametersEditable)); } }

        /// <summary>Con "según código" los diámetros no se editan.</summary>
        public bool LapDiametersEditable { get { return _lapEnabled && !_lapFromCode; } }

        public LapDefinition BuildLap()
        {
            // Diameters is sent as at least 1, so 0 becomes 1 and 40 stays 40. The from-code flag
            // goes through Build as LapFromCode, not through this object.
            return new LapDefinition
            {
                Enabled = _lapEnabled,
                Diameters = Math.Max(1d, _lapDiameters),
            };
        }

        public bool WallsAsSupports { get { return _wallsAsSupports; } set { Set(ref _wallsAsSupports, value, nameof(WallsAsSupports)); } }
        public double MinSupportWidthCm { get { return _minSupportWidthCm; } set { Set(ref _minSupportWidthCm, value, nameof(MinSupportWidthCm)); } }
        public bool UnobscuredInView { get { return _unobscuredInView; } set { Set(ref _unobscuredInView, value, nameof(UnobscuredInView)); } }
        public bool BeamCutsSlab { get { return _beamCutsSlab; } set { Set(ref _beamCutsSlab, value, nameof(BeamCutsSlab)); } }
        public string PartitionName { get { return _partitionName; } set { Set(ref _partitionName, value ?? string.Empty, nameof(PartitionName)); } }
        public string HostCoverSummary
        {
            get
            {
                // Only the first chain and its first beam are consulted. The non-uniform note is
                // appended when that beam reports a cover that is not uniform.
                BeamChain chain = Chains[0];
                string text = string.Format(Resources.Messages.HostCoverSummary(), Units.FeetToCm(chain.Cover));
                if (!chain.Beams[0].CoverIsUniform)
                    text += Resources.Messages.HostCoverNotUniform();
                return text;
            }
        }

        public BeamRebarOptions Build()
        {
            // The cover override is sent only when OverrideCover is on and is null otherwise, and
            // every length is converted to feet.
            return new BeamRebarOptions
            {
                Code = _code.Value,
                CoverOverride = _overrideCover ? (double?)Units.CmToFeet(_coverCm) : null,
                MinLayerGap = Units.CmToFeet(_minLayerGapCm),
                MaxBarLength = _maxBarLengthM > 0d ? Units.CmToFeet(_maxBarLengthM * 100d) : 0d,
                WallsAsSupports = _wallsAsSupports,
                MinSupportWidth = Units.CmToFeet(_minSupportWidthCm),
                UnobscuredInView = _unobscuredInView,
                BeamCutsSlab = _beamCutsSlab,
                LapFromCode = _lapFromCode,
                PartitionName = string.IsNullOrWhiteSpace(_partitionName) ? null : _partitionName,
            };
        }
    }
}

namespace Annotations
{
    /// <summary>
    /// Extension used by BeamBarRunViewModel.Build to chain the extra lines onto a newly created
    /// run.
    /// </summary>
    internal static class BeamRunExtensions
    {
        public static MelteLor.BeamBarRun AddLines(this MelteLor.BeamBarRun run, IEnumerable<MelteLor.BeamBarLineViewModel> lines)
        {
            // Builds each line in collection order, so the appended lines follow the on-screen
            // numbering, and returns the same run for chaining.
            run.ExtraLines.AddRange(lines.Select(L => L.Build()));
            return run;
        }
    }
}
