/*
 * Defines the data that flows from the plan's text and the project into the report checks:
 * per-level areas, result rows whose status maps to a display label, and plan values that keep the
 * plan's wording next to the first number found in it. ValorNormativo.Leer turns raw text into a
 * value. It trims the text, takes the first number using a culture-invariant pattern that accepts
 * a comma or a dot as the decimal mark, and returns Ninguno when the text is empty or the number
 * is zero. ParametrosUrbanos holds one such value per concept, each starting at Ninguno, and
 * AlgunoDado reports whether any of them has text. DatosProyecto holds values measured in the
 * project, where null means the value is absent.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelteLor.Ubicacion;

/// <summary>Un nivel del edificio: un área horizontal con su elevación.</summary>
/// <param name="Nombre">Nombre del nivel (p. ej. «Piso 1», «SOTANO»).</param>
/// <param name="Elevacion">Elevación en metros.</param>
/// <param name="Area">Área techada proyectada, en metros cuadrados.</param>
public sealed record NivelArea(string Nombre, double Elevacion, double Area);

/// <summary>Una fila de los parámetros normativos del PDU y su verificación.</summary>
/// <param name="Concepto">Concepto del PDU (p. ej. «Área libre mínima»).</param>
/// <param name="Norma">Lo que dice la norma.</param>
/// <param name="Proyecto">Lo que vale el proyecto.</param>
/// <param name="Estado">Cumple / revisar / informar.</param>
public sealed record Verificacion(string Concepto, string Norma, string Proyecto, EstadoNorma Estado)
{
    /// <summary>La etiqueta que se muestra de un estado.</summary>
    public string EstadoTexto => Estado switch
    {
        EstadoNorma.Cumple => "Cumple",
        EstadoNorma.Revisar => "Revisar",
        _ => "Informativo",
    };
}

/// <summary>
/// Un valor sacado del PDU: el texto tal cual aparece en la norma y, cuando lo
/// hay, su número. Un texto cuyo número es cero cuenta como ningún valor.
/// </summary>
/// <param name="Texto">El texto del PDU («70 %», «1 + sótanos / 2.00 m²», vacío).</param>
/// <param name="Numero">El número que se extrae del texto, cuando lo hay.</param>
public readonly record struct ValorNormativo(string Texto, double? Numero)
{
    /// <summary>No venía nada en el cuadro del PDU.</summary>
    public static readonly ValorNormativo Ninguno = new(string.Empty, null);

    // El primer número que aparece: cubre «70 %», «max. 70%»,
    // «850.00 m2». El resto del texto se queda en el informe, sin tocarlo.
    private static readonly Regex Patron = new(
        @"\d+(?:[.,]\d+)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Si el PDU da un valor para este concepto.</summary>
    public bool Dado => !string.IsNullOrWhiteSpace(Texto);

    /// <summary>Si de ese texto se saca un número para evaluar el proyecto.</summary>
    public bool Evaluable => Numero is not null;

    /// <summary>Lee un valor del PDU, del texto exacto de la norma.</summary>
    public static ValorNormativo Leer(string? s)
    {
        // A null input becomes empty and surrounding whitespace is removed, so the stored Texto is
        // always trimmed, and null, "" and "   " all end as Ninguno.
        string texto = (s ?? string.Empty).Trim();
        if (texto.Length == 0)
            return Ninguno;

        // Only the first match counts. For "1 + sótanos / 2.00 m²" the number is 1, and later
        // numbers survive only in the text. The pattern has no sign, so "-3" reads as 3.
        Match m = Patron.Match(texto);
        if (m.Success)
        {
            // A comma decimal is turned into a dot before invariant parsing, so "12,5" parses as
            // 12.5 and "850.00" as 850.
            double numero = double.Parse(
                m.Groups[0].Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture);
            // A number within 1e-12 of zero discards the text as well. For example, "0 %" returns
            // Ninguno, so Dado is false and the concept counts as not given in the plan.
            return Math.Abs(numero) < 1e-12 ? Ninguno : new ValorNormativo(texto, numero);
        }

        // Text with no digits, such as "según plano", keeps its text with a null number. Dado is
        // then true but Evaluable is false, so the value can only be checked by hand.
        return new ValorNormativo(texto, null);
    }

    /// <summary>
    /// La cifra para evaluar el proyecto, o null cuando el texto no trae número o este es cero.
    /// </summary>
    public static double? Numero0(string? s) => Leer(s).Numero;
}

/// <summary>Los parámetros normativos como quedan del PDU (un valor sin número se evalúa a mano).</summary>
public sealed class ParametrosUrbanos
{
    /// <summary>Área libre mínima: texto y número, tal cual están en la norma.</summary>
    public ValorNormativo AreaLibreMinima { get; set; } = ValorNormativo.Ninguno;

    /// <summary>Coeficiente de edificación máximo: texto y número, tal cual están en la norma.</summary>
    public ValorNormativo CoeficienteMaximo { get; set; } = ValorNormativo.Ninguno;

    /// <summary>Altura máxima en pisos: el texto del PDU, a revisar a mano.</summary>
    public ValorNormativo AlturaMaximaPisos { get; set; } = ValorNormativo.Ninguno;

    /// <summary>Altura máxima en metros: su texto y su número.</summary>
    public ValorNormativo AlturaMaximaMetros { get; set; } = ValorNormativo.Ninguno;

    /// <summary>Retiro frontal: su texto y su número.</summary>
    public ValorNormativo RetiroFrontal { get; set; } = ValorNormativo.Ninguno;

    /// <summary>Si el PDU da algún valor: sin ninguno, la sección no se muestra.</summary>
    public bool AlgunoDado =>
        AreaLibreMinima.Dado || CoeficienteMaximo.Dado || AlturaMaximaPisos.Dado ||
        AlturaMaximaMetros.Dado || RetiroFrontal.Dado;
}

/// <summary>
/// Lo que se saca del propio proyecto para verificarlo en el informe
/// porque el PDU no lo dice, como la altura.
/// </summary>
public sealed class DatosProyecto
{
    /// <summary>La altura máxima de la edificación medida en el proyecto, en metros; sin él, es que no viene el dato.</summary>
    public double? Altura { get; set; }

    /// <summary>Que la altura es una estimación, no medida en el proyecto.</summary>
    public bool AlturaEstimada { get; set; }

    /// <summary>El retiro frontal medido en el proyecto, en metros.</summary>
    public double? RetiroFrontal { get; set; }
}
