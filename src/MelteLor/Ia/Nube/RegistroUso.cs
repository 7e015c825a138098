/*
 * Appends one delimited line per AI response to a log file in the user data folder. Each line
 * holds four token counts and a nested charge value, each defaulting to 0 when absent. On first
 * use the file is created with a header line, and all errors are swallowed.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using MelteLor.Ia;

namespace MelteLor.Ia.Nube
{
    /// <summary>Registro local de uso de IA: una línea por respuesta con los tokens (entrada, salida,
    /// caché creado, caché leído), el cobro y el modelo.</summary>
    public static class RegistroUso
    {
        /// <summary>Anota una línea tras cada respuesta de IA; no falla nunca (el registro es accesorio).</summary>
        public static void Anotar(string tarea, string modelo, JsonNode uso)
        {
            try
            {
                if (uso == null) return;
                // GetValue<long> throws on a non-integer value, and the catch below then skips the
                // whole line.
                long entrada = uso[ProtectedRuntime.texts[54]]?.GetValue<long>() ?? 0;
                long salida = uso[ProtectedRuntime.texts[55]]?.GetValue<long>() ?? 0;
                long cacheCreado = uso[ProtectedRuntime.texts[56]]?.GetValue<long>() ?? 0;
                long cacheLeido = uso[ProtectedRuntime.texts[57]]?.GetValue<long>() ?? 0;
                // The charge is read from a nested object, and a missing outer or inner key gives
                // 0.
                long cobro = uso[ProtectedRuntime.texts[58]]?[ProtectedRuntime.texts[59]]?.GetValue<long>() ?? 0;
                string archivo = Path.Combine(ConfigIa.Carpeta, ProtectedRuntime.texts[60]);
                Directory.CreateDirectory(ConfigIa.Carpeta);
                if (!File.Exists(archivo)) File.WriteAllText(archivo, ProtectedRuntime.texts[61]);  // encabezado al crearse
                File.AppendAllText(archivo,
                    string.Join(ProtectedRuntime.texts[62], DateTime.Now.ToString(ProtectedRuntime.texts[63]), tarea, modelo, entrada, salida, cacheCreado, cacheLeido, cobro) + ProtectedRuntime.texts[64]);
            }
            catch { }
        }
    }
}
