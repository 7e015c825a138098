/*
 * Keeps a UTC clock that does not run backwards across calls or restarts. The highest time seen is
 * passed through DpapiProtector and stored in two places: a value under the current user's
 * registry key and a file under the local application data folder. On first use, the later of the
 * two stored times is loaded. GetTrustedUtcNow returns the later of that time and the system clock
 * and saves it again once it has moved more than ten minutes past the last save. RecordUtcNow
 * replaces the time outright. One lock guards all state, and storage failures are ignored.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace App.Icons;

internal static class TrustedClock
{
    /// <summary>
    /// Set once the stored time has been loaded, or once RecordUtcNow has set a value, so storage
    /// is read at most once.
    /// </summary>
    private static bool _leido;

    /// <summary>
    /// Highest time returned so far; MinValue until loaded.
    /// </summary>
    private static DateTime _visto = global::System.DateTime.MinValue;

    /// <summary>
    /// Time last written to storage, used to allow at most one write per ten minutes of advance.
    /// </summary>
    private static DateTime _guardado = global::System.DateTime.MinValue;

    private static readonly global::System.Object _candado = new global::System.Object();

    /// <summary>
    /// File path under LocalApplicationData built from the u() folder and the aJk() file name.
    /// </summary>
    private static string Archivo => global::System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), global::Resources.Messages.u(), global::Resources.Messages.aJk());

    public static DateTime GetTrustedUtcNow()
    {
        lock (global::App.Icons.TrustedClock._candado)
        {
            if (!global::App.Icons.TrustedClock._leido)
            {
                global::App.Icons.TrustedClock._visto = global::App.Icons.TrustedClock.ReadStored();
                global::App.Icons.TrustedClock._guardado = global::App.Icons.TrustedClock._visto;
                global::App.Icons.TrustedClock._leido = true;
            }
            // If storage holds 12:00 and the system clock reads 11:00, _visto stays 12:00 and that
            // is returned, so setting the computer clock back cannot make the result earlier.
            global::System.DateTime uTCNow = global::System.DateTime.UtcNow;
            if (uTCNow > global::App.Icons.TrustedClock._visto)
            {
                global::App.Icons.TrustedClock._visto = uTCNow;
            }
            // With 12:00 saved and the clock at 12:15, the 15-minute gap exceeds ten minutes, so
            // 12:15 is written and becomes the saved time. At 12:05, nothing would be written.
            if (global::App.Icons.TrustedClock._visto - global::App.Icons.TrustedClock._guardado > global::System.TimeSpan.FromMinutes(10.0))
            {
                global::App.Icons.TrustedClock.WriteStored(global::App.Icons.TrustedClock._visto);
                global::App.Icons.TrustedClock._guardado = global::App.Icons.TrustedClock._visto;
            }
            return global::App.Icons.TrustedClock._visto;
        }
    }

    /// <summary>
    /// Sets the clock to valor even when it is earlier than the current high-water mark, and writes
    /// it at once. Setting _leido keeps a later first read from overwriting it with the stored
    /// value.
    /// </summary>
    public static void RecordUtcNow(DateTime valor)
    {
        lock (global::App.Icons.TrustedClock._candado)
        {
            global::App.Icons.TrustedClock._leido = true;
            global::App.Icons.TrustedClock._visto = valor;
            global::App.Icons.TrustedClock.WriteStored(global::App.Icons.TrustedClock._visto);
            global::App.Icons.TrustedClock._guardado = global::App.Icons.TrustedClock._visto;
        }
    }

    /// <summary>
    /// Reads both stores and returns the later. If both fail, each yields MinValue, so the system
    /// clock wins in GetTrustedUtcNow.
    /// </summary>
    private static DateTime ReadStored()
    {
        DateTime dateTime = global::App.Icons.TrustedClock.ParseStored(delegate
        {
            global::Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(global::Resources.Messages.aJL());
            try
            {
                return registryKey?.GetValue(global::Resources.Messages.aJl()) as string;
            }
            finally
            {
                if (registryKey != null)
                {
                    ((System.IDisposable)registryKey).Dispose();
                }
            }
        });
        DateTime dateTime2 = global::App.Icons.TrustedClock.ParseStored(() => global::System.IO.File.Exists(Archivo) ? global::System.IO.File.ReadAllText(Archivo) : null);
        if (!(dateTime > dateTime2))
        {
            return dateTime2;
        }
        return dateTime;
    }

    /// <summary>
    /// Runs the reader, unprotects the trimmed text, and accepts it only as a tick count strictly
    /// between zero and DateTime.MaxValue.Ticks. Missing text, a bad number or any exception gives
    /// MinValue.
    /// </summary>
    private static DateTime ParseStored(global::System.Func<string> leer)
    {
        try
        {
            string text = leer();
            if (string.IsNullOrWhiteSpace(text))
            {
                return global::System.DateTime.MinValue;
            }
            if (long.TryParse(global::App.Icons.DpapiProtector.Unprotect(text.Trim()), out var result) && result > 0 && result < global::System.DateTime.MaxValue.Ticks)
            {
                return new global::System.DateTime(result, global::System.DateTimeKind.Utc);
            }
            return global::System.DateTime.MinValue;
        }
        catch (global::System.Exception)
        {
            return global::System.DateTime.MinValue;
        }
    }

    /// <summary>
    /// Stores the tick count as text after DpapiProtector.Protect, and writes nothing if that
    /// throws. The registry and file writes sit in separate try blocks, so one failing does not
    /// stop the other.
    /// </summary>
    private static void WriteStored(DateTime valor)
    {
        string value;
        try
        {
            value = global::App.Icons.DpapiProtector.Protect(valor.Ticks.ToString());
        }
        catch (global::System.Exception)
        {
            return;
        }
        try
        {
            global::Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(global::Resources.Messages.aJL());
            try
            {
                registryKey?.SetValue(global::Resources.Messages.aJl(), value);
            }
            finally
            {
                if (registryKey != null)
                {
                    ((global::System.IDisposable)registryKey).Dispose();
                }
            }
        }
        catch (global::System.Exception)
        {
        }
        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories.
            global::System.IO.Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(Archivo));
            global::System.IO.File.WriteAllText(Archivo, value);
        }
        catch (global::System.Exception)
        {
        }
    }
}
