using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Documentacion
{
    public partial class PlantasInstalacionesCommand
    {
        /// <summary>
        /// Hides in the plan every model category that is neither the trade's own (esp.Categorias)
        /// nor one of the Arquitectura base categories, so the sheet shows the trade over the
        /// building. A category the view refuses to hide is left as it is.
        /// </summary>
        static void OcultarExcluidos(Document doc, View vista, Specialty esp)
        {
            var visibles = esp.Categorias.Concat(Arquitectura).Select(c => (long)c).ToHashSet();
            foreach (Category c in doc.Settings.Categories)
            {
                if (c == null || c.CategoryType != CategoryType.Model || visibles.Contains(c.Id.Value)) continue;
                try { if (vista.CanCategoryBeHidden(c.Id)) vista.SetCategoryHidden(c.Id, true); }
                catch (Exception) { }
            }
        }
    }
}
