/*
 * Parses JSON map data into GeoPoint values, each with a kind plus latitude and longitude, and
 * measures great-circle distances between coordinates. The command entry point passes its
 * application and message on to another Ejecutar overload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Ubicacion
{
    [Transaction(TransactionMode.Manual)]
    public partial class EntornoVolumetriaCommand : ComandoSeguro
    {
        private const string Titulo = "Volumetría del entorno";
        public const string ApplicationId = "MelteLor.Entorno";
        /// <summary>
        /// FeetPerMeter is 1/0.3048, the exact number of international feet per metre.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123; private const double TopePista = -0.14; private const double EspesorPista = 0.10; private const double TopeVereda = 0.01; private const double TopeVerde = 0.03;

        private static List<GeoPoint> ParseSurfacePoints(string json)
        {
            List<GeoPoint> points = new List<GeoPoint>();
            // A root without the expected property yields an empty list instead of an error, and
            // the parsed document is disposed once parsing ends.
            using (JsonDocument document = JsonDocument.Parse(json)) { JsonElement elements; if (!document.RootElement.TryGetProperty(Resources.Messages.arc(), out elements)) { return points; }

                foreach (JsonElement element in elements.EnumerateArray())
                {
                    // Elements that lack either coordinate property are skipped.
                    JsonElement latitude, longitude; if (!element.TryGetProperty(Resources.Messages.wA(), out latitude) || !element.TryGetProperty(Resources.Messages.wa(), out longitude)) { continue; }

                    // The first tag wins when it holds one of three accepted values. Failing that,
                    // the second tag gives its value only when it matches one value. Otherwise the
                    // fallback kind is used.
                    Dictionary<string, string> tags = ReadStringProperties(element); string kind, surface, landUse; kind = tags.TryGetValue(Resources.Messages.ark(), out surface) && (surface == Resources.Messages.bpn() || surface == Resources.Messages.bpO() || surface == Resources.Messages.bpo()) ? surface : tags.TryGetValue(Resources.Messages.arg(), out landUse) && landUse == Resources.Messages.bpP() ? Resources.Messages.bpP() : Resources.Messages.bu();
                    // Only non-empty kinds are kept, and GetDouble throws if a coordinate is not a
                    // JSON number.
                    if (kind.Length > 0) { points.Add(new GeoPoint(kind, latitude.GetDouble(), longitude.GetDouble())); }
                }
                return points;
            }
        }

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>
        /// Uses the haversine formula. 12742 is twice a 6371 km Earth radius, so results are in
        /// kilometres: one degree of latitude gives h≈7.615e-5 and about 111.2 km.
        /// </summary>
        private static double HaversineDistance(double lat1, double lon1, double lat2, double lon2) { const double rad = Math.PI / 180.0; double dLat = (lat2 - lat1) * rad, dLon = (lon2 - lon1) * rad; double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2); return 12742 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h)); }
    }
}
