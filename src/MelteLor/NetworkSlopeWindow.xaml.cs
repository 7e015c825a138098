/*
 * Code-behind of the slope dialog. It binds to the view model, makes the Revit main window its
 * owner when a handle is given, and closes when the view model raises CloseRequested, passing that
 * flag on as DialogResult. On Closed it detaches its handler, so the view model no longer points
 * at the closed window.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace MelteLor;

public partial class NetworkSlopeWindow : Window
{
    private readonly NetworkSlopeViewModel _viewModel;

    public NetworkSlopeWindow(NetworkSlopeViewModel viewModel, IntPtr revitHandle)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;

        // Idioma de la interfaz = cultura actual.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(
            System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);

        // A zero handle means no owner is set. With an owner, the dialog stays above Revit and
        // minimises with it.
        if (revitHandle != IntPtr.Zero)
            new WindowInteropHelper(this) { Owner = revitHandle };

        EditCommit.Attach(this);

        // El cierre lo pide el ViewModel con el resultado del diálogo.
        _viewModel.CloseRequested += OnCloseRequested;
        // Se desuscribe al cerrarse, también por la X o Alt+F4.
        Closed += OnClosed;
    }

    /// <param name="apply"><c>true</c> si hay que aplicar los parámetros;
    /// <c>false</c> si se cancela.</param>
    private void OnCloseRequested(bool apply)
    {
        // `DialogResult =` exige que la ventana se haya mostrado con
        // ShowDialog(); el guard lo evita si se cierra de cualquier otro modo.
        try { DialogResult = apply; }
        catch (InvalidOperationException) { /* ventana sin modalidad */ }
        // Close also covers a window that is not modal, where setting DialogResult threw.
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
        => _viewModel.CloseRequested -= OnCloseRequested;
}
