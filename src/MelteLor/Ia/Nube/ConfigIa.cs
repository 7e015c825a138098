/*
 * Holds the global AI settings, persisted as indented JSON in the user's application-data folder:
 * server, licence, model names, and a session token and the user's own API keys. The session and
 * the keys are stored only as DPAPI base64 blobs. Their plain-text properties are JsonIgnore
 * wrappers that decrypt on every read and encrypt on every write, so the serialised file carries
 * only the ciphertext. Cargar returns a default instance on any read or parse error, and Guardar
 * writes the current instance back over the file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using App.Icons;
using MelteLor.Ia;

namespace MelteLor.Ia.Nube
{
    /// <summary>
    /// Modo de cobro de la IA: Local (saldo en el equipo) o Servidor (saldo de la licencia en el backend).
    /// </summary>
    public enum ModoIa { Local, Servidor }

    /// <summary>Configuración global de MelteLor IA: modo y servidor. No es por proyecto.</summary>
    public sealed class ConfigIa
    {
        public const string ServidorPorDefecto = "https://api-ia.example";

        public string Servidor { get; set; } = MelteLor.ProtectedRuntime.texts[25];
        public string Licencia { get; set; } = MelteLor.ProtectedRuntime.texts[26];         // clave de licencia
        public string SesionCifrada { get; set; } = MelteLor.ProtectedRuntime.texts[27];    // último token de sesión emitido por el backend, cifrado con DPAPI
        public string Permiso { get; set; } = MelteLor.ProtectedRuntime.texts[28];
        public string AvisoFin { get; set; } = MelteLor.ProtectedRuntime.texts[29];
        public string ModeloClaude { get; set; } = MelteLor.ProtectedRuntime.texts[30];
        public string ModeloGemini { get; set; } = MelteLor.ProtectedRuntime.texts[31];
        public string ModeloRapido { get; set; } = MelteLor.ProtectedRuntime.texts[32];

        // Claves propias (BYOK), cifradas en disco con DPAPI (Datos protegidos): nunca en claro en el JSON.
        // Se exponen descifradas en propiedades; lo guardado es el blob cifrado en base64.
        public string ClaveClaudeCifrada { get; set; } = MelteLor.ProtectedRuntime.texts[33];
        public string ClaveGeminiCifrada { get; set; } = MelteLor.ProtectedRuntime.texts[34];
        /// <summary>
        /// The setter trims the value, maps null to a fixed value and then encrypts, so only the
        /// same Windows account can read the key back.
        /// </summary>
        [JsonIgnore] public string ClaveClaude { get => DpapiProtector.Unprotect(ClaveClaudeCifrada); set => ClaveClaudeCifrada = DpapiProtector.Protect(value?.Trim() ?? MelteLor.ProtectedRuntime.texts[35]); }
        [JsonIgnore] public string ClaveGemini { get => DpapiProtector.Unprotect(ClaveGeminiCifrada); set => ClaveGeminiCifrada = DpapiProtector.Protect(value?.Trim() ?? MelteLor.ProtectedRuntime.texts[36]); }
        /// <summary>Servidor efectivo: el configurado o el de producción por defecto.</summary>
        [JsonIgnore] public string ServidorEfectivo => string.IsNullOrWhiteSpace(Servidor) ? ServidorPorDefecto : Servidor.Trim();
        /// <summary>Sesión descifrada con DPAPI.</summary>
        [JsonIgnore] public string Sesion { get => DpapiProtector.Unprotect(SesionCifrada); set => SesionCifrada = DpapiProtector.Protect(value?.Trim() ?? MelteLor.ProtectedRuntime.texts[37]); }
        /// <summary>
        /// Modo is serialised with the rest, but Cargar overwrites whatever value was read.
        /// </summary>
        public ModoIa Modo { get; set; }

        /// <summary>Carpeta de datos de MelteLor en el perfil del usuario.</summary>
        public static string Carpeta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), MelteLor.ProtectedRuntime.texts[38]);
        private static string Archivo => Path.Combine(Carpeta, MelteLor.ProtectedRuntime.texts[39]);

        /// <summary>Carga la configuración (el modo queda siempre en Servidor).</summary>
        public static ConfigIa Cargar()
        {
            try
            {
                if (File.Exists(Archivo))
                {
                    // A file containing JSON null deserialises to null, and a fresh default
                    // instance is used in its place.
                    var c = JsonSerializer.Deserialize<ConfigIa>(File.ReadAllText(Archivo)) ?? new ConfigIa();
                    c.Modo = ModoIa.Servidor;           // se fuerza al leer
                    return c;
                }
            }
            catch { }
            // Reached when the file is missing, unreadable or corrupt; a later Guardar replaces a
            // corrupt file with these defaults.
            return new ConfigIa { Modo = ModoIa.Servidor };
        }

        /// <summary>Guarda la configuración en disco.</summary>
        public void Guardar()
        {
            Directory.CreateDirectory(Carpeta);
            // Unlike Cargar, nothing is caught here, so IO errors reach the caller.
            File.WriteAllText(Archivo, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
