/*
 * Collects the settings for placing stirrups along a column and turns them into a
 * StirrupDefinition. The constructor stores the bar, hook and shape lists, picks default
 * selections from them, seeds the zone list and wires the commands. The user edits the global
 * values and the Zones collection through bound properties and commands. Build then reads the
 * private fields and each zone, converting centimetre values to feet. The zone marked IsRemainder
 * is kept last: AddZone inserts before it and RemoveZone never removes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelteLor
{
    public sealed class StirrupsViewModel : ObservableObject
    {
        public StirrupsViewModel(
            IReadOnlyList<BarTypeInfo> barTypes,
            IReadOnlyList<HookTypeInfo> hookTypes,
            IReadOnlyList<ShapeInfo> shapes)
        {
            AvailableBarTypes = barTypes;
            AvailableHookTypes = hookTypes;
            AvailableShapes = shapes;

            // The default bar comes from BarTypeInfo.ClosestTo, given 0.9525 cm converted to feet.
            _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(0.9525));
            // The shape fallback runs in three steps: the first entry whose Shape is set and
            // passes EsCerrada, then an entry with a null Shape, then the first entry. It is null
            // only when the shapes list is empty.
            _shape = shapes.FirstOrDefault(s => s.Shape != null && ShapeInfo.EsCerrada(s.Shape))
                     ?? shapes.FirstOrDefault(s => s.Shape == null)
                     ?? shapes.FirstOrDefault();
            // The preference arguments are passed in the order "135", then "90".
            _hookType = HookTypeInfo.Preferred(hookTypes, "135", "90");

            // Zones must exist before SeedDefaultZones runs, because seeding clears and fills this
            // collection.
            Zones = new ObservableCollection<StirrupZoneViewModel>();
            SeedDefaultZones();

            AddZoneCommand = new RelayCommand(AddZone);
            // The canExecute predicate disables removal for anything that is not a zone and for
            // the remainder zone, so the remainder can't be removed through the command.
            RemoveZoneCommand = new RelayCommand(p => RemoveZone(p as StirrupZoneViewModel),
                p => p is StirrupZoneViewModel z && !z.IsRemainder);
            // Reset reuses the seeding routine, so all user-added zones are dropped and the three
            // default zones come back.
            ResetToDefaultCommand = new RelayCommand(SeedDefaultZones);
        }

        #region — Listas disponibles —

        public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }
        public IReadOnlyList<HookTypeInfo> AvailableHookTypes { get; }
        public IReadOnlyList<ShapeInfo> AvailableShapes { get; }
        public ObservableCollection<StirrupZoneViewModel> Zones { get; }

        public RelayCommand AddZoneCommand { get; }
        public RelayCommand RemoveZoneCommand { get; }
        public RelayCommand ResetToDefaultCommand { get; }

        #endregion

        #region — Parámetros globales —

        private BarTypeInfo _barType;
        public BarTypeInfo BarType
        {
            get => _barType;
            set => Set(ref _barType, value);
        }

        private ShapeInfo _shape;
        public ShapeInfo Shape
        {
            get => _shape;
            set => Set(ref _shape, value);
        }

        private HookTypeInfo _hookType;
        public HookTypeInfo HookType
        {
            get => _hookType;
            set => Set(ref _hookType, value);
        }

        private double _startOffsetCm;
        public double StartOffsetCm
        {
            get => _startOffsetCm;
            // Negative offsets are clamped, so setting -5 stores 0.
            set => Set(ref _startOffsetCm, Math.Max(0, value));
        }

        private bool _mirrorAtTop = true;
        public bool MirrorAtTop
        {
            get => _mirrorAtTop;
            set => Set(ref _mirrorAtTop, value);
        }

        private bool _confineEndJoints = true;
        public bool ConfineEndJoints
        {
            get => _confineEndJoints;
            set => Set(ref _confineEndJoints, value);
        }

        private bool _densifyAtJoints;
        public bool DensifyAtJoints
        {
            get => _densifyAtJoints;
            set => Set(ref _densifyAtJoints, value);
        }

        private double _jointSpacingCm = 10.0;
        public double JointSpacingCm
        {
            get => _jointSpacingCm;
            set => Set(ref _jointSpacingCm, value);
        }

        private double _jointExtensionCm = 50.0;
        public double JointExtensionCm
        {
            get => _jointExtensionCm;
            // Negative values are clamped to 0, in the same way as StartOffsetCm.
            set => Set(ref _jointExtensionCm, Math.Max(0, value));
        }

        private bool _includeCrossTiesX;
        public bool IncludeCrossTiesX
        {
            get => _includeCrossTiesX;
            set => Set(ref _includeCrossTiesX, value);
        }

        private bool _includeCrossTiesY;
        public bool IncludeCrossTiesY
        {
            get => _includeCrossTiesY;
            set => Set(ref _includeCrossTiesY, value);
        }

        /// <summary>
        /// Build never reads this summary, so it does not reach the StirrupDefinition.
        /// </summary>
        private string _distributionSummary = string.Empty;
        public string DistributionSummary
        {
            get => _distributionSummary;
            set => Set(ref _distributionSummary, value);
        }

        #endregion

        #region — Zonas —

        private void AddZone()
        {
            // Inserta justo antes del resto (que siempre queda al final).
            StirrupZoneViewModel remainder = Zones.FirstOrDefault(z => z.IsRemainder);
            // With the default zones [1@5, 8@10, rest@20], the remainder sits at index 2, so the
            // new 4@15 zone goes to index 2 and the remainder moves to index 3. Without a
            // remainder, the zone is appended.
            int insertAt = remainder == null ? Zones.Count : Zones.IndexOf(remainder);
            Zones.Insert(insertAt, new StirrupZoneViewModel(quantity: 4, spacingCm: 15.0, isRemainder: false));
        }

        private void RemoveZone(StirrupZoneViewModel zone)
        {
            // This repeats the command's canExecute check, because the method can also be reached
            // with a null or remainder argument.
            if (zone != null && !zone.IsRemainder)
            {
                Zones.Remove(zone);
            }
        }

        /// <summary>
        /// Reinicia a la propuesta típica: 1@5 + 8@10 cm + resto @20.
        /// </summary>
        private void SeedDefaultZones()
        {
            Zones.Clear();
            Zones.Add(new StirrupZoneViewModel(quantity: 1, spacingCm: 5.0, isRemainder: false));
            Zones.Add(new StirrupZoneViewModel(quantity: 8, spacingCm: 10.0, isRemainder: false));
            // The remainder zone has quantity 0 because its count is not fixed by the user.
            Zones.Add(new StirrupZoneViewModel(quantity: 0, spacingCm: 20.0, isRemainder: true));
        }

        #endregion

        #region — Construcción del resultado —

        /// <summary>
        /// The null-conditional reads leave BarType, Shape or HookType null when no item was
        /// selected, for example when the source list was empty.
        /// </summary>
        public StirrupDefinition Build()
        {
            var definition = new StirrupDefinition
            {
                BarType = _barType?.BarType,
                Shape = _shape?.Shape,
                HookType = _hookType?.HookType,
                StartOffset = Units.CmToFeet(_startOffsetCm),
                MirrorAtTop = _mirrorAtTop,
                DensifyAtJoints = _densifyAtJoints,
                ConfineEndJoints = _confineEndJoints,
                JointSpacing = Units.CmToFeet(_jointSpacingCm),
                JointExtension = Units.CmToFeet(_jointExtensionCm),
                IncludeCrossTiesX = _includeCrossTiesX,
                IncludeCrossTiesY = _includeCrossTiesY
            };

            // Zones are copied in collection order, so the remainder zone reaches the definition
            // last.
            foreach (StirrupZoneViewModel zone in Zones)
            {
                definition.Zones.Add(zone.Build());
            }

            return definition;
        }

        #endregion
    }
}
