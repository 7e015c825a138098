// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; }
        /// <summary>Stand-in only: the circuits the element is in, and (for a panel) the circuits fed from it.</summary>
        internal List<Electrical.ElectricalSystem> Sistemas { get; } = new();
        internal List<Electrical.ElectricalSystem> Asignados { get; } = new();
        public ISet<Electrical.ElectricalSystem> GetElectricalSystems() => new HashSet<Electrical.ElectricalSystem>(Sistemas.Concat(Asignados));
        public ISet<Electrical.ElectricalSystem> GetAssignedElectricalSystems() => new HashSet<Electrical.ElectricalSystem>(Asignados);
    }
}
