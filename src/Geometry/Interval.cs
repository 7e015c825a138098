/*
 * Holds Interval, a start/end pair along U and along Z.
 */
namespace Geometry;

internal readonly record struct Interval(double StartU, double EndU, double StartZ, double EndZ);
