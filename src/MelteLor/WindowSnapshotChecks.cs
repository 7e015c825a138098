/*
 * Renders the pillar and placa reinforcement windows off-screen into PNG files and returns a text
 * report of each sketch's state. Run reads the elements, builds one view model and window per
 * kind, and calls Snap once per state with an action that changes the view model. Snap shows the
 * window far off-screen on first use, applies the change, drains layout and dispatcher work, then
 * renders the window content to a bitmap. Each snap keeps the state left by the previous one, so
 * the order of calls matters.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>
/// Comprobaciones de los bocetos en las ventanas reales: genera las ventanas ocultas
/// con el boceto cargado, las fuerza a renderizar en un mapa de bits y lo vuelca como
/// PNG, y anota los textos que muestran.
/// </summary>
public static class WindowSnapshotChecks
{
    public static string Run(Document doc, long pillarId, long[] placaIds, string outputDirectory)
    {
        var report = new StringBuilder();
        // Creates the folder if it is missing; File.Create in Snap overwrites existing PNGs with
        // the same names.
        Directory.CreateDirectory(outputDirectory);

        // An element that is not a FamilyInstance, or whose read fails, yields one failure line
        // and no images.
        if (doc.GetElement(new ElementId(pillarId)) is FamilyInstance pillar
            && ColumnGeometryReader.TryRead(pillar, 4.0, out var column, out var error))
        {
            var vm = new RebarGeneratorViewModel(doc, new[] { column });
            var window = new RebarGeneratorWindow(vm, IntPtr.Zero);

            // Sin boceto (reconstrucción automática) y con el boceto con sus soportes.
            Snap(window, () => vm.UseSketch = false,
                 Path.Combine(outputDirectory, "pilar-sin-boceto.png"));
            Snap(window, () => vm.UseSketch = true,
                 Path.Combine(outputDirectory, "pilar-con-boceto.png"));
            // Relies on the previous snap having left UseSketch true; without a sketch nothing
            // changes and the image repeats the previous state.
            Snap(window, () => { if (vm.Sketch != null) vm.Sketch.Mode = SketchMode.DrawTie; },
                 Path.Combine(outputDirectory, "pilar-modo-dibujo-estribo.png"));

            // Written after all three snaps, so it describes the sketch in drawing-tie mode.
            report.AppendLine($"Pilar {pillarId}: {Describe(vm.Sketch)}");
            window.Close();
        }
        else
        {
            report.AppendLine($"Pilar {pillarId}: no se pudo analizar.");
        }

        // Failing placas are reported here at once, so their lines come before those of the placas
        // that were read.
        var placas = new System.Collections.Generic.List<PlacaGeometry>();
        foreach (var id in placaIds)
        {
            if (doc.GetElement(new ElementId(id)) is FamilyInstance placa
                && PlacaSectionReader.TryRead(placa, 4.0, out var section, out var placaError))
            {
                placas.Add(section);
            }
            else
            {
                report.AppendLine($"Placa {id}: no se pudo analizar.");
            }
        }

        // One window serves every placa that was read; selecting each in turn replaces the sketch
        // shown.
        if (placas.Count > 0)
        {
            var vm = new PlacaGeneratorViewModel(doc, placas);
            var window = new PlacaGeneratorWindow(vm, IntPtr.Zero);
            foreach (var placa in placas)
            {
                var prefix = "placa-" + placa.ElementId.Value;
                Snap(window, () => vm.Selected = placa,
                     Path.Combine(outputDirectory, prefix + "-sin-boceto.png"));
                // Acts on the sketch of the placa that the previous snap just selected.
                Snap(window, () => { if (vm.Sketch != null) vm.Sketch.Mode = SketchMode.DrawTie; },
                     Path.Combine(outputDirectory, prefix + "-con-boceto.png"));
                report.AppendLine($"Placa {placa.ElementId.Value} ({placa.Name}): {Describe(vm.Sketch)}; {vm.StatusMessage}");
            }
            window.Close();
        }

        return report.ToString();
    }

    /// <summary>
    /// Joins four parts with ' · ': the summary, the problems label or 'correcto', the hook summary
    /// or its empty-case text, and the perimeter tie state, which is its hint when the command
    /// cannot run.
    /// </summary>
    private static string Describe(SectionSketchViewModel sketch) => sketch == null
        ? "sin boceto"
        : sketch.Summary
            + " · " + (sketch.HasProblems ? sketch.ProblemsLabel : "correcto")
            + " · " + (sketch.HookSummary.Length == 0 ? "sin ganchos en cabeza/pie" : sketch.HookSummary)
            + " · refuerzo de perímetro: " + (sketch.PerimeterTieCommand.CanExecute(null)
                ? "se puede generar" : sketch.PerimeterTieHint);

    /// <summary>Muestra la ventana fuera de pantalla, aplica el cambio, compone,
    /// renderiza y guarda el PNG.</summary>
    private static void Snap(Window window, Action apply, string path)
    {
        // Only the first snap of a window shows it; later snaps reuse the visible window and its
        // position.
        if (!window.IsVisible)
        {
            // Se posiciona fuera de pantalla y no se activa.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Far outside any screen, so the window is laid out and rendered without appearing or
            // taking focus.
            window.Left = -32000;
            window.Top = -32000;
            window.ShowInTaskbar = false;
            window.ShowActivated = false;
            window.Show();
        }

        apply();
        PumpLayout(window);

        var root = window.Content as FrameworkElement;
        if (root == null) return;

        // Ceiling keeps fractional sizes from cutting off the last pixel; at 96 dpi one
        // device-independent unit is one pixel.
        var width = (int)Math.Ceiling(root.ActualWidth);
        var height = (int)Math.Ceiling(root.ActualHeight);
        // Max(1, …) keeps the bitmap size positive when the content has no size yet.
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, width), Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }
    }

    private static void PumpLayout(Window window)
    {
        window.UpdateLayout();
        // An empty Background-priority invoke returns only after queued higher-priority work, such
        // as binding and rendering, has run; the second round covers layout changes caused by the
        // first.
        window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        window.UpdateLayout();
        window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
    }
}
