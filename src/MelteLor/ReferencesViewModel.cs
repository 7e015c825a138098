/*
 * Backs the column references dialog. It holds the batch of selected columns and one selected
 * column for display. For that column's range it can keep the detected clear boundaries, fall back
 * to base and top elevations, or use override elevations typed in centimetres. Setters that change
 * an input call Refresh so that labels, boundary texts and the warning re-read the effective
 * range. Stacks are grouped once in the constructor, continuity reports arrive later through
 * SetStackReports, and ApplyTo hands the final choices to the rebar options in feet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelteLor
{
    public sealed class ReferencesViewModel : ObservableObject
    {
        private ColumnGeometry _selectedColumn;
        private bool _overrideBottom;
        private bool _overrideTop;
        /// <summary>
        /// Override inputs in centimetres. They are seeded from the clear range and are only used
        /// while the matching override flag is set.
        /// </summary>
        private double _bottomElevationCm;
        private double _topElevationCm;
        /// <summary>
        /// Starts true, so the initial effective range is the detected clear bottom and top.
        /// </summary>
        private bool _useDetectedBoundaries = true;
        private string _stackHeadline = string.Empty;

        public ObservableCollection<StackIssue> StackIssues { get; } = new ObservableCollection<StackIssue>();

        public ReferencesViewModel(IReadOnlyList<ColumnGeometry> columns)
        {
            Columns = columns;
            // Reads the first column, so an empty list throws here.
            _selectedColumn = columns[0];
            _bottomElevationCm = Math.Round(Units.FeetToCm(_selectedColumn.ClearBottom), 1);
            _topElevationCm = Math.Round(Units.FeetToCm(_selectedColumn.ClearTop), 1);
            Stacks = ColumnStackAnalyzer.BuildStacks(columns);
        }

        public IReadOnlyList<ColumnGeometry> Columns { get; }
        public IReadOnlyList<ColumnStack> Stacks { get; }
        public bool HasStacks => Stacks.Any(c => c.IsStack);
        public bool HasStackIssues => StackIssues.Count > 0;

        public string StackHeadline
        {
            get => _stackHeadline;
            private set => Set(ref _stackHeadline, value);
        }

        public void SetStackReports(IReadOnlyList<StackContinuityReport> reports)
        {
            StackIssues.Clear();
            // Flattens the issues of all reports in report order and keeps at most 20.
            foreach (var issue in reports.SelectMany(c => c.Issues).Take(20))
            {
                StackIssues.Add(issue);
            }

            var stacks = Stacks.Where(c => c.IsStack).ToArray();
            if (stacks.Length == 0)
            {
                StackHeadline = "Detected floor references are separate standalone columns.";
            }
            else
            {
                // Counts reports that have errors, not individual issues, so a report with three
                // errors adds one.
                int errorStacks = reports.Count(c => c.HasErrors);
                double tallest = stacks.Max(c => c.TotalHeight);
                // Total height is in feet and is shown in metres. For example, 32.8 ft is about
                // 999.7 cm, which prints as 10.00 m.
                StackHeadline = $"Detected {stacks.Length} multi-floor stack(s), up to {stacks.Max(c => c.Columns.Count)} columns and {Units.FeetToCm(tallest) / 100.0:F2} m total. " +
                    (errorStacks > 0 ? $"{errorStacks} vertical continuity problem(s) need attention." : "No continuity error was found.");
            }
            // These properties are computed rather than set through Set, so the notifications are
            // raised by hand.
            OnPropertyChanged(nameof(HasStacks));
            OnPropertyChanged(nameof(HasStackIssues));
        }

        public ColumnGeometry SelectedColumn
        {
            get => _selectedColumn;
            set
            {
                // Reselecting the same column does nothing. While an override is on, the typed
                // elevation survives a column change; otherwise it is reseeded from the new
                // column.
                if (!Set(ref _selectedColumn, value)) return;
                if (!_overrideBottom) BottomElevationCm = Math.Round(Units.FeetToCm(value.ClearBottom), 1);
                if (!_overrideTop) TopElevationCm = Math.Round(Units.FeetToCm(value.ClearTop), 1);
                Refresh();
            }
        }

        public string TypeSummary
        {
            get
            {
                // Groups by type name, most frequent first. Three of A and one of B give "A ×3"
                // before "B ×1".
                var groups = Columns.GroupBy(c => c.TypeName)
                                    .OrderByDescending(c => c.Count())
                                    .Select(c => $"{c.Key} ×{c.Count()}")
                                    .ToList();
                return groups.Count == 0 ? "沒有不同類型" : string.Join("、", groups);
            }
        }

        public int InstanceCount => Columns.Count;
        public string SectionLabel => _selectedColumn.IsCircular
            ? $"圓柱 Ø{Units.FeetToCm(_selectedColumn.Diameter):F1} cm"
            : $"{Units.FeetToCm(_selectedColumn.Width):F1} × {Units.FeetToCm(_selectedColumn.Depth):F1} cm";
        public string NominalHeightLabel => $"{Units.FeetToCm(_selectedColumn.Height):F1} cm";
        /// <summary>
        /// Built from the effective range, so overrides and the detected-boundary toggle change
        /// this label but not the nominal one.
        /// </summary>
        public string ClearHeightLabel => $"{Units.FeetToCm(EffectiveTop - EffectiveBottom):F1} cm";
        public string LevelsLabel => _selectedColumn.Levels.Count == 0
            ? "—"
            : string.Join(" → ", _selectedColumn.Levels.Select(c => $"{c.Name} {Units.FeetToCm(c.Elevation) / 100.0:F2}m"));

        public bool UseDetectedBoundaries
        {
            get => _useDetectedBoundaries;
            set { if (Set(ref _useDetectedBoundaries, value)) Refresh(); }
        }

        public string TopBoundaryText => _selectedColumn.TopBoundary.Describe();
        public string BottomBoundaryText => _selectedColumn.BottomBoundary.Describe();
        public bool TopDetected => _selectedColumn.TopBoundary.IsDetected;
        public bool BottomDetected => _selectedColumn.BottomBoundary.IsDetected;

        public bool OverrideBottom { get => _overrideBottom; set { if (Set(ref _overrideBottom, value)) Refresh(); } }
        public bool OverrideTop { get => _overrideTop; set { if (Set(ref _overrideTop, value)) Refresh(); } }
        public double BottomElevationCm { get => _bottomElevationCm; set { if (Set(ref _bottomElevationCm, value)) Refresh(); } }
        public double TopElevationCm { get => _topElevationCm; set { if (Set(ref _topElevationCm, value)) Refresh(); } }

        /// <summary>
        /// Priority is the typed override, then the detected clear bottom when detection is on,
        /// else the base elevation. The result is in feet.
        /// </summary>
        private double EffectiveBottom => _overrideBottom
            ? Units.CmToFeet(_bottomElevationCm)
            : (_useDetectedBoundaries ? _selectedColumn.ClearBottom : _selectedColumn.BaseElevation);

        private double EffectiveTop => _overrideTop
            ? Units.CmToFeet(_topElevationCm)
            : (_useDetectedBoundaries ? _selectedColumn.ClearTop : _selectedColumn.TopElevation);

        public string BoundaryWarning
        {
            get
            {
                // The first matching check wins. Checks run in this order: a non-positive height,
                // then a height under 35% of nominal, then any column in a batch of two or more
                // lacking a detected top. For example, a 300 cm nominal column with a 100 cm range
                // warns, since 100 is less than 105.
                double height = EffectiveTop - EffectiveBottom;
                if (height <= 0)
                {
                    return "上下緣參照距離忽略梁厚後這支柱會變成 0 或負值，請先修正參照。";
                }
                if (height < _selectedColumn.Height * 0.35)
                {
                    return "偵測出的淨高只有柱心高度的 35%，主筋可能只會覆蓋短段；請檢查是否誤選兩柱。";
                }
                if (Columns.Count > 1 && Columns.Any(c => !c.TopBoundary.IsDetected))
                {
                    return "這批柱子中有未偵測到上緣梁的柱子，若套用會沿用該柱完整柱心高度。";
                }
                return string.Empty;
            }
        }

        public bool HasWarning => !string.IsNullOrEmpty(BoundaryWarning);

        /// <summary>
        /// Notifies every derived display property. These have no backing fields, so without this
        /// call the bindings would keep stale values.
        /// </summary>
        private void Refresh()
        {
            OnPropertyChanged(nameof(SectionLabel));
            OnPropertyChanged(nameof(NominalHeightLabel));
            OnPropertyChanged(nameof(ClearHeightLabel));
            OnPropertyChanged(nameof(LevelsLabel));
            OnPropertyChanged(nameof(BottomBoundaryText));
            OnPropertyChanged(nameof(TopBoundaryText));
            OnPropertyChanged(nameof(BottomDetected));
            OnPropertyChanged(nameof(TopDetected));
            OnPropertyChanged(nameof(BoundaryWarning));
            OnPropertyChanged(nameof(HasWarning));
        }

        /// <summary>將使用者確認的上下緣參照傳給主筋生成器（elevations in feet）。</summary>
        public void ApplyTo(RebarOptions options)
        {
            // Each override is passed as null while its flag is off, so the generator only sees
            // overrides the user enabled.
            options.UseDetectedBoundaries = _useDetectedBoundaries;
            options.BottomOverride = _overrideBottom ? (double?)Units.CmToFeet(_bottomElevationCm) : null;
            options.TopOverride = _overrideTop ? (double?)Units.CmToFeet(_topElevationCm) : null;
        }
    }
}
