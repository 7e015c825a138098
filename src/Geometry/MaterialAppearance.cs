/*
 * Gives a material lacking an appearance asset one: an existing asset with the material's name, or
 * else a copy, renamed, of the asset of another material whose name contains any hint.
 */
using Autodesk.Revit.DB;using Autodesk.Revit.UI;using System;using System.Collections.Generic;using System.Linq;
namespace Geometry{internal static class MaterialAppearance{public static void ApplyAppearance(Document doc,Material material,params string[] pistas){
if(material.AppearanceAssetId!=ElementId.InvalidElementId)return;string nombre=material.Name;
AppearanceAssetElement aspecto=new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().FirstOrDefault(c=>c.Name==nombre);
if(aspecto==null){Material m=new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().
Where(c=>c.Id!=material.Id&&c.AppearanceAssetId!=ElementId.InvalidElementId).
FirstOrDefault(c=>pistas.Any(p=>c.Name.IndexOf(p,StringComparison.OrdinalIgnoreCase)>=0));
AppearanceAssetElement alt=m==null?null:doc.GetElement(m.AppearanceAssetId)as AppearanceAssetElement;
// No match, an empty hint list or a failed copy leaves the material unchanged.
if(alt==null)return;try{aspecto=alt.Duplicate(nombre);}catch(Exception){return;}}
material.AppearanceAssetId=aspecto.Id;}}}
