/*
 * Supplies static helpers and extension methods that give code on an older runtime the
 * conveniences of newer ones: string replacing, cancellable HTTP reads, stream writes, argument
 * quoting, EC key import and signature checks. The helpers are independent of each other, except
 * that Contiene backs ImportEcPublicKey and the nested ArgumentCollection backs
 * CreateArgumentList. The only state anywhere is an ArgumentCollection's reference to the
 * ProcessStartInfo whose Arguments string it extends. Error messages, the separator and the
 * quote prefix all come from Resources.Messages.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace App.Icons
{
    static class SystemHelpers
    {
        // ─────────────── helpers de String

        // Reemplaza todas las apariciones usando el comparador indicado.
        public static String ReplaceWithComparison(this String aa, String ab, String? nuevo, StringComparison ac)
        {
            // An empty search string is rejected because IndexOf would match it at every position,
            // and the loop would never end.
            if (string.IsNullOrEmpty(ab)) throw new ArgumentException(Resources.Messages.hO(), Resources.Messages.ho());
            var ad = new System.Text.StringBuilder();
            var ae = 0;
            Int32 af;
            // The search resumes after each match, so matches never overlap: replacing "aa" with
            // "b" in "aaa" gives "ba".
            while ((af = aa.IndexOf(ab, ae, ac)) >= 0)
            {
                // A null replacement appends nothing, so every match is removed.
                ad.Append(aa, ae, af - ae).Append(nuevo);
                ae = af + ab.Length;
            }
            // The text after the last match, or all of it if nothing matched, is copied unchanged.
            return ad.Append(aa, ae, aa.Length - ae).ToString();
        }

        // ─────────────── extensiones async C# clásico

        // Lee el contenido del `HttpContent` como string cancelando la operación si el token se cancela.
        public static async Task<String> ReadStringAsync(this HttpContent aa, CancellationToken ab)
        { ab.ThrowIfCancellationRequested(); return await aa.ReadAsStringAsync().ConfigureAwait(false); }

        // Lee el contenido del HttpContent como array de bytes cancelando la operación si el token se cancela.
        public static async Task<Byte[]> ReadBytesAsync(this HttpContent aa, CancellationToken ab)
        { ab.ThrowIfCancellationRequested(); return await aa.ReadAsByteArrayAsync().ConfigureAwait(false); }

        // Obtiene el stream de lectura del contenido del `HttpContent` cancelando la operación si el token se cancela.
        public static async Task<Stream> ReadStreamAsync(this HttpContent aa, CancellationToken ab)
        { ab.ThrowIfCancellationRequested(); return await aa.ReadAsStreamAsync().ConfigureAwait(false); }

        // Envía un GET a la URL y devuelve el cuerpo como string (EnsureSuccessStatusCode).
        public static async Task<String> FetchStringAsync(this HttpClient aa, String ab, CancellationToken ac)
        {
            // GetAsync with its default completion option buffers the whole body before returning,
            // so the token also covers the download. The response is disposed after the body is
            // read.
            using var resp = await aa.GetAsync(ab, ac).ConfigureAwait(false);
            // A non-success status throws HttpRequestException before the body is read.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        // Envía un GET a la URL y devuelve el cuerpo como bytes (EnsureSuccessStatusCode).
        public static async Task<Byte[]> FetchBytesAsync(this HttpClient aa, String ab, CancellationToken ac)
        {
            using var resp = await aa.GetAsync(ab, ac).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        // ReadAsync(array) clásico → ReadAsync(buffer, offset, count, ct).
        public static System.Threading.Tasks.Task<int> ReadChunkAsync(this Stream aa, Byte[] ab, CancellationToken ac = default) => aa.ReadAsync(ab, 0, ab.Length, ac);
        // WriteAsync(array) clásico → WriteAsync(buffer, offset, count, ct).
        public static System.Threading.Tasks.Task WriteChunkAsync(this Stream aa, Byte[] ab, CancellationToken ac = default) => aa.WriteAsync(ab, 0, ab.Length, ac);
        // WriteAsync(ReadOnlyMemory<byte>) — el del Framework solo acepta (array,offset,count).
        // Toma el backing array del ReadOnlyMemory y escribe el rango exacto sin copiar.
        public static System.Threading.Tasks.Task WriteMemoryAsync(this Stream aa, ReadOnlyMemory<Byte> buffer, CancellationToken ab = default)
        {
            // Memory backed by an array is written as its exact segment. Other memory, such as
            // native memory, is first copied into a new array.
            if (System.Runtime.InteropServices.MemoryMarshal.TryGetArray(buffer, out ArraySegment<Byte> ac))
                return aa.WriteAsync(ac.Array!, ac.Offset, ac.Count, ab);
            var ad = buffer.ToArray();
            return aa.WriteAsync(ad, 0, ad.Length, ab);
        }

        // ArgumentList no existe en el Framework: colección que añade cada argumento
        // entrecomillado a `Arguments` al insertarlo.
        public static System.Collections.ObjectModel.Collection<String> CreateArgumentList(ProcessStartInfo aa) => new ArgumentCollection(aa);

        /// <summary>
        /// Arguments only ever grows by appending. The insert index changes only the collection
        /// order, and removing or replacing items leaves Arguments unchanged.
        /// </summary>
        private sealed class ArgumentCollection : System.Collections.ObjectModel.Collection<String>
        {
            private readonly ProcessStartInfo _psi;
            public ArgumentCollection(ProcessStartInfo aa) { _psi = aa; }
            protected override void InsertItem(Int32 index, String item)
            {
                base.InsertItem(index, item);
                // The first argument is assigned on its own. Each later one is joined to the
                // existing text with a separator from resources.
                _psi.Arguments = string.IsNullOrEmpty(_psi.Arguments) ? Quote(item) : _psi.Arguments + Resources.Messages.bv() + Quote(item);
            }

            static String Quote(String aa)
            {
                // A non-empty argument with no whitespace or double quote is passed bare. An empty
                // argument is still quoted so that it counts as an argument.
                if (aa.Length > 0 && aa.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return aa;
                // The builder is seeded from a resource string before the escaped body is added.
                var ab = new System.Text.StringBuilder(Resources.Messages.UP());
                for (var ac = 0; ac < aa.Length; ac++)
                {
                    var ad = 0;
                    // This counts a run of backslashes, whose meaning depends on what follows it.
                    while (ac < aa.Length && aa[ac] == '\\') { ad++; ac++; }
                    // At the end of the argument, backslashes are doubled so that they do not
                    // escape the closing quote: a b\ becomes "a b\\".
                    if (ac == aa.Length) { ab.Append('\\', ad * 2); break; }
                    // Before a double quote, n backslashes become 2n+1 and the quote is escaped.
                    // Backslashes before any other character are kept as they are.
                    if (aa[ac] == '"') ab.Append('\\', ad * 2 + 1).Append('"');
                    else ab.Append('\\', ad).Append(aa[ac]);
                }
                return ab.Append('"').ToString();
            }
        }

        // Importa una clave pública EC desde un SubjectPublicKeyInfo DER. La curva se
        // determina buscando su OID:
        //  - P-256 → OID `1.2.840.10045.3.1.7` (DER: 2A 86 48 CE 3D 03 01 07)
        //  - P-384 → OID `1.3.132.0.34` (DER: 2B 81 04 00 22)
        // El punto no comprimido va al final, en el BIT STRING.
        public static void ImportEcPublicKey(this System.Security.Cryptography.ECDsa ec, ReadOnlySpan<Byte> aa, out Int32 ab)
        {
            // The input is copied to an array so that Contiene and LINQ can work on it.
            var ac = aa.ToArray();
            // The two arrays are searched for anywhere in the input. The first array is tried
            // first, so it wins if both occur.
            Byte[] ad = [0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07];
            Byte[] ae = [0x2B, 0x81, 0x04, 0x00, 0x22];
            Int32 af; System.Security.Cryptography.ECCurve ag;
            // af is the length of one coordinate in bytes, which sets the expected size of the
            // point.
            if (Contiene(ac, ad)) { af = 32; ag = System.Security.Cryptography.ECCurve.NamedCurves.nistP256; }
            else if (Contiene(ac, ae)) { af = 48; ag = System.Security.Cryptography.ECCurve.NamedCurves.nistP384; }
            else throw new System.Security.Cryptography.CryptographicException(Resources.Messages.hQ());
            // El punto no comprimido P-256/P-384 en DER es 65/97 octetos (tag 04 + 2×longitud).
            Int32 ah = ac.Length - (2 * af + 1);
            // Input too short to hold the point, or without the 0x04 uncompressed marker at ah, is
            // rejected, so compressed points are not accepted.
            if (ah < 0 || ac[ah] != 0x04) throw new System.Security.Cryptography.CryptographicException(Resources.Messages.hq());
            ec.ImportParameters(new System.Security.Cryptography.ECParameters
            {
                Curve = ag,
                Q = new System.Security.Cryptography.ECPoint { X = ac.Skip(ah + 1).Take(af).ToArray(), Y = ac.Skip(ah + 1 + af).Take(af).ToArray() }
            });
            // The whole input length is reported as the number of bytes read.
            ab = ac.Length;
        }

        /// <summary>
        /// Contiene tries every start offset where the pattern fits and compares the pattern byte
        /// by byte.
        /// </summary>
        private static Boolean Contiene(Byte[] aa, Byte[] ab) { for (Int32 ac = 0; ac + ab.Length <= aa.Length; ac++) { var ad = 0; while (ad < ab.Length && aa[ac + ad] == ab[ad]) ad++; if (ad == ab.Length) return true; } return false; }

        // Verifica la firma solo en el formato que admite ECDsa.VerifyData del Framework;
        // cualquier otro formato lanza NotSupportedException.
        public static Boolean VerifyDataStrict(this System.Security.Cryptography.ECDsa aa, Byte[] ab, Byte[] ac, System.Security.Cryptography.HashAlgorithmName ad, System.Security.Cryptography.DSASignatureFormat ae)
        {
            // Only fixed-field concatenated signatures are accepted. Any other format throws
            // before verification is attempted.
            if (ae != System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation) throw new NotSupportedException(Resources.Messages.hR());
            // A signature that does not match returns false rather than throwing.
            return aa.VerifyData(ab, ac, ad);
        }
    }
}
