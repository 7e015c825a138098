/*
 * Builds a solid extrusion family from a planar outline given in metres, with optional hole loops,
 * and saves it as a family file. CreateFamilyFromContour finds a template through BuscarPlantilla,
 * sketches every loop on the lowest level, and extrudes up to the highest level. It then aligns
 * the top and bottom faces to those levels through BuscarCara and ties the extrusion to a family
 * parameter. The family document is always closed without saving changes, once the copy has been
 * written to disk or a step has failed.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Geometry;

namespace App.Icons
{
    internal static class ExtrusionFamilyBuilder
    {
        /// <summary>
        /// Metres-to-feet factor, because Revit works in feet internally; for example, 2 m becomes
        /// about 6.5617 ft.
        /// </summary>
        private const double PiesPorM = 3.280839895013123;

        /// <summary>Crea una familia de extrusión a partir del contorno (en metros) y la guarda como .rfa en <paramref name="carpeta"/>.</summary>
        public static string CreateFamilyFromContour(Application app, string nombre,
            List<(double x, double y)> contorno, string carpeta,
            List<List<(double x, double y)>>? huecos = null)
        {
            // Only the outer outline is checked for at least three points; hole loops are not
            // checked.
            if (contorno.Count < 3) throw new ArgumentException(Resources.Messages.abT());

            var plantilla = BuscarPlantilla(app) ?? throw new InvalidOperationException(Resources.Messages.abt());
            // Splitting on invalid file-name characters and rejoining removes them, so "Muro:A"
            // becomes "MuroA" before the resource suffix is added.
            var rutaSalida = Path.Combine(carpeta, string.Concat(
                string.Concat(nombre.Split(Path.GetInvalidFileNameChars())).Trim(), Resources.Messages.abU()));

            var doc = app.NewFamilyDocument(plantilla);
            try
            {
                // Niveles ordenados por elevación
                var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(n => n.Elevation).ToList();
                // At least two distinct levels are needed, because the extrusion depth is the
                // elevation difference between the lowest and the highest level.
                if (niveles.Count < 2) throw new InvalidOperationException(Resources.Messages.abu());
                var inferior = niveles[0];
                var superior = niveles[niveles.Count - 1];

                using (var t = new Transaction(doc, Resources.Messages.abV()))
                {
                    t.Start();

                    // Plano del perfil: el de la base (nivel inferior)
                    var plano = SketchPlane.Create(doc, inferior.Id);

                    // Bucle exterior + huecos
                    var bucles = new CurveArrArray();
                    // The outer outline always comes first, and any holes follow; null holes are
                    // treated as an empty list.
                    foreach (var bucle in new[] { contorno }.Concat(huecos ?? new List<List<(double x, double y)>>()))
                    {
                        // Every point is converted to feet and placed at the base level's
                        // elevation, so it lies on the sketch plane.
                        var puntos = bucle.Select(p => new XYZ(p.x * PiesPorM, p.y * PiesPorM, inferior.Elevation)).ToList();
                        var curvas = new CurveArray();
                        // The modulo joins the last point back to the first, so each loop is
                        // closed without the caller repeating the start point.
                        for (int i = 0; i < puntos.Count; i++)
                            curvas.Append(Line.CreateBound(puntos[i], puntos[(i + 1) % puntos.Count]));
                        bucles.Append(curvas);
                    }

                    // The first argument requests a solid rather than a void, and the depth runs
                    // from the base level to the top level.
                    var extrusion = doc.FamilyCreate.NewExtrusion(true, bucles, plano, superior.Elevation - inferior.Elevation);

                    // Regenerating here builds the extrusion's geometry, which BuscarCara needs
                    // before any faces can be queried.
                    doc.Regenerate();

                    // Vista de alzado para las alineaciones de las caras superior e inferior con los niveles
                    var vista = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.Elevation);
                    if (vista == null) throw new InvalidOperationException(Resources.Messages.abv());
                    // The face pointing up (+Z) is aligned to the top level, and the face pointing
                    // down (−Z) to the bottom level.
                    foreach (var (nivel, normal) in new[] { (superior, XYZ.BasisZ), (inferior, XYZ.BasisZ.Negate()) })
                    {
                        var cara = BuscarCara(extrusion, normal, vista) ?? throw new InvalidOperationException(Resources.Messages.abW());
                        doc.FamilyCreate.NewAlignment(vista, nivel.GetPlaneReference(), cara.Reference);
                    }

                    // Any failure while setting this family parameter is ignored, so it never
                    // stops the build.
                    try { doc.OwnerFamily.get_Parameter((BuiltInParameter)(-1001550))?.Set(2); } catch { }

                    try
                    {
                        var gestor = doc.FamilyManager;
                        // A type named after the family is created only when the template has no
                        // current type, because association needs one.
                        if (gestor.CurrentType == null) gestor.NewType(nombre);
                        var parametro = gestor.get_Parameter((BuiltInParameter)(-1005500));
                        if (parametro != null)
                            gestor.AssociateElementParameterToFamilyParameter(extrusion.get_Parameter((BuiltInParameter)(-1002107)), parametro);
                    }
                    catch { }
                    t.Commit();
                }

                doc.SaveAs(rutaSalida, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally { doc.Close(false); }
            return rutaSalida;
        }

        private static readonly string[] Plantillas = new[]
        {
            Resources.Messages.abw(),
            Resources.Messages.abX(),
            Resources.Messages.abx(),
            Resources.Messages.abY(),
        };

        /// <summary>
        /// Returns the first template file that BuscadorArchivos finds among the listed names, or
        /// null, which the caller turns into an error.
        /// </summary>
        private static string? BuscarPlantilla(Application app) => BuscadorArchivos.BuscarArchivo(app, Plantillas);

        /// <summary>Primera PlanarFace del extrusionado con la normal dada y referencia válida. Primero se consulta
        /// la geometría desde la vista; si no aparece, se reintenta con detalle fino.</summary>
        private static PlanarFace? BuscarCara(Extrusion extrusion, XYZ normal, View vista)
        {
            // Geometry is read first as seen from the elevation view and then at fine detail; the
            // first planar face with a matching normal and a reference wins.
            foreach (bool usarVista in new[] { true, false })
            {
                var opciones = new Options { ComputeReferences = true };
                if (usarVista) opciones.View = vista;
                else           opciones.DetailLevel = ViewDetailLevel.Fine;
                foreach (var objeto in extrusion.get_Geometry(opciones))
                    if (objeto is Solid solido)
                        foreach (Face cara in solido.Faces)
                            if (cara is PlanarFace plana && plana.FaceNormal.IsAlmostEqualTo(normal) && plana.Reference != null)
                                return plana;
            }
            return null;
        }
    }
}
