/*
 * Shared types for the AI client: an attachment record, a per-run call and cost counter, and an
 * exception that carries a message for the user.
 */
using System;

namespace MelteLor.Ia.Nube;

/// <summary>Archivo adjunto: imagen o PDF (en base64 si se serializa).</summary>
public sealed record Adjunto(byte[] Datos, string Mime, string Nombre)
{
    public bool EsPdf => Mime == "application/pdf";
    /// <summary>
    /// Recomputed on every access by encoding the whole byte array.
    /// </summary>
    public string Base64 => Convert.ToBase64String(Datos);
}

/// <summary>Lleva la cuenta de llamadas y gasto del proveedor IA durante una ejecución.</summary>
public sealed class MedidorIa
{
    public double Usd;
    public int Llamadas;
}

/// <summary>Error funcional del proveedor IA con un mensaje claro para el usuario.</summary>
public sealed class ErrorIa : Exception { public ErrorIa(string mensaje) : base(mensaje) { } }
