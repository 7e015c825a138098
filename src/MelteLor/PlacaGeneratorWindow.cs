/*
 * Hosts the boundary-zone settings dialog over a view model that it uses as DataContext. The view
 * model ends the dialog by raising CloseRequested with a result, which this window turns into
 * DialogResult before closing. The handler is unhooked once the window has closed.
 */
#nullable disable
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor;

public partial class PlacaGeneratorWindow : Window
{
	private readonly PlacaGeneratorViewModel _viewModel;
    public PlacaGeneratorWindow(PlacaGeneratorViewModel viewModel, IntPtr revitHandle)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException("viewModel");
        base.DataContext = _viewModel;
        // Uses the current culture's language tag, so bound numbers are formatted for the user's
        // culture.
        base.Language = XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
        if (revitHandle != IntPtr.Zero)
        {
            // Owner is set only for a nonzero handle, which keeps the dialog tied to the host
            // window.
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(this);
            windowInteropHelper.Owner = revitHandle;
        }
        EditCommit.Attach(this);
        _viewModel.CloseRequested += OnCloseRequested;
        Closed += OnClosed;
        // Escape asks for confirmation with No as the default, and only Yes runs the cancel
        // command.
        KeyDown += delegate(object _, KeyEventArgs args)
        {
            if (args.Key == Key.Escape)
            {
                args.Handled = true;
                MessageBoxResult messageBoxResult = MessageBox.Show(this, "確認是否要放棄目前的剪力牆加強邊緣元件設定？生成的 Rebar preview 會被移除。", "退出剪力牆 B.2", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    _viewModel.CancelCommand.Execute(null);
                }
            }
        };
    }

    private void OnCloseRequested(bool result)
    {
        try
        {
            // Setting DialogResult throws InvalidOperationException when the window was not shown
            // with ShowDialog. That case is ignored so Close still runs.
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
        }
        Close();
    }

    private void OnClosed(object sender, EventArgs e)
    {
        _viewModel.CloseRequested -= OnCloseRequested;
    }
}
