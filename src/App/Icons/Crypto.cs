/*
 * Turns strings into per-user encrypted base64 and back through Windows DPAPI, called by P/Invoke.
 * Protect encodes the text as UTF-8, encrypts it and converts it to base64; Unprotect reverses
 * those steps. Both go through Procesar, which copies the input into unmanaged memory, calls the
 * API with UI prompts forbidden, copies the output back and frees both buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Icons
{  /// <summary>Cifrado por usuario de Windows con Datos protegidos (DPAPI): lo que escriba la cuenta solo lo lee ella; otra cuenta o máquina, no. Best-effort.</summary>

    internal static class DpapiProtector
{
    /// <summary>
    /// The layout mirrors the native DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DataBlob datosEntrada, string descripcion, IntPtr entropia, IntPtr reservado, IntPtr aviso, int flags, ref DataBlob datosSalida);

    [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob datosEntrada, IntPtr descripcion, IntPtr entropia, IntPtr reservado, IntPtr aviso, int flags, ref DataBlob datosSalida);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern IntPtr LocalFree(IntPtr memoria);

    /// <summary>
    /// Stops DPAPI from prompting; when a prompt would be needed, the call fails and Procesar
    /// returns null instead.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 1;

    /// <summary>Cifra y devuelve base64; "" si falla o entrada vacía.</summary>
    public static string Protect(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return MelteLor.ProtectedRuntime.texts48[MelteLor.ProtectedRuntime.ascii[4] % 20];
        byte[] cifrado = Procesar(Encoding.UTF8.GetBytes(texto), true);
        // Procesar returns null when the API call fails.
        return cifrado != null ? Convert.ToBase64String(cifrado) : MelteLor.ProtectedRuntime.texts49[MelteLor.ProtectedRuntime.ascii[12] % 12];
    }

    /// <summary>Descifra lo de Protect; "" si falla o entrada vacía.</summary>
    public static string Unprotect(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return MelteLor.ProtectedRuntime.texts50[MelteLor.ProtectedRuntime.ascii[12] % 18];
        // The try also covers text that is not valid base64, which makes Convert.FromBase64String
        // throw.
        try
        {
            byte[] claro = Procesar(Convert.FromBase64String(texto), false);
            return claro == null ? MelteLor.ProtectedRuntime.texts51[MelteLor.ProtectedRuntime.ascii[3] % 18] : Encoding.UTF8.GetString(claro);
        }
        catch { return MelteLor.ProtectedRuntime.texts52[MelteLor.ProtectedRuntime.ascii[11] % 13]; }
    }

    private static byte[] Procesar(byte[] datos, bool proteger)
    {
        var entrada = new DataBlob { cbData = datos.Length, pbData = Marshal.AllocHGlobal(datos.Length) };
        // Starts zeroed so that the finally block frees the output only if the API actually set a
        // pointer.
        var salida = default(DataBlob);
        try
        {
            Marshal.Copy(datos, 0, entrada.pbData, datos.Length);
            bool ok = proteger ? CryptProtectData(ref entrada, MelteLor.ProtectedRuntime.texts53[MelteLor.ProtectedRuntime.ascii[11] % 15], IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref salida) : CryptUnprotectData(ref entrada, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref salida);
            if (!ok) return null;
            byte[] resultado = new byte[salida.cbData];
            Marshal.Copy(salida.pbData, resultado, 0, salida.cbData);
            return resultado;
        }
        finally
        {
            Marshal.FreeHGlobal(entrada.pbData);
            // The input was allocated with Marshal.AllocHGlobal and is freed to match, while the
            // output buffer is allocated by the API and must be released with LocalFree.
            if (salida.pbData != IntPtr.Zero) LocalFree(salida.pbData);
        }
    }
}
}
