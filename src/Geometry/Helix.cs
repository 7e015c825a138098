/*
 * An immutable record for a helix given by radius and a linear function, with its 3D step and arc
 * length. Example: Radio 3, Slope 4 gives Paso3D 5.
 */
using System;

namespace Geometry
{
    internal sealed record Helix(double Radio, double Intercept, double Slope, double StartFactor, double EndFactor, double Espesor)
    {
        public double Evaluate(double t)
        {
            return Intercept + Slope * t;
        }

        public double Paso3D => Math.Sqrt(Radio * Radio + Slope * Slope);

        public double ArcLength(double t)
        {
            return t * Math.Sqrt(1 + Slope / Radio * (Slope / Radio));
        }
    }
}
