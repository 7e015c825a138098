/*
 * Collects the design settings for a rebar plan: concrete strength, design code, cover, lap and
 * length limits, and the supports to leave out. Default lengths are given in centimetres and
 * stored through Units.CmToFeet.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Which supports a rebar plan reinforces, and with what.
    /// </summary>
    public sealed class BeamRebarOptions
    {
        public double ConcreteStrengthKgCm2 { get; set; } = 210;

        public DesignCode Code { get; set; }

        /// <summary>
        /// To the main bars; <see langword="null"/> for the code's nominal
        /// cover.
        /// </summary>
        public double? CoverOverride { get; set; }

        public bool LapFromCode { get; set; } = true;

        public double MinLayerGap { get; set; } = Units.CmToFeet(3);

        public double MaxBarLength { get; set; } = Units.CmToFeet(900);

        public double MinSupportWidth { get; set; } = Units.CmToFeet(10);

        public string? PartitionName { get; set; }

        /// <summary>
        /// Ids are held as long values in a set, so a repeated id is kept once.
        /// </summary>
        public HashSet<long> ExcludedSupportIds { get; set; } = new HashSet<long>();

        public bool UnobscuredInView { get; set; } = true;

        public bool WallsAsSupports { get; set; } = true;

        public bool BeamCutsSlab { get; set; } = true;
    }
}
