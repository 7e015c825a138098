/*
 * Finds the Blender executable that PresentacionRealistaCommand starts: the newest install under
 * Program Files, or a path the user picks.
 */
using System;
using System.IO;
using System.Linq;

namespace MelteLor.Render;

/// <summary>Ubica blender.exe para la presentación realista.</summary>
internal static class RevitLocator
{
    /// <summary>El blender.exe más reciente bajo Program Files\Blender Foundation, o null.</summary>
    public static string? ResolveInstallPath()
    {
        string raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Blender Foundation");
        return Directory.Exists(raiz) ? Directory.GetFiles(raiz, "blender.exe", SearchOption.AllDirectories).OrderByDescending(f => f).FirstOrDefault() : null;
    }

    /// <summary>Pide al usuario el blender.exe; null si cancela.</summary>
    public static string? PromptForPath()
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog { Title = "Ubica blender.exe", Filter = "blender.exe|blender.exe" };
        return dialogo.ShowDialog() == true ? dialogo.FileName : null;
    }
}
