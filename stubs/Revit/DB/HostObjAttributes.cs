// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _capas;
        /// <summary>A copy: edits reach the type through SetCompoundStructure.</summary>
        public CompoundStructure GetCompoundStructure() => _capas?.Copia();
        public virtual void SetCompoundStructure(CompoundStructure structure) => _capas = structure?.Copia();
        public CompoundStructure CompoundStructure { get => _capas; set => _capas = value; }
        public override ElementType Duplicate(string name) { var t = (HostObjAttributes)base.Duplicate(name); t.CompoundStructure = CompoundStructure; return t; }
        private CompoundStructure _estructura;

        protected override void CopyTypeData(ElementType copy) => ((HostObjAttributes)copy)._estructura = _estructura;
    }
}
