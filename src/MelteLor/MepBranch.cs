/*
 * Holds one outlet circuit's identity, its list of open ends and the user's choice of outlet end
 * and slope. Key, Name and Outlets are fixed at creation, while Outlet and Percent can change and
 * go through the base class's Set. Settings() copies only the chosen outlet point and Percent into
 * a new SlopeSettings, so every other option keeps its default. A null Outlet therefore shows up
 * as a missing outlet when those settings are validated.
 */
using System;
using System.Collections.Generic;

namespace MelteLor
{
    /// <summary>
    /// One outlet circuit with its own outlet end and slope.
    /// </summary>
    public sealed class MepBranch : ObservableObject
    {
        private readonly string _key = string.Empty;
        private readonly string _name = string.Empty;
        private readonly IReadOnlyList<NetworkEndInfo> _outlets = Array.Empty<NetworkEndInfo>();
        private NetworkEndInfo? _outlet;
        /// <summary>
        /// Default slope of 1% until the user picks another.
        /// </summary>
        private double _percent = 1.0;

        /// <summary>Stable id for one entry, independent of its position.</summary>
        public string Key { get => _key; init => _key = value; }

        /// <summary>Short label for one entry, e.g. <c>Main.1</c>.</summary>
        public string Name { get => _name; init => _name = value; }

        /// <summary>Every open end connected to this main.</summary>
        public IReadOnlyList<NetworkEndInfo> Outlets
        {
            get => _outlets;
            // A null list becomes empty, so readers of Outlets never get null.
            init => _outlets = value ?? Array.Empty<NetworkEndInfo>();
        }

        /// <summary>
        /// The end the gradient and the zero start from; <see langword="null"/>
        /// when none is chosen.
        /// </summary>
        public NetworkEndInfo? Outlet
        {
            get => _outlet;
            set => Set(ref _outlet, value);
        }

        /// <summary>Nominal slope in percent.</summary>
        public double Percent
        {
            get => _percent;
            set => Set(ref _percent, value);
        }

        /// <summary>The <see cref="SlopeSettings"/> for this entry alone.</summary>
        public SlopeSettings Settings() => new()
        {
            Outlet = Outlet?.Point,
            Percent = Percent
        };
    }
}
