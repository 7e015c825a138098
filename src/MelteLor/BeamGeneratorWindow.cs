/*
 * Shows the beam reinforcement dialog over Revit and returns a definition from it.
 * BeamWindowConfigurationProvider builds a BeamGeneratorViewModel for the document and beam chains
 * and opens the window modally. Only on an accepted result does it ask the view model to build the
 * definition. The view model ends the dialog by raising CloseRequested with its accept flag.
 */
using System;
using System.Globalization;
using System.Windows;
using MelteLor.Ia.Nube;

namespace MelteLor
{
    public partial class BeamGeneratorWindow : Window
    {
        private readonly BeamGeneratorViewModel _viewModel;

        public BeamGeneratorWindow(BeamGeneratorViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
            // Parenting to the Revit window keeps the dialog above it; a zero handle leaves the
            // window unowned.
            if (revitHandle != IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                helper.Owner = revitHandle;
            }
            EditCommit.Attach(this);
            _viewModel.CloseRequested += Close;
            // Unsubscribing on Closed stops the view model's event from keeping this window
            // referenced after it has closed.
            Closed += (_, _) => _viewModel.CloseRequested -= Close;
        }

        private void IaBoton_Click(object sender, RoutedEventArgs e)
        {
            var ia = new MelteLor.Ia.Nube.VentanaTareaIa(
                "Contar vigas con IA", "Viga", 20, true,
                (adj, ct) => VigaIa.Ejecutar(_viewModel, adj, ct), "Detecta puentes y vanos a diferente altura sin tocar el modelo");
            ia.CostoPorUso(8, 20);
            ia.Mostrar(this);
        }

        private void Close(bool accepted)
        {
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog; that case is ignored and the window is still closed.
            try
            {
                DialogResult = accepted;
            }
            catch (InvalidOperationException)
            {
            }
            Close();
        }
    }

    public sealed class BeamWindowConfigurationProvider : IBeamConfigurationProvider
    {
        private readonly IntPtr _ownerHandle;

        public BeamWindowConfigurationProvider(IntPtr ownerHandle)
        {
            _ownerHandle = ownerHandle;
        }

        public bool TryGetDefinition(Autodesk.Revit.DB.Document doc, System.Collections.Generic.IReadOnlyList<BeamChain> chains, out BeamRebarDefinition definition)
        {
            definition = null;
            var viewModel = new BeamGeneratorViewModel(doc, chains);
            var window = new BeamGeneratorWindow(viewModel, _ownerHandle);
            var result = window.ShowDialog();
            // A null result counts as a cancel, the same as false.
            if (result != true)
            {
                return false;
            }
            definition = viewModel.BuildDefinition();
            return true;
        }
    }
}
