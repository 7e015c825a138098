/*
 * Declares the entry point for loading Overture map data around a coordinate and the record a load
 * returns; the loader is not implemented.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Overture Maps Foundation — conjunto abierto (ODbL).
    /// </summary>
    public static class Overture
    {
        public const string Atribucion = "Overture Maps Foundation (ODbL)";

        /// <summary>
        /// Not an async method, so calling it throws NotSupportedException at once, before any Task
        /// exists, rather than when the result is awaited.
        /// </summary>
        public static Task<Resultado> LeerAsync(double lat, double lon, double radio,
            bool vias, bool verde, Action<string> avisar, CancellationToken ct) =>
            throw new NotSupportedException("En revisión: integración pendiente.");

        public sealed record Resultado(
            string Json,
            List<HuellasMicrosoft.Huella> Huellas,
            string Version,
            double Megas,
            bool DeCache);
    }
}
