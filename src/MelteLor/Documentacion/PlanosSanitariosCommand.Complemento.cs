using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Documentacion
{
    public partial class PlanosSanitariosCommand
    {
        /// <summary>Categories an isometric of the sanitary network keeps visible.</summary>
        private static readonly BuiltInCategory[] CategoriasIso =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PlumbingFixtures,
        };

        /// <summary>
        /// Leaves only the piping in a new isometric: every other model category is hidden. A
        /// category the view refuses to hide is left as it is.
        /// </summary>
        private static void PrepararIso(Document doc, View3D vista)
        {
            var visibles = CategoriasIso.Select(c => (long)c).ToHashSet();
            foreach (Category c in doc.Settings.Categories)
            {
                if (c == null || c.CategoryType != CategoryType.Model || visibles.Contains(c.Id.Value)) continue;
                try { if (vista.CanCategoryBeHidden(c.Id)) vista.SetCategoryHidden(c.Id, true); }
                catch (Exception) { }
            }
        }
    }
}
