/*
 * Wraps Revit piping system types, pipe types, sizes and levels into sorted lists for picking, and
 * holds the settings of one pipe run together with its outcome. Each Info class reads its element
 * once in the constructor and keeps fixed values, and ToString returns the display name so a list
 * shows the name. PipeRunDefinition gathers the choices and tolerances, and Validate reports every
 * missing or invalid one at once. PipeRunResult, PipeNetworkSummary and NetworkEndInfo are filled
 * elsewhere and turn their counts into short readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Icons;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace MelteLor
{
    public sealed class PipeSystemInfo
    {
        private PipeSystemInfo(PipingSystemType type)
        {
            Id = type.Id;
            DisplayName = type.Name;
            Classification = type.SystemClassification;
        }

        public ElementId Id { get; }
        public string DisplayName { get; }
        public MEPSystemClassification Classification { get; }

        /// <summary>
        /// Lists every piping system type in the document, sorted by name with the current culture
        /// and ignoring case.
        /// </summary>
        public static List<PipeSystemInfo> LoadAll(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType))
                .Cast<PipingSystemType>()
                .Select(c => new PipeSystemInfo(c))
                .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public override string ToString() => DisplayName;
    }

    public sealed class PipeTypeInfo
    {
        private PipeTypeInfo(PipeType type)
        {
            Id = type.Id;
            DisplayName = type.Name;
            // Each rule group is counted once here, so the Can* flags and RoutingWarning reflect
            // the routing preferences as they were when this object was built.
            RoutingPreferenceManager rules = type.RoutingPreferenceManager;
            SegmentRules = Count(rules, RoutingPreferenceRuleGroupType.Segments);
            ElbowRules = Count(rules, RoutingPreferenceRuleGroupType.Elbows);
            JunctionRules = Count(rules, RoutingPreferenceRuleGroupType.Junctions);
            CrossRules = Count(rules, RoutingPreferenceRuleGroupType.Crosses);
            UnionRules = Count(rules, RoutingPreferenceRuleGroupType.Unions);
            TransitionRules = Count(rules, RoutingPreferenceRuleGroupType.Transitions);
        }

        public ElementId Id { get; }
        public string DisplayName { get; }
        public int SegmentRules { get; }
        public int ElbowRules { get; }
        public int JunctionRules { get; }
        public int CrossRules { get; }
        public int UnionRules { get; }
        public int TransitionRules { get; }

        public bool CanMakeElbows => ElbowRules > 0;
        public bool CanMakeTees => JunctionRules > 0;
        public bool CanMakeCrosses => CrossRules > 0;
        public bool CanMakeUnions => UnionRules > 0;
        public bool CanMakeTransitions => TransitionRules > 0;

        /// <summary>
        /// Covers elbows, tees, crosses and unions only. Returns an empty string when all four have
        /// rules. Example: no elbow and no cross rules gives "Pipe type 'X' has no connection
        /// elbows and crosses. The network may ...".
        /// </summary>
        public string RoutingWarning
        {
            get
            {
                var missing = new List<string>();
                if (!CanMakeElbows)
                    missing.Add("elbows");
                if (!CanMakeTees)
                    missing.Add("tees");
                if (!CanMakeCrosses)
                    missing.Add("crosses");
                if (!CanMakeUnions)
                    missing.Add("unions");

                if (missing.Count == 0)
                    return string.Empty;

                return "Pipe type '" + DisplayName +
                       "' has no connection " + Join(missing) +
                       ". The network may be physically joined without those fittings.";
            }
        }

        /// <summary>
        /// Returns null when the id is not a pipe type, so callers must check before use.
        /// </summary>
        public static PipeTypeInfo Load(Document doc, ElementId pipeTypeId) =>
            doc.GetElement(pipeTypeId) is PipeType type
                ? new PipeTypeInfo(type)
                : null;

        public static List<PipeTypeInfo> LoadAll(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(PipeType))
                .Cast<PipeType>()
                .Select(c => new PipeTypeInfo(c))
                .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A missing manager or a group that Revit refuses to count with an ApplicationException is
        /// treated as zero rules, so that group reports no fitting instead of throwing.
        /// </summary>
        private static int Count(RoutingPreferenceManager manager, RoutingPreferenceRuleGroupType group)
        {
            if (manager == null) return 0;
            try { return manager.GetNumberOfRules(group); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return 0; }
        }

        /// <summary>
        /// Needs at least one value, since an empty list would index at -1; RoutingWarning returns
        /// before calling it when nothing is missing. Example: ["elbows", "tees", "unions"] gives
        /// "elbows, tees and unions".
        /// </summary>
        private static string Join(IReadOnlyList<string> values) =>
            values.Count == 1
                ? values[0]
                : string.Join(", ", values.Take(values.Count - 1)) + " and " + values[values.Count - 1];

        public override string ToString() => DisplayName;
    }

    public sealed class PipeSizeInfo
    {
        public PipeSizeInfo(double nominalDiameter)
        {
            Diameter = nominalDiameter;
            Millimeters = Units.FeetToMm(nominalDiameter);
        }

        public double Diameter { get; }
        public double Millimeters { get; }
        /// <summary>
        /// One decimal at most, trailing zero dropped: 15.0 mm shows as "DN15", 21.3 mm as
        /// "DN21.3".
        /// </summary>
        public string DisplayName => string.Format("DN{0:0.#}", Millimeters);

        /// <summary>
        /// The sizes listed for the segments of this pipe type's routing preferences,
        /// ascending and without duplicates.
        /// </summary>
        public static List<PipeSizeInfo> LoadFor(Document doc, ElementId pipeTypeId)
        {
            // Keyed by rounded diameter, so the SortedDictionary both removes duplicates and
            // yields ascending order.
            SortedDictionary<double, PipeSizeInfo> ordered = new SortedDictionary<double, PipeSizeInfo>();
            PipeType pipeType = doc.GetElement(pipeTypeId) as PipeType;
            // A missing pipe type or routing manager gives an empty list rather than null.
            if (pipeType == null)
                return new List<PipeSizeInfo>();

            RoutingPreferenceManager manager = pipeType.RoutingPreferenceManager;
            if (manager == null)
                return new List<PipeSizeInfo>();

            int segments = manager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
            for (int segment = 0; segment < segments; segment++)
            {
                RoutingPreferenceRule rule = manager.GetRule(RoutingPreferenceRuleGroupType.Segments, segment);
                // Rules whose part is not a Segment are skipped.
                Segment candidate = doc.GetElement(rule.MEPPartId) as Segment;
                if (candidate == null)
                    continue;

                foreach (MEPSize size in candidate.GetSizes())
                {
                    // Only sizes flagged for size lists are offered.
                    if (!size.UsedInSizeLists)
                        continue;

                    // Rounding to six decimals lets the same size listed by several segments,
                    // differing only by floating noise, share one key; the first diameter seen is
                    // the one kept.
                    double key = Math.Round(size.NominalDiameter, 6);
                    if (!ordered.ContainsKey(key))
                        ordered[key] = new PipeSizeInfo(size.NominalDiameter);
                }
            }

            return ordered.Values.ToList();
        }

        public override string ToString() => DisplayName;

    }

    public sealed class PipeLevelInfo
    {
        private PipeLevelInfo(Level level)
        {
            Id = level.Id;
            DisplayName = level.Name;
            Elevation = level.Elevation;
        }

        public ElementId Id { get; }
        public string DisplayName { get; }
        public double Elevation { get; }

        public static List<PipeLevelInfo> LoadAll(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Select(c => new PipeLevelInfo(c))
                .OrderBy(c => c.Elevation)
                .ToList();
        }

        /// <summary>
        /// Expects levels sorted by ascending elevation, as LoadAll returns them, and gives the
        /// last one at or below the elevation, allowing 1e-9 for rounding. With levels at 0, 3 and
        /// 6, elevation 4 gives the level at 3; an elevation under every level gives the lowest,
        /// levels[0]; an empty list gives null.
        /// </summary>
        public static PipeLevelInfo Below(IReadOnlyList<PipeLevelInfo> levels, double elevation)
        {
            if (levels.Count == 0)
                return null;

            PipeLevelInfo result = levels[0];
            foreach (PipeLevelInfo level in levels.Where(level => level.Elevation <= elevation + 1e-09))
                result = level;
            return result;
        }

        public override string ToString() => DisplayName;
    }

    public sealed class PipeRunDefinition
    {
        public ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId PipeTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public double Diameter { get; set; }
        public SlopeSettings Slope { get; set; }
        /// <summary>
        /// Starts empty, not null, so lookups by branch key work without a null check.
        /// </summary>
        public Dictionary<string, SlopeSettings> BranchSlopes { get; set; } = new Dictionary<string, SlopeSettings>();
        public bool DeleteSourceLines { get; set; }
        public bool ConnectCrossings { get; set; }

        /// <summary>
        /// Collects every failed check rather than stopping at the first; an empty list means the
        /// definition passes. Diameter starts at 0, so it fails until a size is set.
        /// </summary>
        public IReadOnlyList<string> Validate()
        {
            var errors = new List<string>();
            if (SystemTypeId == ElementId.InvalidElementId)
                errors.Add("Piping system is required.");
            if (PipeTypeId == ElementId.InvalidElementId)
                errors.Add("Pipe type is required.");
            if (LevelId == ElementId.InvalidElementId)
                errors.Add("Reference level is required.");
            if (!double.IsFinite(Diameter) || Diameter <= 0d)
                errors.Add("Diameter must be a finite positive number.");
            if (!double.IsFinite(JoinTolerance) || JoinTolerance < 0d)
                errors.Add("Join tolerance must be a finite non-negative number.");
            if (!double.IsFinite(MaxAlignmentShift) || MaxAlignmentShift < 0d)
                errors.Add("Max migration must be a finite non-negative number.");
            return errors;
        }

        public bool CreateFittings { get; set; } = true;
        internal bool ResolveAngledBranches { get; set; } = true;

        /// <summary>
        /// Distances are in Revit's internal units, converted from millimetres here; angles are in
        /// radians via Degrees.
        /// </summary>
        public double JoinTolerance { get; set; } = Units.MmToFeet(5d);
        public bool AlignThroughRuns { get; set; } = true;
        public double AlignTolerance { get; set; } = Degrees(2d);
        public double MaxAlignmentShift { get; set; } = Units.MmToFeet(25d);
        public double CollinearTolerance { get; set; } = Degrees(0.05d);

        internal IReadOnlyList<CurveIntersector.CurveSpan> ProposedPieces { get; set; }

        internal bool CheckCorrectionClearance { get; set; }

        /// <summary>Shallow copy of this definition.</summary>
        internal PipeRunDefinition Clone() => (PipeRunDefinition)MemberwiseClone();

        /// <summary>
        /// Degrees to radians: 2 gives about 0.0349.
        /// </summary>
        public static double Degrees(double value) => value * Math.PI / 180d;
    }

    public sealed class PipeRunResult
    {
        public List<MepPreviewSegment> PreviewSegments { get; } = new List<MepPreviewSegment>();
        public List<ElementId> PipeIds { get; } = new List<ElementId>();
        public List<ElementId> FittingIds { get; } = new List<ElementId>();
        public List<ElementId> UnjoinedPipeIds { get; } = new List<ElementId>();
        public List<string> Skipped { get; } = new List<string>();
        public List<NetworkDiagnostic> Diagnostics { get; } = new List<NetworkDiagnostic>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        public int Nodes { get; set; }
        public int Elbows { get; set; }
        public int Tees { get; set; }
        public int Crosses { get; set; }
        public int Unions { get; set; }
        public int Transitions { get; set; }
        public double MaxAlignmentShiftMm { get; set; }
        public int RemovedFittings { get; set; }
        public SlopePlan Slope { get; set; }
        /// <summary>
        /// Only Errors, Warnings and Skipped count; Diagnostics and UnjoinedPipeIds do not set
        /// this.
        /// </summary>
        public bool HasProblems => Errors.Count > 0 || Warnings.Count > 0 || Skipped.Count > 0;
        public bool RolledBack { get; set; }

        /// <summary>A one-line summary of the build.</summary>
        public string Describe()
        {
            // Checked first, so a rolled-back build reports rollback even when pipe ids were
            // recorded.
            if (RolledBack)
                return "Pipe build was rolled back.";
            if (PipeIds.Count == 0)
                return "0 pipes built.";

            var layouts = new List<string>();
            if (Elbows > 0)
                layouts.Add(Elbows + (Elbows == 1 ? " elbow" : " elbows"));
            if (Tees > 0)
                layouts.Add(Tees + (Tees == 1 ? " tee" : " tees"));
            if (Crosses > 0)
                layouts.Add(Crosses + (Crosses == 1 ? " cross" : " crosses"));
            if (Unions > 0)
                layouts.Add(Unions + (Unions == 1 ? " union" : " unions"));
            if (Transitions > 0)
                layouts.Add(Transitions + (Transitions == 1 ? " transition" : " transitions"));
            // Example: 3 pipes, 2 fittings, Elbows = 2, Nodes = 4 gives "3 pipes, 2 fittings: 2
            // elbows across 4 nodes."
            string layout = layouts.Count == 0 ? "no joints" : string.Join(", ", layouts);
            return string.Format("{0} pipe{1}, {2} fitting{3}: {4} across {5} node{6}.",
                PipeIds.Count, PipeIds.Count == 1 ? "" : "s",
                FittingIds.Count, FittingIds.Count == 1 ? "" : "s",
                layout, Nodes, Nodes == 1 ? "" : "s");
        }
    }

    public sealed class NetworkEndInfo
    {
        public NetworkEndInfo(XYZ point, string tag, ElementId sourceId, int order)
        {
            Point = point;
            Tag = tag;
            SourceId = sourceId;
            Order = order;
        }

        public XYZ Point { get; }
        public string Tag { get; }
        public ElementId SourceId { get; }
        public int Order { get; }
        /// <summary>
        /// Shows X and Y only, converted to metres through millimetres with up to three decimals; Z
        /// is left out.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return string.Format("#{0}  X {1:0.###} m, Y {2:0.###} m",
                    Order,
                    Units.FeetToMm(Point.X) / 1000d,
                    Units.FeetToMm(Point.Y) / 1000d);
            }
        }

        public override string ToString() => DisplayName;
    }

    public sealed class PipeNetworkSummary
    {
        public int Segments { get; set; }
        public int Nodes { get; set; }
        public int Junctions { get; set; }
        public HashSet<RoutingPreferenceRuleGroupType> RequiredFittings { get; } = new HashSet<RoutingPreferenceRuleGroupType>();
        public List<MepBranch> Branches { get; } = new List<MepBranch>();
        public List<NetworkEndInfo> FreeEnds { get; } = new List<NetworkEndInfo>();
        public List<string> Skipped { get; } = new List<string>();
        public List<NetworkDiagnostic> Diagnostics { get; } = new List<NetworkDiagnostic>();
        public List<string> Blocking { get; } = new List<string>();

        /// <summary>
        /// The open-end count comes from FreeEnds, so it always matches that list.
        /// </summary>
        public string Describe() => string.Format(
            "{0} segment(s), {1} node(s), {2} junction(s), {3} open end(s)",
            Segments, Nodes, Junctions, FreeEnds.Count);
    }
}
