/*
 * Code-behind for the anchorage leg panel; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelteLor;

/// <summary>
/// Bottom and top leg settings of the PLACA end anchorage.
/// </summary>
public partial class PlacaAnchoragePanel : UserControl
{
    public PlacaAnchoragePanel()
    {
        InitializeComponent();
    }
}
