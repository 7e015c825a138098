// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A circuit: the elements it holds and the panel it is fed from.</summary>
    public class ElectricalSystem : MEPSystem
    {
        private readonly List<Element> _elementos = new();
        public ElectricalSystemType SystemType { get; private set; }
        public FamilyInstance BaseEquipment { get; private set; }
        public string CircuitNumber { get; set; } = "";
        public double Length { get; set; }
        public ElementSet Elements { get { var s = new ElementSet(); foreach (var e in _elementos) s.Insert(e); return s; } }

        public static ElectricalSystem Create(Document document, IList<ElementId> electricalComponents, ElectricalSystemType electricalSystemType)
        {
            var sistema = document.Add(new ElectricalSystem { SystemType = electricalSystemType });
            sistema.AddParameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME, "");
            foreach (var id in electricalComponents) sistema.Agregar(document.GetElement(id) as FamilyInstance);
            return sistema;
        }

        public bool AddToCircuit(ElementSet components)
        {
            foreach (Element e in components) Agregar(e as FamilyInstance);
            return true;
        }

        public void RemoveFromCircuit(ElementSet components)
        {
            foreach (Element e in components) { _elementos.Remove(e); (e as FamilyInstance)?.MEPModel?.Sistemas.Remove(this); }
        }

        public void SelectPanel(FamilyInstance panel)
        {
            if (panel?.MEPModel is not ElectricalEquipment eq) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a panel.");
            BaseEquipment = panel;
            eq.Asignados.Add(this);
            // The circuit number here is the count of circuits assigned to the panel, unlike
            // Revit, which numbers circuits by the panel slots they occupy.
            CircuitNumber = eq.Asignados.Count.ToString();
        }

        private void Agregar(FamilyInstance fi)
        {
            if (fi == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be added to the circuit.");
            if (_elementos.Contains(fi)) return;
            _elementos.Add(fi);
            fi.MEPModel ??= new MEPModel();
            fi.MEPModel.Sistemas.Add(this);
        }
        public string LoadName { get; set; } = "";
    }
}
