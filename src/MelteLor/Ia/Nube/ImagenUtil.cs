/*
 * Turns a picture from disk, the clipboard or any bitmap source into an encoded attachment, and
 * makes preview thumbnails from stored bytes. DesdeArchivo decodes the file and passes the frozen
 * bitmap to DesdeBitmap. DesdeBitmap caps the longer side, normalises the pixel format and chooses
 * PNG or JPEG by size through Codificar.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Messages = global::Resources.Messages;

namespace MelteLor.Ia.Nube;

/// <summary>Convierte la imagen elegida (archivo, portapapeles o captura) en un <see cref="Adjunto"/>.</summary>
public static class ImagenUtil
{
    /// <summary>Lado mayor máximo que se conserva; arriba se reduce proporcionalmente.</summary>
    public const int LadoMaximo = 2000;

    /// <summary>Lee una imagen del disco.</summary>
    public static Adjunto DesdeArchivo(string ruta)
    {
        var imagen = new BitmapImage();
        imagen.BeginInit();
        // OnLoad decodes fully at EndInit, so the file is not kept open; Freeze makes the bitmap
        // immutable and usable from other threads.
        imagen.CacheOption = BitmapCacheOption.OnLoad;
        imagen.UriSource = new Uri(ruta);
        imagen.EndInit();
        imagen.Freeze();
        return DesdeBitmap(imagen, Path.GetFileName(ruta));
    }

    /// <summary>Codifica la imagen en PNG (y, si pesa, en JPEG) para mandarla como está.</summary>
    public static Adjunto DesdeBitmap(BitmapSource origen, string nombre)
    {
        BitmapSource imagen = origen;
        var lado = Math.Max(imagen.PixelWidth, imagen.PixelHeight);
        if (lado > LadoMaximo)
        {
            // Both axes use the same factor; for example, 4000×3000 gives 0.5 and yields
            // 2000×1500.
            var factor = LadoMaximo / (double)lado;
            imagen = new TransformedBitmap(imagen, new ScaleTransform(factor, factor));
        }
        // Any other pixel format, such as indexed or grey, is converted to Bgra32 before encoding.
        if (imagen.Format != PixelFormats.Bgr24 && imagen.Format != PixelFormats.Bgra32)
        {
            imagen = new FormatConvertedBitmap(imagen, PixelFormats.Bgra32, null, 0);
        }
        var png = Codificar(new PngBitmapEncoder(), imagen);
        // PNG is kept up to 4 × 1024 × 1024 = 4,194,304 bytes. Larger output is converted to
        // Bgr24, which drops any alpha channel, and re-encoded as JPEG at quality 90.
        if (png.Length <= 4 * 1024 * 1024)
        {
            return new Adjunto(png, Messages.aIE(), nombre);
        }
        var jpeg = Codificar(
            new JpegBitmapEncoder { QualityLevel = 90 },
            new FormatConvertedBitmap(imagen, PixelFormats.Bgr24, null, 0));
        return new Adjunto(jpeg, Messages.ajR(), nombre);
    }

    /// <summary>Miniatura para la vista previa; nulo si los bytes no se pueden abrir como imagen.</summary>
    public static BitmapSource? Vista(byte[] datos)
    {
        // Any decoding failure yields null instead of an exception; OnLoad reads the stream
        // completely before it is disposed.
        try
        {
            var bitmap = new BitmapImage();
            using var ms = new MemoryStream(datos);
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Codificar(BitmapEncoder encoder, BitmapSource fuente)
    {
        // Encodes a single frame into memory and returns the bytes.
        encoder.Frames.Add(BitmapFrame.Create(fuente));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

}
