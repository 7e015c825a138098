/*
 * Texts written in the code itself, chosen by the current UI culture; Spanish by default.
 */
using System.Globalization;

namespace MelteLor.Comun
{
    /// <summary>Textos según el idioma de la interfaz; español por defecto.</summary>
    public static class Recursos
    {
        /// <summary>Un texto que solo existe en español.</summary>
        public static string T(string es) => es;

        /// <summary>El texto en español, catalán o inglés según el idioma de la interfaz.</summary>
        public static string Act(string es, string ca, string en) => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "ca" => ca,
            "en" => en,
            _ => es
        };
    }
}
