/*
 * Keeps at most one Pipe Bar Generator window open at a time and feeds it the curves picked from
 * the ribbon command. A first call creates the window over a new view model and shows it without
 * blocking Revit. Later calls for the same document bring that window forward and adopt the new
 * curves into it. A call from a different document closes the open window and opens a new one. The
 * static field holding the open window is cleared by the window's Closed handler, and the
 * close-then-reopen path depends on that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Icons;

namespace MelteLor;

/// <summary>
/// The Pipe Bar Generator window. Shown modeless from the Revit ribbon command.
/// </summary>
public partial class PipeGeneratorWindow : Window
{
    /// <summary>
    /// The one open window, shared by every ShowFloating call; it is null when no window is open.
    /// </summary>
    private static PipeGeneratorWindow? _open;

    private readonly PipeGeneratorViewModel _viewModel;

    /// <summary>
    /// Opens the window, or — when one is already open — brings it forward and adopts
    /// the new curves into it.
    /// </summary>
    /// <remarks>
    /// Curves from a different document cannot be adopted, so that case recreates the
    /// window bound to them.
    /// </remarks>
    public static void ShowFloating(UIApplication app, IReadOnlyList<CurveElement> lines)
    {
        if (_open != null)
        {
            // The view model stays bound to the document it was created for, so curves from
            // another active document cannot join it.
            if (!_open._viewModel.SourceDocument.Equals(app.ActiveUIDocument.Document))
            {
                // Close() fires Closed, which clears _open; Show() then makes the replacement.
                _open.Close();
                ShowFloating(app, lines);
                return;
            }

            // The curves are adopted after the window is activated, so the existing window keeps
            // its state and simply gains the new picks.
            _open.Activate();
            _open._viewModel.Adopt(lines);
            return;
        }

        _open = new PipeGeneratorWindow(new PipeGeneratorViewModel(app, PumpHolder.Pump, lines),
            app.MainWindowHandle);
        _open.Show();
    }

    private PipeGeneratorWindow(PipeGeneratorViewModel viewModel, IntPtr ownerHandle)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        // Bindings format with the user's culture instead of WPF's en-US default.
        Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);

        // A zero handle means there is no Revit main window to attach to, and the window is shown
        // without an owner.
        if (ownerHandle != IntPtr.Zero)
        {
            // Making the Revit main window the owner keeps this modeless window above it.
            new WindowInteropHelper(this).Owner = ownerHandle;
        }

        EditCommit.Attach(this);
        _viewModel.CloseRequested += Close;
        // Unsubscribing before Dispose stops a later CloseRequested from reaching a closed window.
        // The ReferenceEquals check means a stale window that closes late cannot clear a newer
        // window from _open.
        Closed += (_, _) =>
        {
            _viewModel.CloseRequested -= Close;
            _viewModel.Dispose();
            if (ReferenceEquals(_open, this))
            {
                _open = null;
            }
        };
    }
}
