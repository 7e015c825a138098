/*
 * Builds the parts of the add-in's WPF dialogs. ConfigureWindow sizes, centres, themes and parents
 * a window on the host's window handle. The Create* helpers return headings, body text, combo
 * boxes, notice boxes and buttons, taking their brushes and styles by key from Formulario through
 * the same window. Static string arrays hold the option texts for the location and height modes,
 * and small helpers format distances and find list indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using MelteLor.Comun;

namespace App.Icons;

internal static class DialogHelper
{
    /// <summary>
    /// An owner of IntPtr.Zero means there is no host window, so the dialog centres on the screen
    /// and stays unparented.
    /// </summary>
    public static void ConfigureWindow(Window window, IntPtr owner, string title, double width, double height)
    {
        window.Title = title; window.Width = width; window.Height = height;
        // Minimum sizes are capped: a width of 900 gives MinWidth 760, while a width of 600 keeps
        // 600 as its own minimum.
        window.MinWidth = Math.Min(width, 760); window.MinHeight = Math.Min(height, 520);
        window.WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner
            : WindowStartupLocation.CenterScreen;
        window.ShowInTaskbar = false;
        Formulario.ApplyTheme(window);
        // The helper writes the native owner handle into the window, so the dialog stays above the
        // host and can centre on it.
        if (owner != IntPtr.Zero) new WindowInteropHelper(window) { Owner = owner };
        window.ShowInTaskbar = true;
        // Tras pintarse se trae al frente y se activa.
        window.ContentRendered += (_, _) =>
        {
            // A minimized window is restored before Activate, so it actually comes to the front
            // once its content has rendered.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        };
    }

    public static TextBlock CreateHeading(Window window, string text) => new()
    {
        Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4),
        Foreground = Formulario.FindBrush(window, "TextoPrincipal")
    };

    /// <summary>
    /// secondary selects the TextoSecundario brush; the size defaults to 12, smaller than the 17
    /// used for headings.
    /// </summary>
    public static TextBlock CreateBodyText(Window window, string text, bool secondary = false, double fontSize = 12) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = fontSize,
        Margin = new Thickness(0, 2, 0, 6), Foreground = Formulario.FindBrush(window, secondary ? "TextoSecundario" : "TextoPrincipal")
    };

    public static TextBlock CreateSubheading(Window window, string text) => new()
    {
        Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4),
        Foreground = Formulario.FindBrush(window, "TextoPrincipal")
    };

    public static ComboBox CreateComboBox(IEnumerable<string> items, int selectedIndex)
    {
        var combo = new ComboBox { Margin = new Thickness(0, 0, 0, 2) };
        // Items are added as plain strings, so SelectedItem is the string itself.
        foreach (var item in items) combo.Items.Add(item);
        // The requested index is clamped: with 3 items, 7 becomes 2 and −5 becomes 0, and an empty
        // list gets −1 (no selection).
        combo.SelectedIndex = combo.Items.Count == 0 ? -1 : Math.Max(0, Math.Min(selectedIndex, combo.Items.Count - 1));
        return combo;
    }

    /// <summary>Recuadro ámbar de aviso, integrado en el formulario.</summary>
    public static Border CreateNoteBox(Window window, string text) => new()
    {
        BorderBrush = Formulario.FindBrush(window, "Aviso"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFB, 0xF3, 0xE4)),
        Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 12, 0, 4),
        Child = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            Foreground = Formulario.FindBrush(window, "Aviso")
        }
    };

    public static Button CreateButton(Window window, string text, bool primary)
    {
        var button = new Button { Content = text };
        // Primary buttons get a minimum width of 120 and the BotonPrimario style; other buttons
        // get 90 and BotonSecundario.
        button.MinWidth = primary ? 120 : 90;
        button.Margin = new Thickness(primary ? 0 : 0, 0, primary ? 0 : 8, 0);
        Formulario.ApplyStyle(button, window, primary ? "BotonPrimario" : "BotonSecundario");
        return button;
    }

    /// <summary>Nombre visible del tipo de terreno.</summary>
    public static string NameOf(ToposolidType type) => type.Name;

    /// <summary>Texto de la lista de ubicaciones del área a modelar (pestaña de mapa).</summary>
    public static readonly string[] TextosUbicacionMapa =
    {
        "En el mismo punto TOPOGRÁFICO Olavarría (interpreta a como si fueran Shared)",
        "Respecto al Punto Base del Proyecto (alejado del origen)",
        "En sus coordenadas Reales UTM (a pesar de que el Punto Base no coincida con a)"
    };

    /// <summary>Texto de la lista de cotas de posición del área a modelar.</summary>
    public static readonly string[] TextosCota =
    {
        "Absoluta: su altitud real en metros sobre el nivel del mar (cota IGN del mapa)",
        "Respecto al nivel seleccionado: la altura relativa del mapa colocada sobre el nivel elegido"
    };

    /// <summary>
    /// Formatea una distancia con unidad: los kilómetros aparecen desde 1000 m.
    /// </summary>
    public static string FormatDistance(double meters) =>
        meters >= 1000 ? (meters / 1000).ToString("N1") + " km" : meters.ToString("N0") + " m";

    /// <summary>
    /// Índice del primer elemento que cumple la condición, o 0 si ninguno la cumple.
    /// </summary>
    public static int IndexOf<T>(IList<T> items, Func<T, bool> predicate)
    {
        for (int i = 0; i < items.Count; i++) if (predicate(items[i])) return i;
        // Returns 0, not −1, when nothing matches, so callers fall back to the first item; an
        // empty list also returns 0.
        return 0;
    }
}
