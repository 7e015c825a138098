/*
 * Hands out one shared request pump, created on first access.
 */
using MelteLor;

namespace App.Icons
{
    internal static class PumpHolder
    {
        static MepRequestPump _pump;

        public static MepRequestPump Pump => _pump ?? (_pump = new MepRequestPump());
    }
}
