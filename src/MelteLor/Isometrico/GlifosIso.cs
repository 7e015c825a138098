/*
 * Turns free-text family and type names into fixture and fitting categories by whole-word keyword
 * matching, and maps those categories to labels. Both classifiers run their text through the same
 * normalizer and test keyword groups in a fixed order, so the first group that matches decides the
 * result. CorregirFrente is separate from the keyword logic: it turns a fixture's facing vector
 * into a horizontal unit vector and may flip it according to where the water outlets sit. The
 * partial class is split across several files that share PiesPorM and these enums.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Isometrico
{
    /// <summary>
    /// Glifos ISO: sólidos paramétricos de aparatos sanitarios, calcos de tapa y
    /// símbolos de junta. Las dimensiones locales de los aparatos están en metros.
    /// </summary>
    public static partial class GlifosIso
    {
        /// <summary>
        /// Feet per metre, the standard conversion factor. Every metre-based local dimension in the
        /// other partial files is multiplied by it to reach model units, or divided by it to come
        /// back.
        /// </summary>
        const double PiesPorM = 3.280839895013123;

        // ---- clasificacion por palabras ----
        static string NormalizeForSearch(string text) =>
            $" {new string(StripAccents((text ?? "").ToLowerInvariant()).Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())} ";

        /// <summary>
        /// Handles only the lower-case Spanish accented vowels, ü and ñ. This is enough because the
        /// caller has already lower-cased the text.
        /// </summary>
        static string StripAccents(string text) => text.Replace('\u00e1','a').Replace('\u00e9','e').Replace('\u00ed','i')
            .Replace('\u00f3','o').Replace('\u00fa','u').Replace('\u00fc','u').Replace('\u00f1','n');

        /// <summary>
        /// The first group that matches wins, so the order of the checks is part of the contract.
        /// For example, "Inodoro con tanque" gives Inodoro because the Inodoro check comes before
        /// the Tanque check. In the same way, " sink " under Lavadero takes precedence over any
        /// Lavatorio keyword.
        /// </summary>
        public static TipoAparato ClasificarAparato(string familia, string tipo)
        {
            var texto = NormalizeForSearch(familia + " " + tipo);
            bool HasAny(string[] claves) => claves.Any(texto.Contains);
            // Water heaters are tested first, so a name that also contains another fixture word
            // still classifies as Terma.
            if (HasAny(new[] { " terma ", " calentador ", " boiler ", " heater ", " caldera ", " water heater " })) return TipoAparato.Terma;
            if (HasAny(new[] { " orinal ", " urinaria ", " urinario " })) return TipoAparato.Urinario;
            if (HasAny(new[] { " lavadero ", " pila de labor ", " pila ", " lavaplatos ", " sink ", " servicio ", " utility ", " batea ", " lavandero " })) return TipoAparato.Lavadero;
            if (HasAny(new[] { " lavatorio ", " lavamanos ", " tocador ", " washbasin ", " lavabo ", " lavabotes ", " basin ", " vanitory " })) return TipoAparato.Lavatorio;
            if (HasAny(new[] { " sumidero ", " percio ", " desague de piso ", " drain ", " trampilla de registro ", " desague piso " })) return TipoAparato.Sumidero;
            if (HasAny(new[] { " ducha ", " regadera ", " shower ", " chorro " })) return TipoAparato.Ducha;
            if (HasAny(new[] { " bidet ", " bide " })) return TipoAparato.Bidet;
            if (HasAny(new[] { " inodoro ", " wc ", " sanitario ", " taza ", " escusado ", " toilet ", " closet " })) return TipoAparato.Inodoro;
            if (HasAny(new[] { " tina ", " banera ", " bathtub ", " tub " })) return TipoAparato.Tina;
            if (HasAny(new[] { " cisterna ", " cistern " })) return TipoAparato.Cisterna;
            if (HasAny(new[] { " tanque ", " tank ", " deposito ", " tinaco ", " reservorio " })) return TipoAparato.Tanque;
            // The bare " ps " token is tested only after every longer keyword has failed, which
            // keeps it as a last-resort match.
            if (HasAny(new[] { " ps " })) return TipoAparato.Lavadero;
            return TipoAparato.Desconocido;
        }

        /// <summary>
        /// Returns null for Desconocido and for any value not listed, so callers must be ready for
        /// a missing abbreviation.
        /// </summary>
        public static string Abreviatura(TipoAparato t) => t switch
        {
            TipoAparato.Inodoro => "WC",
            TipoAparato.Lavatorio => "Lav",
            TipoAparato.Ducha => "Dch",
            TipoAparato.Lavadero => "LavP",
            TipoAparato.Urinario => "Urin",
            TipoAparato.Sumidero => "Sum",
            TipoAparato.Terma => "Terma",
            TipoAparato.Tanque => "Tq",
            TipoAparato.Cisterna => "Cist",
            TipoAparato.Tina => "Tina",
            TipoAparato.Bidet => "Bid",
            _ => null
        };

        /// <summary>
        /// Most types get an upper-case name, but Tanque, Cisterna and Tina return the same short
        /// forms that Abreviatura uses. Anything else falls back to "APARATO".
        /// </summary>
        public static string NombreLargo(TipoAparato t) => t switch
        {
            TipoAparato.Inodoro => "INODORO",
            TipoAparato.Lavatorio => "LAVATORIO",
            TipoAparato.Ducha => "DUCHA",
            TipoAparato.Lavadero => "LAVADERO",
            TipoAparato.Urinario => "URINARIO",
            TipoAparato.Sumidero => "SUMIDERO",
            TipoAparato.Terma => "TERMA",
            TipoAparato.Tanque => "Tq",
            TipoAparato.Cisterna => "Cist",
            TipoAparato.Tina => "Tina",
            TipoAparato.Bidet => "BIDET",
            _ => "APARATO"
        };

        /// <summary>
        /// Keyword matches for specific devices always run first, whatever the value of esUnion.
        /// Only when none of them matches does the union flag choose between the part-type switch
        /// and the generic valve fallback.
        /// </summary>
        public static TipoSimbolo ClasificarAccesorio(string familia, string tipo, bool esUnion,
            string partType = "")
        {
            var texto = NormalizeForSearch(familia + " " + tipo);
            bool HasAny(string[] claves) => claves.Any(texto.Contains);
            if (HasAny(new[] { " trampa ", " trap ", " sifon ", " p-trap ", " s-trap " })) return TipoSimbolo.Trampa;
            if (HasAny(new[] { " registro ", " valvula de paso ", " stop valve ", " registro esclusa " })) return TipoSimbolo.Registro;
            if (HasAny(new[] { " medidor ", " flow meter ", " medidor de agua " })) return TipoSimbolo.Medidor;
            if (HasAny(new[] { " union universal ", " acople universal " })) return TipoSimbolo.UnionUniversal;
            if (HasAny(new[] { " flotador ", " valvula de flotador " })) return TipoSimbolo.Flotador;
            if (HasAny(new[] { " check ", " unidireccional ", " valvula check ", " valvula antirretorno " })) return TipoSimbolo.Check;
            if (HasAny(new[] { " esferica ", " esfera ", " ball valve " })) return TipoSimbolo.Esferica;
            if (HasAny(new[] { " compuerta ", " gate valve " })) return TipoSimbolo.Compuerta;
            if (HasAny(new[] { " reduccion ", " reducer ", " bushing ", " reductor ", " pico ", " buje " })) return TipoSimbolo.Reduccion;
            if (HasAny(new[] { " tapon ", " cap ", " plug " })) return TipoSimbolo.Tapon;
            // partType is compared after trimming but with exact, case-sensitive strings. A value
            // in any other spelling falls through to the keyword test below.
            var pt = (partType ?? "").Trim();
            if (esUnion)
            {
                switch (pt)
                {
                    case "Tee": case "Wye": case "WYE": return TipoSimbolo.Tee;
                    case "Cross": return TipoSimbolo.Tee;
                    case "Cap": return TipoSimbolo.Tapon;
                    case "Transition": return TipoSimbolo.Reduccion;
                    case "Elbow": return TipoSimbolo.Ninguno;
                    case "Union": case "PipeFlange": case "Offset": case "MultiPort": return TipoSimbolo.Ninguno;
                    case "LateralTee": case "LateralCross": return TipoSimbolo.Tee;
                    case "TapPerpendicular": case "TapAdjustable": return TipoSimbolo.Tee;
                    case "SpudPerpendicular": case "SpudAdjustable": return TipoSimbolo.Tee;
                }
                // When a union's part type is empty or unrecognised, a generic tee or fitting word
                // still yields a Tee. Otherwise the union gets no symbol at all.
                if (HasAny(new[] { " te ", " cruz ", " wye ", " yee ", " tee ", " collarin ", " coupling ", " fitting " })) return TipoSimbolo.Tee;
                return TipoSimbolo.Ninguno;
            }
            // For a non-union element, any generic valve word that was not caught by a specific
            // valve group is drawn as a gate valve. A non-union element with no match at all is
            // Desconocido.
            if (HasAny(new[] { " valvula ", " valve " })) return TipoSimbolo.Compuerta;
            return TipoSimbolo.Desconocido;
        }

        /// <summary>
        /// Ninguno, Desconocido and any unlisted value all fall to "VALVULA".
        /// </summary>
        public static string NombreSimbolo(TipoSimbolo t) => t switch
        {
            TipoSimbolo.Compuerta => "COMPUERTA",
            TipoSimbolo.Check => "CHECK",
            TipoSimbolo.Esferica => "ESFERICA",
            TipoSimbolo.Registro => "REGISTRO",
            TipoSimbolo.Trampa => "TRAMPA",
            TipoSimbolo.Medidor => "MEDIDOR",
            TipoSimbolo.UnionUniversal => "UNION",
            TipoSimbolo.Reduccion => "REDUCCION",
            TipoSimbolo.Flotador => "FLOTADOR",
            TipoSimbolo.Tee => "TEE",
            TipoSimbolo.Tapon => "TAPON",
            _ => "VALVULA"
        };

        /// <summary>
        /// Drops the Z component and normalises what remains, returning the zero vector when the
        /// horizontal part is negligible. If a centre and at least one outlet are given, the
        /// average outlet position is measured from the centre.
        /// </summary>
        public static Punto3 CorregirFrente(Punto3 frente, Punto3? centro, IEnumerable<Punto3> salidasAgua)
        {
            var dir = new Punto3(frente.X, frente.Y, 0);
            double largo = dir.Largo;
            if (largo < 1e-9) return new Punto3(0, 0, 0);
            dir = dir * (1.0 / largo);
            if (centro == null) return dir;
            var salidas = salidasAgua.ToList();
            if (salidas.Count == 0) return dir;
            var desplazamiento = new Punto3(salidas.Average(p => p.X), salidas.Average(p => p.Y), 0) - new Punto3(centro.Value.X, centro.Value.Y, 0);
            // The facing vector is flipped when the outlets lie ahead of the centre by more than a
            // fixed threshold (about 0.26 in model units). For example, with dir (0,-1) and
            // outlets averaging 0.5 units in -Y from the centre, the dot product is 0.5, so (0,1)
            // is returned.
            return desplazamiento.Escalar(dir) > 0.26246719160104987 ? dir * -1 : dir;
        }
    }
}
