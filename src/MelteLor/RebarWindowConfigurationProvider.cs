/*
 * Implements IRebarConfigurationProvider by running RebarGeneratorWindow modally over a given
 * owner handle. The definition is built from the view model only after the user confirms the
 * dialog.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Configuration provider that shows RebarGeneratorWindow as a dialog and,
    /// when confirmed, returns the RebarDefinition built by its view model.
    /// </summary>
    public sealed class RebarWindowConfigurationProvider : IRebarConfigurationProvider
    {
        /// <summary>
        /// Stored as given and passed to every window this provider opens.
        /// </summary>
        private readonly IntPtr _ownerHandle;

        public RebarWindowConfigurationProvider(IntPtr ownerHandle)
        {
            _ownerHandle = ownerHandle;
        }

        public bool TryGetDefinition(Document doc, IReadOnlyList<ColumnGeometry> columns, out RebarDefinition? definition)
        {
            definition = null;

            var vm = new RebarGeneratorViewModel(doc, columns);
            var window = new RebarGeneratorWindow(vm, _ownerHandle);
            // ShowDialog returns a nullable bool, so both false and null count as cancel and leave
            // definition null.
            if (window.ShowDialog() != true)
            {
                return false;
            }

            definition = vm.BuildDefinition();
            return true;
        }
    }
}
