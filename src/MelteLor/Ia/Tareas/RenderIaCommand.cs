/*
 * Exports the active Revit view to a PNG, then opens a task window where the user picks a style, a
 * quality tier and optional guidance. Generation runs only when the window calls the local
 * callback. That callback reads the controls at that moment, saves the returned bytes next to the
 * model, and records the saved path in a captured variable. Ejecutar reports success only when the
 * window was confirmed and that path was set, then previews the saved file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Ia.Nube;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelteLor.Ia.Tareas;

/// <summary>
/// Render IA: genera una imagen fotorrealista a partir de la vista activa.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class RenderIaCommand : ComandoSeguro
{
    // Catálogo de estilos: nombre visible + instrucciones de estilo.
    private static readonly (string Nombre, string Estilo)[] Estilos = new[]
    {
        ("Natural luminoso",
         "daylight, soft diffused lighting, subtle warm tones, neutral materials, clear blue sky with thin clouds, clean minimal staging, contemporary residential design studio photography, shallow depth of field"),
        ("Dramático",
         "dramatic side-lit natural light, long soft shadows, one warm accent light source, elegant muted palette, architectural photography, cinematic composition"),
        ("Cinematográfico",
         "cinematic photograph, 35mm film look, golden hour warmth with soft teal shadows, dramatic clouds, strong contrast, subtle natural film grain"),
        ("Minimalista",
         "extreme minimalism, pure white walls and ceiling, soft overcast diffuse light, almost no shadows, single accent color, editorial photography"),
        ("Noche",
         "dusk blue hour, warm interior lighting glowing through windows, deep blue sky, soft reflections on outdoor pavement, moody ambient glow"),
        ("Arcadia Atelier",
         "signature design language, warm earthy palette, boucle and natural fabrics, fluted walnut millwork, soft caramel and terracotta accents, biophilic greenery"),
    };

    /// <summary>
    /// Returns Cancelled when the license check fails or the view has no pixels to export. Returns
    /// Failed, with the reason in message, when no document is open or the export throws.
    /// </summary>
    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

        UIDocument uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc is null)
        {
            message = "Abra un proyecto para renderizar con IA.";
            return Result.Failed;
        }

        Document revitDocumento = uidoc.Document;
        View vistaActiva = revitDocumento.ActiveView;
        // Tablas y planos de hoja no tienen píxeles que exportar → aviso claro.
        if (vistaActiva is ViewSchedule || vistaActiva is ViewSheet || vistaActiva.ViewType == ViewType.DrawingSheet)
        {
            TaskDialog.Show("Arcadia · Render IA", "Active una vista 3D, plano, sección o alzado para renderizar con IA.");
            return Result.Cancelled;
        }

        Adjunto imagenRender;
        try
        {
            imagenRender = ExportViewImage(revitDocumento, vistaActiva);
        }
        catch (Exception ex)
        {
            message = "No se pudo exportar la vista: " + ex.Message;
            return Result.Failed;
        }

        // The folder path is worked out here but only created once a render is saved, so
        // cancelling leaves no empty folder behind.
        string carpeta = GetOutputFolder(revitDocumento);
        // Stays null until GenerateImageAsync writes a file; the closure assigns it, and Ejecutar
        // later uses it to tell a saved render from a cancelled run.
        string? guardado = null;

        System.Windows.Controls.ComboBox estilo = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 4, 0, 8) };
        foreach ((string Nombre, string Estilo) e in Estilos)
            estilo.Items.Add(e.Nombre);
        // Item order must match Estilos, because the selected index is used to look up the style
        // text.
        estilo.SelectedIndex = 0;

        System.Windows.Controls.ComboBox calidad = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 4, 0, 8) };
        // Index 0 is 2K Plus and index 1 is 4K Premium; every later check treats SelectedIndex ==
        // 1 as premium.
        calidad.Items.Add(string.Format("{0}K Plus", 2));
        calidad.Items.Add(string.Format("{0}K Premium", 4));
        calidad.SelectedIndex = 0;

        System.Windows.Controls.TextBox extra = new System.Windows.Controls.TextBox
        {
            Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, MinHeight = 44, AcceptsReturn = true
        };

        // Reads style, quality and guidance when generation is triggered, not when the controls
        // were built.
        async Task<string?> GenerateImageAsync(Adjunto archivo, CancellationToken ct)
        {
            bool premium = calidad.SelectedIndex == 1;
            int cualidad = premium ? 4 : 2;
            // Math.Max turns a SelectedIndex of -1, which means nothing is selected, into the
            // first style.
            string indicacion = Indicacion(Estilos[Math.Max(0, estilo.SelectedIndex)].Estilo, extra.Text);
            Adjunto resultado = await ClienteIa.ImagenConGemini("Render IA", cualidad, indicacion, archivo, premium ? "4K Premium" : "2K Plus", ct);

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(carpeta);
            string ext = resultado.Mime == "image/png" ? ".png" : ".jpg";
            // The timestamp is local time to the second; for example, a PNG saved at 14:05:09 ends
            // in _140509.png.
            guardado = Path.Combine(carpeta, string.Format("Nova_Render_{0:yyyyMMdd_HHmmss}{1}", DateTime.Now, ext));
            File.WriteAllBytes(guardado, resultado.Datos);
            return null;
        }

        // The initial 2 matches the default Plus selection; the handler below keeps it in step
        // when the tier changes, sending 4 for Premium.
        VentanaTareaIa ventana = new VentanaTareaIa(
            "Arcadia · Render IA", "Genera una imagen fotorrealista a partir de la vista activa.", 2, false,
            GenerateImageAsync, "Generar render");
        calidad.SelectionChanged += (_, _) => ventana.CambiarCosto(calidad.SelectedIndex == 1 ? 4 : 2);

        ventana.Extras.Children.Add(Etiqueta("Estilo"));
        ventana.Extras.Children.Add(estilo);
        ventana.Extras.Children.Add(Etiqueta("Calidad"));
        ventana.Extras.Children.Add(calidad);
        ventana.Extras.Children.Add(Etiqueta("Indicaciones adicionales (opcional)"));
        ventana.Extras.Children.Add(extra);
        ventana.Precargar(imagenRender);

        // If Mostrar returns false, or guardado is still null because no file was written, the
        // command ends as Cancelled rather than Failed.
        if (!ventana.Mostrar(commandData.Application.MainWindowHandle) || guardado is null) return Result.Cancelled;

        MostrarResultado(commandData.Application.MainWindowHandle, guardado);
        return Result.Succeeded;
    }

    /// <summary>Indicación: el estilo del catálogo + lo que pidió el usuario.</summary>
    private static string Indicacion(string estilo, string extra)
    {
        // Builds one English prompt: fixed rules that keep geometry and camera unchanged, then the
        // style text, then the closing line. The user's guidance goes between the style text and
        // the closing line, trimmed, and only when it is not blank; for example, "  warmer wood "
        // adds "Additional guidance: warmer wood. ".
        return "Edit the attached SketchUp screenshot of our design model." +
            " Preserve the original viewpoint, composition, camera angle, field of view, and exact proportions. " +
            "Preserve existing walls, ceilings, floors, windows, doors, furniture, plants, fixtures, furnishings, and the objects already present in the view. " +
            "Do not rearrange, relocate, resize, remove, duplicate, or invent any element; keep the model authentic to the screenshot. " +
            "Replace the simple sketch materials and fabric textures with high-end realistic finishes: crisp PBR wall and ceiling surfaces, natural fabric drapery, " +
            "polished floors with real material depth and subtle imperfections. Add realistic contact shadows, soft reflections, and material texture detail. " +
            "Visual style: " + estilo + ". " +
            (string.IsNullOrWhiteSpace(extra) ? "" : "Additional guidance: " + extra.Trim() + ". ") +
            "Keep perspective, materials, colors, and composition realistic; professional Arcadia Atelier interior-design visualization.";
    }

    private static TextBlock Etiqueta(string texto) => new TextBlock { Text = texto, Margin = new Thickness(0, 6, 0, 0) };

    // ── Exportar la vista activa a imagen ───────────────────────

    internal static Adjunto ExportViewImage(Document doc, View vista)
    {
        // Each export gets its own folder, so the lookup below can only find this export's output
        // and never a leftover file.
        string tmpDir = Path.Combine(Path.GetTempPath(), "nova-render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmpDir);

        // With a horizontal fit, PixelSize 1600 sets the image width, and FitToPage frames the
        // whole view. PNG is chosen for both hidden-line/wireframe views and shaded views.
        ImageExportOptions opts = new ImageExportOptions
        {
            ExportRange = ExportRange.CurrentView,
            ZoomType = ZoomFitType.FitToPage,     // la vista completa, enmarcada
            PixelSize = 1600,
            ImageResolution = ImageResolution.DPI_150,
            FitDirection = FitDirectionType.Horizontal,
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            FilePath = Path.Combine(tmpDir, "vista")
        };

        // ExportImage returns nothing, so the written file has to be found by listing the folder.
        doc.ExportImage(opts);

        // Revit puede añadir sufijo y extensión; tomamos el archivo exportado real.
        string? exportado = Directory.GetFiles(tmpDir, "*.png").FirstOrDefault() ?? Directory.GetFiles(tmpDir).FirstOrDefault();
        // This exception reaches the catch in Ejecutar, which reports it as a failed export.
        if (exportado is null) throw new InvalidOperationException("Revit no generó ninguna imagen.");

        return ImagenUtil.DesdeArchivo(exportado);
    }

    /// <summary>
    /// Puts renders in a folder next to the saved model, named after the model; for example,
    /// C:\Proyectos\Casa.rvt gives C:\Proyectos\Casa_render_nova. An unsaved model has an empty
    /// PathName, so it uses Pictures\Modelo_render_nova instead.
    /// </summary>
    internal static string GetOutputFolder(Document doc)
    {
        string carpeta;
        if (!string.IsNullOrEmpty(doc.PathName))
        {
            carpeta = Path.GetDirectoryName(doc.PathName) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }
        else
        {
            carpeta = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }
        string modelo = string.IsNullOrEmpty(doc.PathName) ? "Modelo" : Path.GetFileNameWithoutExtension(doc.PathName);
        return Path.Combine(carpeta, modelo + "_render_nova");
    }

    /// <summary>Muestra la imagen resultante en una ventana propia.</summary>
    private static void MostrarResultado(IntPtr owner, string ruta)
    {
        // Modal preview with a button row docked at the bottom and the image filling the rest,
        // scaled uniformly.
        Window ventana = new Window
        {
            Title = "Arcadia IA · Render — " + Path.GetFileName(ruta),
            Width = 1100, Height = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        Formulario.ApplyTheme(ventana);
        // The owner is a Win32 handle, so it must be set through WindowInteropHelper; that is what
        // lets CenterOwner center this window over Revit.
        WindowInteropHelper interop = new WindowInteropHelper(ventana) { Owner = owner };

        DockPanel panel = new DockPanel { Margin = new Thickness(12) };
        StackPanel botones = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        DockPanel.SetDock(botones, Dock.Bottom);
        Button abrir = new Button { Content = "Abrir en visor", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
        Formulario.ApplyStyle(abrir, ventana, "Abrir la imagen en el visor de imágenes de Windows.");
        abrir.Click += (_, _) =>
        {
            // The shell opens the file in the default app for its extension; any failure is
            // ignored and the preview stays open.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
            catch { /* el archivo queda en disco aunque no se abra */ }
        };
        Button cerrar = new Button { Content = "Cerrar", MinWidth = 90, IsCancel = true };
        Formulario.ApplyStyle(cerrar, ventana, "Cerrar esta ventana; la imagen queda en la carpeta elegida.");
        botones.Children.Add(abrir);
        botones.Children.Add(cerrar);
        panel.Children.Add(botones);

        panel.Children.Add(new System.Windows.Controls.Image { Source = ImagenUtil.Vista(File.ReadAllBytes(ruta)), Stretch = System.Windows.Media.Stretch.Uniform });
        ventana.Content = panel;
        // ShowDialog blocks, so Ejecutar returns Succeeded only after the preview is closed.
        ventana.ShowDialog();
    }
}
