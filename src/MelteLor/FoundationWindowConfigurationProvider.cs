/*
 * Turns one session in the modal window into either a definition or nothing. TryGetDefinition
 * blocks on ShowDialog and reads the final state from the same view model only when the dialog
 * returns true.
 */
using System;
using System.Collections.Generic;
namespace MelteLor
{
    /// <summary>
    /// WPF implementation of the configuration seam: builds the ViewModel and shows the modal window
    /// with the Revit main window as owner.
    /// </summary>
    public sealed class FoundationWindowConfigurationProvider : IFoundationConfigurationProvider
    {
        private readonly IntPtr _ownerHandle;

        public FoundationWindowConfigurationProvider(IntPtr ownerHandle)
        {
            _ownerHandle = ownerHandle;
        }

        /// <summary>
        /// A null document or an empty foundation list makes the view model throw before any window
        /// opens.
        /// </summary>
        public bool TryGetDefinition(Autodesk.Revit.DB.Document doc, IReadOnlyList<FoundationGeometry> foundations, out FoundationRebarDefinition definition)
        {
            definition = null;
            var viewModel = new FoundationGeneratorViewModel(doc, foundations);
            var window = new FoundationGeneratorWindow(viewModel, _ownerHandle);

            bool? result = window.ShowDialog();
            // Cancel, closing the window and a null result all return false and leave definition
            // null.
            if (result != true)
                return false;

            definition = viewModel.BuildDefinition();
            return true;
        }
    }
}
