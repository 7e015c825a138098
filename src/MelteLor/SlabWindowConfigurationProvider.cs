/*
 * Pairs a view model over the floors with a modal window owned by the host handle, and reads the
 * definition from that same view model only after the dialog is confirmed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelteLor;

namespace MelteLor
{
    public sealed class SlabWindowConfigurationProvider : ISlabConfigurationProvider
    {
        private readonly IntPtr _ownerHandle;

        public SlabWindowConfigurationProvider(IntPtr ownerHandle)
        {
            _ownerHandle = ownerHandle;
        }

        public bool TryGetDefinition(Document doc, Floor floor, out SlabRebarDefinition definition)
        {
            // Wraps the single floor in a one-element array so both overloads share one dialog
            // path.
            return TryGetDefinition(doc, new[] { floor }, out definition);
        }

        public bool TryGetDefinition(Document doc, IReadOnlyList<Floor> floors, out SlabRebarDefinition definition)
        {
            definition = null;

            var vm = new SlabGeneratorViewModel(doc, floors);
            var window = new SlabGeneratorWindow(vm, _ownerHandle);
            // A null or false dialog result counts as a cancel and leaves the definition null.
            if (!(window.ShowDialog() ?? false))
                return false;

            definition = vm.BuildDefinition();
            return true;
        }
    }
}
