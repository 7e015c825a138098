/*
 * Splits a two-part token, checks the second part as a signature over the first using the supplied
 * key, then parses the first part as JSON into a licence record. Any failure yields null. Callers
 * then test IsActive and IsValidOn separately; IsValidOn compares the stored machine against
 * NombreEquipo.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Globalization;

namespace Geometry
{
    internal sealed record License(
        string Correo,
        string Estado,
        string Plan,
        string Equipo,
        DateTime Emitido,
        DateTime Vence)
    {
        internal const string ClavePublica =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE6Ra4P5Mnx+YskC3xHMSMVMyF3h9c6FEzrqXTcLRQVU8o1FH/e2JDaWwKJdHbXBeJBYSK/ynuDobwasUL2DhchQ==";

        public bool IsActive() => Estado is "active" or "trial";
        /// <summary>
        /// Vence is exclusive, so ahora equal to Vence fails. The added day tolerates an issue date
        /// slightly ahead: with ahora at 10:00 on one day, an Emitido of 09:00 the next day still
        /// passes.
        /// </summary>
        public bool IsValidOn(DateTime ahora) =>
            ahora < Vence &&
            Emitido < ahora.AddDays(1) &&
            string.Equals(Equipo, NombreEquipo, StringComparison.OrdinalIgnoreCase);
        public static string NombreEquipo => App.Icons.MachineIdentity.Equipo;

        public static License? FromToken(string token, string clavePublica = ClavePublica)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            // Exactly two dot-separated parts are required, so a three-part token returns null.
            var partes = token.Trim().Split('.');
            if (partes.Length != 2) return null;
            try
            {
                var payload = DesdeBase64Url(partes[0]);
                var firma = DesdeBase64Url(partes[1]);
                using var ecdsa = ECDsa.Create();
                App.Icons.SystemHelpers.ImportEcPublicKey(ecdsa, System.Convert.FromBase64String(clavePublica), out _);
                // The signature must be the fixed-length r‖s concatenation, not DER.
                if (!App.Icons.SystemHelpers.VerifyDataStrict(ecdsa, payload, firma, HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return null;
                // The payload is parsed only after the signature check passes.
                using var documento = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
                var raiz = documento.RootElement;
                return new License(
                    Texto(raiz, "email"),
                    Texto(raiz, "status"),
                    Texto(raiz, "plan"),
                    Texto(raiz, "device"),
                    Cuando(Texto(raiz, "issued")),
                    Cuando(Texto(raiz, "expires")));
            }
            catch
            {
                // Bad Base64, a failed key import, malformed JSON or a missing or unparseable date
                // all end here as null.
                return null;
            }
        }

        /// <summary>
        /// A missing or non-string property reads as an empty string.
        /// </summary>
        private static string Texto(JsonElement lic, string nombre) =>
            lic.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? string.Empty : string.Empty;
        /// <summary>
        /// Text without an offset is taken as UTC; text with an offset is converted to UTC.
        /// </summary>
        private static DateTime Cuando(string texto) =>
            DateTime.Parse(texto, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        private static byte[] DesdeBase64Url(string valor)
        {
            var texto = valor.Replace('-', '+').Replace('_', '/');
            // For a length of 6, (4 - 2) % 4 = 2 '=' are added. For a length of 8, (4 - 0) % 4 = 0
            // are added.
            return System.Convert.FromBase64String(texto.PadRight(texto.Length + (4 - texto.Length % 4) % 4, '='));
        }
    }
}
