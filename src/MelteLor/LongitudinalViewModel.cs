/*
 * Holds the editable state of a column's vertical reinforcement: either one shared corner bar type
 * or four separate corner types, straight-bar settings for four faces, end hooks, and the lap
 * extension to the level above. Setters push each change outward. While corners are equalized, the
 * corner type is copied to all four corners. While faces are linked, an edit to one face is copied
 * to the opposite face, and a shared flag stops that copy from coming back. Each change raises
 * notices for the summary strings the dialog binds to, and Build copies the current state into a
 * LongitudinalDefinition, unwrapping each selected type.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelteLor
{
    /// <summary>表示縱向鋼筋展開矩陣與層間貫通策略的檢視模型。</summary>
    public sealed class LongitudinalViewModel : ObservableObject
    {
        /// <summary>
        /// The four individual corner fields get the same default as the shared corner type in the
        /// constructor, and they only matter while _equalizeCorners is false.
        /// </summary>
        private BarTypeInfo? _cornerBarType;
        private BarTypeInfo? _topLeftBarType;
        private BarTypeInfo? _topRightBarType;
        private BarTypeInfo? _bottomLeftBarType;
        private BarTypeInfo? _bottomRightBarType;
        private HookTypeInfo? _bottomHookType;
        private HookTypeInfo? _topHookType;
        private bool _useBottomHook;
        private bool _useTopHook;
        private bool _equalizeCorners = true;
        private BendDirectionOption _bendDirection = BendDirectionOption.All[0];
        private bool _linkOppositeFaces = true;
        /// <summary>
        /// Set while one face is being copied onto its opposite, so the change notices that this
        /// copying raises are not mirrored back again.
        /// </summary>
        private bool _syncing;
        private bool _extendToUpperLevel = true;
        /// <summary>
        /// The lap length as a multiple of the corner bar diameter; the setter clamps it to zero or
        /// more.
        /// </summary>
        private double _lapDiameterFactor = 40.0;

        /// <summary>初始化縱向鋼筋設定並填入單一角筋規格、四個面向的直線筋規格與彎鉤預設值。</summary>
        public LongitudinalViewModel(IReadOnlyList<BarTypeInfo> barTypes, IReadOnlyList<HookTypeInfo> hookTypes)
        {
            AvailableBarTypes = barTypes;
            AvailableHookTypes = hookTypes;
            // The default corner type is whichever available type ClosestTo picks for 1.5875 cm,
            // converted to feet because NominalDiameter values are in feet here.
            _cornerBarType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(1.5875));
            _topLeftBarType = _cornerBarType;
            _topRightBarType = _cornerBarType;
            _bottomLeftBarType = _cornerBarType;
            _bottomRightBarType = _cornerBarType;
            // Both hook ends start with the same type, chosen by Preferred from the two named
            // options.
            _bottomHookType = HookTypeInfo.Preferred(hookTypes, "向上", "向下");
            _topHookType = _bottomHookType;
            // Order matters here: Front, Back, Left and Right read indexes 0 to 3, so reordering
            // this list would change which face each property returns.
            Faces = new ObservableCollection<FaceBarsViewModel>
            {
                new FaceBarsViewModel(SectionFace.Front, "朝前（+Y）", barTypes, 1, true),
                new FaceBarsViewModel(SectionFace.Back, "朝後（−Y）", barTypes, 1, true),
                new FaceBarsViewModel(SectionFace.Left, "朝左（−X）", barTypes, 0, false),
                new FaceBarsViewModel(SectionFace.Right, "朝右（+X）", barTypes, 0, false),
            };
            // Subscribing to every face lets OnFacePropertyChanged mirror edits and refresh the
            // total summary.
            foreach (var face in Faces)
                face.PropertyChanged += OnFacePropertyChanged;
        }

        /// <summary>取得可用主筋標準型號清單。</summary>
        public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }

        /// <summary>取得可用鉤型標準型號清單。</summary>
        public IReadOnlyList<HookTypeInfo> AvailableHookTypes { get; }

        /// <summary>取得可選的彎鉤方向選項。</summary>
        public IReadOnlyList<BendDirectionOption> BendDirections => BendDirectionOption.All;

        /// <summary>取得前、後、左、右四個面向的直線筋設定。</summary>
        public ObservableCollection<FaceBarsViewModel> Faces { get; }

        /// <summary>取得 +Y 朝前矩陣。</summary>
        public FaceBarsViewModel Front => Faces[0];

        /// <summary>取得 −Y 朝後矩陣。</summary>
        public FaceBarsViewModel Back => Faces[1];

        /// <summary>取得 −X 朝左矩陣。</summary>
        public FaceBarsViewModel Left => Faces[2];

        /// <summary>取得 +X 朝右矩陣。</summary>
        public FaceBarsViewModel Right => Faces[3];

        /// <summary>取得或設定四個角落是否共用單一角筋規格。</summary>
        public bool EqualizeCorners
        {
            get => _equalizeCorners;
            set
            {
                // Returns early when Set reports no change, so assigning the same value again
                // sends no further notices.
                if (!Set(ref _equalizeCorners, value, nameof(EqualizeCorners))) return;
                // Turning equalizing on overwrites the four individual corners with the shared
                // type; turning it off leaves them as they were, but now editable.
                if (value)
                {
                    TopLeftBarType = _cornerBarType; TopRightBarType = _cornerBarType;
                    BottomLeftBarType = _cornerBarType; BottomRightBarType = _cornerBarType;
                }
                // CanEditIndividualCorners is computed from the field, so its change has to be
                // raised by hand.
                OnPropertyChanged(nameof(CanEditIndividualCorners));
            }
        }

        /// <summary>取得是否可對個別角落設定鋼筋規格。</summary>
        public bool CanEditIndividualCorners => !_equalizeCorners;

        /// <summary>取得或設定單一角筋規格。</summary>
        public BarTypeInfo? CornerBarType
        {
            get => _cornerBarType;
            set
            {
                if (!Set(ref _cornerBarType, value, nameof(CornerBarType))) return;
                // While corners are equalized, every corner follows the shared type through its
                // own setter, which also raises that corner's notice.
                if (_equalizeCorners)
                {
                    TopLeftBarType = value;
                    TopRightBarType = value;
                    BottomLeftBarType = value;
                    BottomRightBarType = value;
                }
                // All three summaries read _cornerBarType, so each one needs a fresh notice.
                OnPropertyChanged(nameof(CornerSummary));
                OnPropertyChanged(nameof(TotalBarsSummary));
                OnPropertyChanged(nameof(LapLengthPreview));
            }
        }

        /// <summary>取得或設定左上角的個別鋼筋規格。</summary>
        public BarTypeInfo? TopLeftBarType
        {
            get => _topLeftBarType;
            // An individual corner only affects the area in TotalBarsSummary, so that is the only
            // extra notice.
            set { if (Set(ref _topLeftBarType, value, nameof(TopLeftBarType))) OnPropertyChanged(nameof(TotalBarsSummary)); }
        }

        /// <summary>取得或設定右上角的個別鋼筋規格。</summary>
        public BarTypeInfo? TopRightBarType
        {
            get => _topRightBarType;
            set { if (Set(ref _topRightBarType, value, nameof(TopRightBarType))) OnPropertyChanged(nameof(TotalBarsSummary)); }
        }

        /// <summary>取得或設定左下角的個別鋼筋規格。</summary>
        public BarTypeInfo? BottomLeftBarType
        {
            get => _bottomLeftBarType;
            set { if (Set(ref _bottomLeftBarType, value, nameof(BottomLeftBarType))) OnPropertyChanged(nameof(TotalBarsSummary)); }
        }

        /// <summary>取得或設定右下角的個別鋼筋規格。</summary>
        public BarTypeInfo? BottomRightBarType
        {
            get => _bottomRightBarType;
            set { if (Set(ref _bottomRightBarType, value, nameof(BottomRightBarType))) OnPropertyChanged(nameof(TotalBarsSummary)); }
        }

        /// <summary>取得或設定「對邊同規格同根數」是否啟用。</summary>
        public bool LinkOppositeFaces
        {
            get => _linkOppositeFaces;
            set
            {
                // Only switching the link on copies anything, with Front leading Back and Left
                // leading Right; switching it off leaves the faces as they are.
                if (Set(ref _linkOppositeFaces, value, nameof(LinkOppositeFaces)) && value)
                {
                    // The flag keeps OnFacePropertyChanged from mirroring these assignments back,
                    // and the finally block clears it even if a setter throws.
                    _syncing = true;
                    try
                    {
                        Back.Count = Front.Count; Back.IsEnabled = Front.IsEnabled; Back.BarType = Front.BarType;
                        Right.Count = Left.Count; Right.IsEnabled = Left.IsEnabled; Right.BarType = Left.BarType;
                    }
                    finally { _syncing = false; }
                }
            }
        }

        /// <summary>取得或設定是否在底端（起點端）套彎鉤。</summary>
        public bool UseBottomHook
        {
            get => _useBottomHook;
            set => Set(ref _useBottomHook, value, nameof(UseBottomHook));
        }

        /// <summary>取得或設定是否在頂端（終點端）套彎鉤。</summary>
        public bool UseTopHook
        {
            get => _useTopHook;
            set => Set(ref _useTopHook, value, nameof(UseTopHook));
        }

        /// <summary>取得或設定底端彎鉤型式。</summary>
        public HookTypeInfo? BottomHookType
        {
            get => _bottomHookType;
            set => Set(ref _bottomHookType, value, nameof(BottomHookType));
        }

        /// <summary>取得或設定頂端彎鉤型式。</summary>
        public HookTypeInfo? TopHookType
        {
            get => _topHookType;
            set => Set(ref _topHookType, value, nameof(TopHookType));
        }

        /// <summary>取得或設定彎鉤方向。</summary>
        public BendDirectionOption BendDirection
        {
            get => _bendDirection;
            // A null selection falls back to the first option, so _bendDirection is never null and
            // Build can read its Value directly.
            set => Set(ref _bendDirection, value ?? BendDirectionOption.All[0], nameof(BendDirection));
        }

        /// <summary>取得目前是否至少一端啟用彎鉤。</summary>
        public bool AnyHook => _useBottomHook || _useTopHook;

        /// <summary>取得或設定縱向筋是否延伸至上層。</summary>
        public bool ExtendToUpperLevel
        {
            get => _extendToUpperLevel;
            set => Set(ref _extendToUpperLevel, value, nameof(ExtendToUpperLevel));
        }

        /// <summary>取得或設定搭接長度倍數；40 表示 40db。</summary>
        public double LapDiameterFactor
        {
            get => _lapDiameterFactor;
            set
            {
                // Negative input is stored as 0, and the preview is refreshed only when the stored
                // value actually changes.
                if (Set(ref _lapDiameterFactor, Math.Max(0.0, value), nameof(LapDiameterFactor)))
                    OnPropertyChanged(nameof(LapLengthPreview));
            }
        }

        /// <summary>取得角筋摘要字串。</summary>
        public string CornerSummary
        {
            get
            {
                // With no corner type there is no diameter to show, so a prompt is returned
                // instead.
                if (_cornerBarType == null) return "（尚未選定角筋規格）";
                if (_equalizeCorners)
                    return $"全部角筋：{Units.FeetToCm(_cornerBarType.NominalDiameter):0.#} cm";
                return "左上／右上／左下／右下各自個別設定";
            }
        }

        /// <summary>取得直線筋總根數摘要。</summary>
        public string TotalBarsSummary
        {
            get
            {
                // EffectiveCount, not Count, is summed here, which is the same value Build writes
                // out.
                var straightBars = Faces.Sum(f => f.EffectiveCount);
                double area = 0;
                foreach (var corner in (IEnumerable<BarTypeInfo?>)[_topLeftBarType, _topRightBarType, _bottomLeftBarType, _bottomRightBarType])
                {
                    // When corners are equalized, the shared type is used for all four corners.
                    // Otherwise each corner uses its own type and falls back to the shared one if
                    // that is null. A corner with no type at all adds no area but is still counted
                    // in the fixed 4 of the text.
                    var type = _equalizeCorners ? _cornerBarType : corner ?? _cornerBarType;
                    if (type != null) area += CrossSectionCm2(type.NominalDiameter);
                }
                foreach (var face in Faces)
                {
                    // A face with no bar type of its own is sized with the corner type.
                    var type = face.BarType ?? _cornerBarType;
                    if (type != null) area += face.EffectiveCount * CrossSectionCm2(type.NominalDiameter);
                }
                // Example: Front and Back have one bar each, Left and Right have none, and every
                // type is 1.5875 cm. This gives 6 bars and an area of 6 × 1.979 ≈ 11.9 cm².
                return $"合計 {4 + straightBars} 根（4 角筋 + {straightBars} 根直線筋，鋼筋總面積約 {area:0.#} cm²）";
            }
        }

        /// <summary>取得搭接長度預覽。</summary>
        public string LapLengthPreview
        {
            get
            {
                // With no corner type the preview is empty, rather than being computed from a
                // missing diameter.
                if (_cornerBarType == null) return string.Empty;
                // The length is the factor times the corner bar diameter in cm; for example, 40 ×
                // 1.5875 cm = 63.5 cm.
                double lapCm = _lapDiameterFactor * Units.FeetToCm(_cornerBarType.NominalDiameter);
                string preview = $"搭接長度（依 40db）：{lapCm:0} cm";
                double db = Units.FeetToCm(_cornerBarType.NominalDiameter);
                // The minimum lap comes from LapDefinition.ClassBTensionLap for the corner
                // diameter, called with the fixed arguments false, 210 and 4200, and converted to
                // cm.
                double atGrade = Units.FeetToCm(LapDefinition.ClassBTensionLap(_cornerBarType.NominalDiameter, false, 210, 4200));
                // The small tolerances stop a length that equals a minimum, apart from
                // unit-conversion rounding, from being flagged. A zero length adds no notes at
                // all.
                if (lapCm > 0 && atGrade > 0 && lapCm < atGrade - 0.1)
                    preview += $"；雜音層非主要受力面：最小 {atGrade:0} cm（約 {(db > 0 ? atGrade / db : 0):0}db，ACI 318-19 25.5.2）";
                // Example: a factor of 15 with a 1.5875 cm bar gives about 23.8 cm, which is under
                // 30 cm, so the 30 cm note is appended.
                if (lapCm > 0 && lapCm < 30.0 - 0.05)
                    preview += "；未達 30 cm 依 ACI 318-19 13.2.1 取 30 cm";
                return preview;
            }
        }

        /// <summary>計算單根鋼筋斷面積。</summary>
        private static double CrossSectionCm2(double diameterFeet)
        {
            // Takes the circle area from the diameter in cm, giving cm²; for example, 1.5875 cm
            // gives about 1.979 cm².
            double dcm = Units.FeetToCm(diameterFeet);
            return Math.PI * dcm * dcm / 4.0;
        }

        /// <summary>同步對邊矩陣並通知相關摘要。</summary>
        private void OnFacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to count, enabled state or bar type matter here; other face properties
            // are ignored.
            if (e.PropertyName != nameof(FaceBarsViewModel.Count) &&
                e.PropertyName != nameof(FaceBarsViewModel.IsEnabled) &&
                e.PropertyName != nameof(FaceBarsViewModel.BarType))
                return;
            // When _syncing is already set, this change came from a mirror copy, so it is not
            // copied back, but the summary below is still refreshed.
            if (_linkOppositeFaces && !_syncing && sender is FaceBarsViewModel face)
            {
                _syncing = true;
                try
                {
                    // The pairs are Front with Back and Left with Right; a face that is none of
                    // these four finds no opposite.
                    var opposite = ReferenceEquals(face, Front) ? Back
                        : ReferenceEquals(face, Back) ? Front
                        : ReferenceEquals(face, Left) ? Right
                        : ReferenceEquals(face, Right) ? Left : null;
                    if (opposite != null)
                    {
                        // Each mirrored assignment raises its own change notice, which re-enters
                        // this handler and stops at the _syncing check.
                        opposite.Count = face.Count;
                        opposite.IsEnabled = face.IsEnabled;
                        opposite.BarType = face.BarType;
                    }
                }
                finally { _syncing = false; }
            }
            // Raised for every relevant face change, mirrored or not, because both counts and
            // types feed into the total.
            OnPropertyChanged(nameof(TotalBarsSummary));
        }

        /// <summary>依目前設定建立縱向鋼筋定義。</summary>
        public LongitudinalDefinition Build()
        {
            // Selected info objects are unwrapped to their underlying types, giving null where
            // nothing is chosen. Counts use EffectiveCount, matching the totals shown in the
            // dialog.
            return new LongitudinalDefinition
            {
                CornerBarType = _cornerBarType?.BarType,
                EqualizeCorners = _equalizeCorners,
                TopLeftBarType = _topLeftBarType?.BarType,
                TopRightBarType = _topRightBarType?.BarType,
                BottomLeftBarType = _bottomLeftBarType?.BarType,
                BottomRightBarType = _bottomRightBarType?.BarType,
                FrontCount = Front.EffectiveCount,
                BackCount = Back.EffectiveCount,
                LeftCount = Left.EffectiveCount,
                RightCount = Right.EffectiveCount,
                FrontBarType = Front.BarType?.BarType,
                BackBarType = Back.BarType?.BarType,
                LeftBarType = Left.BarType?.BarType,
                RightBarType = Right.BarType?.BarType,
                UseBottomHook = _useBottomHook,
                UseTopHook = _useTopHook,
                BottomHookType = _bottomHookType?.HookType,
                TopHookType = _topHookType?.HookType,
                BendDirection = _bendDirection.Value,
                ExtendToUpperLevel = _extendToUpperLevel,
                LapDiameterFactor = _lapDiameterFactor,
            };
        }
    }
}
