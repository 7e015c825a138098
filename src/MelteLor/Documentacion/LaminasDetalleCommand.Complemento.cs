using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Documentacion
{
    public partial class LaminasDetalleCommand
    {
        /// <summary>The model's pieces that fall into one of the groups (see Grupo).</summary>
        private static IEnumerable<Element> PiezasDelModelo(Document doc)
            => new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => Grupo(e).HasValue);

        /// <summary>Sets the view's scale, then names it as Nombrar does.</summary>
        private static void Nombrar(View v, int escala, string x)
        {
            v.Scale = escala;
            Nombrar(v, x);
        }
    }
}
