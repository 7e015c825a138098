/*
 * Joins the geometry of intersecting structural elements in rounds between category groups, with
 * the earlier group always cutting the later one. The user first picks a scope, the groups to
 * treat and whether to unjoin first. The command then collects each enabled group and puts
 * non-concrete walls in a final group of their own. The optional unjoin step and every pair of
 * groups each run in their own transaction inside one transaction group. That group is rolled back
 * when nothing changed, and the report shows counts and the change in disjoint-join warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using MelteLor.Metrados;

namespace MelteLor.General;

/// <summary>
/// Une la geometria de cimentaciones, columnas, muros, vigas y pisos que se cruzan. Trabaja por rondas
/// entre grupos de categorias; en cada par, el elemento del grupo anterior queda como el que corta.
/// Opcionalmente desune antes los pares que Revit marca con el aviso de union de elementos separados.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class UnirGeometriaCommand : ComandoSeguro
{
    private const string Titulo = "Unir geometría";

    // Orden de las rondas: cada grupo corta a los que vienen despues.
    private static readonly (string caso, string escenario, BuiltInCategory meta)[] Orden =
    {
        (Resources.Messages.Unir_CasoCimentacion(), Resources.Messages.Cimentaciones(), BuiltInCategory.OST_StructuralFoundation),
        (Resources.Messages.Unir_CasoColumnas(),    Resources.Messages.Columnas(),      BuiltInCategory.OST_StructuralColumns),
        (Resources.Messages.Unir_CasoMuros(),       Resources.Messages.Unir_Muros(),    BuiltInCategory.OST_Walls),
        (Resources.Messages.Unir_CasoVigas(),       Resources.Messages.Vigas(),         BuiltInCategory.OST_StructuralFraming),
        (Resources.Messages.Unir_CasoPisos(),       Resources.Messages.Pisos(),         BuiltInCategory.OST_Floors),
    };

    // Textos que, presentes en el nombre del tipo, dejan el elemento fuera del barrido.
    private static readonly string[] Excluir =
    {
        Resources.Messages.Unir_Excluir1(),
        Resources.Messages.Unir_Excluir2(),
        Resources.Messages.Unir_Excluir3(),
        Resources.Messages.Unir_Excluir4(),
        Resources.Messages.Unir_Excluir5(),
        Resources.Messages.Unir_Excluir6(),
        Resources.Messages.Unir_Excluir7(),
        Resources.Messages.Unir_Excluir8(),
    };

    /// <summary>
    /// Runs the whole command: license check, dialog, collection, optional unjoin, join rounds,
    /// then the report; it returns Cancelled when the user backs out or nothing qualifies.
    /// </summary>
    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

        UIDocument? uidoc = FormworkTools.GetActiveUIDocument(commandData, ref message);
        if (uidoc is null) return Result.Failed;
        Document doc = uidoc.Document;

        // The selection is read before the dialog opens, because the third scope option exists
        // only when something is already selected.
        ICollection<ElementId> seleccionIni = uidoc.Selection.GetElementIds();

        var dlg = new Formulario(Resources.Messages.Unir_Titulo(), Resources.Messages.Unir_Intro())
        {
            BotonAceptar = Resources.Messages.Unir_Confirmar(),
        };
        var opciones = new List<string> { Resources.Messages.Unir_PorVista(), Resources.Messages.Unir_PorNivel() };
        if (seleccionIni.Count > 0) opciones.Add(string.Format(Resources.Messages.Unir_Seleccionados(), seleccionIni.Count));
        // With a selection, the default scope is index 2 (the selected elements); without one it
        // is index 0 (the active view).
        dlg.Opcion(Resources.Messages.Unir_Alcance(), Resources.Messages.Unir_AlcanceAviso(), opciones, seleccionIni.Count > 0 ? 2 : 0, true);
        dlg.Seccion(Resources.Messages.Unir_Plan());
        // Each group's yes/no is keyed by its caso text, and the same key is read back when the
        // groups are collected.
        foreach (var (clave, titulo, _) in Orden) dlg.SiNo(clave, titulo, true);
        dlg.SiNo(Resources.Messages.Unir_Altura(), Resources.Messages.Unir_AlturaAcople(), true);
        dlg.Nota(Resources.Messages.Unir_Diagnostico());

        if (!dlg.Mostrar(commandData.Application)) return Result.Cancelled;

        // Clamping keeps the index inside the options actually offered. With no selection there
        // are two options, so a returned 2 becomes 1.
        int opcion = Math.Min(dlg.LeerOpcion(Resources.Messages.Unir_Alcance()), opciones.Count - 1);
        // Index 0 limits the sweep to elements visible in the active view and index 2 to the
        // initial selection. Any other index gives null, which applies no id filter, so every
        // element of the category in the document is taken.
        HashSet<ElementId>? limitar = opcion switch
        {
            0 => new HashSet<ElementId>(
                new FilteredElementCollector(doc, uidoc.ActiveView.Id).WhereElementIsNotElementType().ToElementIds()),
            2 => new HashSet<ElementId>(seleccionIni),
            _ => null,
        };
        // Groups in cut order; a group's position decides which groups it cuts and which cut it.
        var caps = new List<(string caso, List<Element> el)>();
        List<Element>? disparadores = null;

        foreach (var (clave, titulo, meta) in Orden)
        {
            if (!dlg.LeerSiNo(clave)) continue;

            // Keeps elements in scope, drops family instances nested in another family (non-null
            // SuperComponent), and drops elements whose type name contains an exclusion text.
            List<Element> el = new FilteredElementCollector(doc)
                .OfCategory(meta).WhereElementIsNotElementType()
                .Where(e => limitar is null || limitar.Contains(e.Id))
                .Where(e => e is not FamilyInstance fi || fi.SuperComponent is null)
                .Where(e => !IsExcludedType(doc, e))
                .ToList();

            string caso = titulo;
            // Concrete walls keep their place in the order, while other walls are set aside and
            // added as the last group, so every enabled group cuts them.
            if (clave == Resources.Messages.Unir_CasoMuros())
            {
                // Los muros de concreto van en su ronda; el resto de muros se une al final, tras todos los grupos.
                disparadores = el.Where(e => !IsConcreteWall(doc, e)).ToList();
                el = el.Where(e => IsConcreteWall(doc, e)).ToList();
                caso = Resources.Messages.Unir_CasoMurosEs();
            }

            // Empty groups are dropped so they create no empty rounds.
            if (el.Count > 0) caps.Add((caso, el));
        }

        // Non-concrete walls exist only when the wall group was enabled; they are appended after
        // floors.
        if (disparadores is { Count: > 0 }) caps.Add((Resources.Messages.Unir_CasoMurosOb(), disparadores));

        if (caps.Count == 0)
        {
            TaskDialog.Show(Resources.Messages.Unir_Titulo(), Resources.Messages.Unir_SinBarrido());
            return Result.Cancelled;
        }

        List<string> evidencia = new();
        int unidos = 0, acoplados = 0, sinMalla = 0;
        // The warnings are counted before any change so the report can compare before and after.
        int avisosAntes = CountJoinWarnings(doc);

        // The group bundles every round into a single undo step and lets the whole run be
        // discarded when it changed nothing.
        using (var grupo = new TransactionGroup(doc, Resources.Messages.Unir_Grupo()))
        {
            grupo.Start();

            if (dlg.LeerSiNo(Resources.Messages.Unir_Altura()))
            {
                // Only warning pairs whose two elements both belong to the sweep are touched.
                var candidatos = new HashSet<ElementId>(caps.SelectMany(g => g.el).Select(e => e.Id));

                // Each disjoint-join warning gives one candidate pair; warnings naming anything
                // other than exactly two elements are ignored.
                List<List<ElementId>> interferencias = doc.GetWarnings()
                    .Where(m => m.GetFailureDefinitionId().Guid == BuiltInFailures.JoinElementsFailures.JoiningDisjointWarn.Guid)
                    .Select(m => m.GetFailingElements().ToList())
                    .Where(par => par.Count == 2 && par.All(candidatos.Contains))
                    .ToList();

                if (interferencias.Count > 0)
                {
                    using var tx = new Transaction(doc, Resources.Messages.Unir_Acoplar());
                    tx.Start();
                    FormworkTools.SuppressWarnings(tx);

                    foreach (List<ElementId> par in interferencias)
                    {
                        Element e1 = doc.GetElement(par[0]);
                        Element e2 = doc.GetElement(par[1]);

                        try
                        {
                            // Pairs that are not joined any more need no unjoin and are not
                            // counted.
                            if (!JoinGeometryUtils.AreElementsJoined(doc, e1, e2))
                                continue;

                            JoinGeometryUtils.UnjoinGeometry(doc, e1, e2);
                            acoplados++;
                        }
                        catch (Exception ex)
                        {
                            // A failed unjoin is recorded and the loop moves on to the next pair.
                            evidencia.Add(string.Format(Resources.Messages.Unir_NoAcople(), e1.Id.Value, e2.Id.Value, FormworkTools.TruncateText(ex.Message, 80)));
                        }
                    }

                    // After the commit, the count is recomputed as the pairs that really ended up
                    // unjoined. If the commit fails, the changes are discarded and the count is
                    // zero.
                    if (tx.Commit() == TransactionStatus.Committed)
                        acoplados = interferencias.Count(par => doc.GetElement(par[0]) is Element p1
                                                                && doc.GetElement(par[1]) is Element p2
                                                                && !JoinGeometryUtils.AreElementsJoined(doc, p1, p2));
                    else
                        acoplados = 0;
                }
            }

            // Every group i cuts every later group j. With three groups the rounds are (0,1),
            // (0,2) and (1,2): n(n-1)/2 transactions. The bounding boxes of the cutting group are
            // computed once per i.
            for (int i = 0; i < caps.Count; i++)
            {
                var cortan = FormworkTools.GetBoundingBoxes(caps[i].el);

                for (int j = i + 1; j < caps.Count; j++)
                {
                    // One transaction per pair lets a failing round roll back alone without losing
                    // earlier rounds.
                    using var tx = new Transaction(doc, Resources.Messages.Unir_RondaTitulo() + caps[i].caso + Resources.Messages.Unir_Y() + caps[j].caso);
                    tx.Start();
                    FormworkTools.SuppressWarnings(tx);

                    var (u, s, errs) = JoinNearbyElements(doc, cortan, caps[j].el);

                    // Counts and messages are taken only from committed rounds, since a
                    // rolled-back round left nothing behind.
                    if (tx.Commit() == TransactionStatus.Committed)
                    {
                        unidos += u;
                        sinMalla += s;

                        if (u + s > 0)
                            evidencia.Add(string.Format(Resources.Messages.Unir_RondaInforme(), caps[i].caso, caps[j].caso, u, s));

                        // At most ten error lines per round go into the report.
                        evidencia.AddRange(errs.Take(10));
                    }
                    else
                    {
                        evidencia.Add(caps[i].caso + Resources.Messages.Unir_Y() + caps[j].caso + Resources.Messages.Unir_RondaFallo());
                    }
                }
            }

            // With no join, order change or unjoin the group is rolled back; otherwise it is
            // merged into a single undo entry.
            if (unidos + sinMalla + acoplados == 0)
                grupo.RollBack();
            else
                grupo.Assimilate();
        }

        int avisosDespues = CountJoinWarnings(doc);
        // The before/after warning line goes at the top of the evidence, and only when warnings
        // existed before the run.
        if (avisosAntes > 0)
            evidencia.Insert(0, string.Format(Resources.Messages.Unir_AvisosBorrados(), avisosAntes, avisosDespues)
                              + (avisosDespues > 0 ? Resources.Messages.Unir_QuedanAvisos() : Resources.Messages.Vacio()));

        // The summary gives totals, or a no-changes text when all three are zero, then each
        // group's element count and name, then the warning summary.
        Informe.Mostrar(Resources.Messages.Unir_Titulo(),
            (unidos + sinMalla + acoplados == 0 ? Resources.Messages.Unir_SinCambios() : string.Format(Resources.Messages.Unir_FinRondas(), unidos, sinMalla, acoplados))
            + string.Join(Resources.Messages.Unir_ListaSeparador(), caps.Select(g => g.el.Count + Resources.Messages.Unir_CantidadCaso() + g.caso.ToLowerInvariant()))
            + Resources.Messages.Unir_ListaCierre()
            + (avisosAntes > 0 ? string.Format(Resources.Messages.Unir_AvisosResumen(), avisosAntes, avisosDespues) : Resources.Messages.Vacio()),
            evidencia);

        return Result.Succeeded;
    }

    /// <summary>Une cada elemento de <paramref name="mallar"/> con los de <paramref name="cortan"/> cuyas cajas
    /// se solapan y cuya geometria se cruza, dejando como elemento que corta al de <paramref name="cortan"/>.
    /// Devuelve las uniones nuevas, los ordenes de corte corregidos y los errores.</summary>
    internal static (int unidos, int sinMalla, List<string> errores) JoinNearbyElements(Document doc,
        List<(Element el, BoundingBoxXYZ caja)> cortan, List<Element> mallar)
    {
        // unidos counts new joins and av counts existing joins whose cut order was switched; av is
        // returned as sinMalla.
        int unidos = 0, av = 0;
        var errores = new List<string>();
        // Regenerating first brings the model up to date after earlier rounds and the unjoin step
        // before boxes and intersections are read.
        doc.Regenerate();

        foreach (var m in mallar)
        {
            // Model-space box; elements without one, or already deleted, are skipped.
            BoundingBoxXYZ? cajaM = m.get_BoundingBox(null);
            if (cajaM is null || !m.IsValidObject) continue;

            foreach (var (otro, cajaO) in cortan)
            {
                // Skips an element paired with itself and cutters that are no longer valid.
                if (otro.Id == m.Id || !otro.IsValidObject) continue;
                if (!FormworkTools.BoxesOverlap(cajaM, cajaO)) continue;  // sin solape de 3D no hay nada que unir

                try
                {
                    // Sin union previa: se une solo si los solidos se cruzan.
                    if (!JoinGeometryUtils.AreElementsJoined(doc, otro, m))
                    {
                        // The box overlap only pre-filters; this checks that the solids really
                        // intersect.
                        if (!new ElementIntersectsElementFilter(otro).PassesFilter(m))
                            continue;

                        JoinGeometryUtils.JoinGeometry(doc, otro, m);
                        unidos++;

                        // After a new join the later-group element may end up as the cutter, so
                        // the order is switched to let the earlier group cut.
                        if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, otro, m))
                            JoinGeometryUtils.SwitchJoinOrder(doc, otro, m);
                    }
                    else if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, otro, m))
                    {
                        // Ya unidos: solo se corrige el orden de corte.
                        JoinGeometryUtils.SwitchJoinOrder(doc, otro, m);
                        // Only an order correction on an existing join is counted here; new joins
                        // were counted above.
                        av++;
                    }
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                catch (Exception ex) { errores.Add(string.Format(Resources.Messages.Unir_NoUnir(), otro.Id.Value, m.Id.Value, FormworkTools.TruncateText(ex.Message, 80))); }
            }
        }

        return (unidos, av, errores);
    }

    /// <summary>
    /// Counts only the warnings for joined elements that do not intersect, the same kind the unjoin
    /// step reads.
    /// </summary>
    private static int CountJoinWarnings(Document doc)
        => doc.GetWarnings().Count(m => m.GetFailureDefinitionId().Guid == BuiltInFailures.JoinElementsFailures.JoiningDisjointWarn.Guid);

    private static bool IsExcludedType(Document doc, Element e)
    {
        // The type name is lowercased and compared ordinally, so an exclusion text matches only if
        // it is itself lowercase. An element without a type is compared through the Vacio text.
        string tipo = (doc.GetElement(e.GetTypeId())?.Name ?? Resources.Messages.Vacio()).ToLowerInvariant();
        return Excluir.Any(x => tipo.Contains(x));
    }

    private static bool IsConcreteWall(Document doc, Element e)
    {
        // Only basic walls are considered; stacked and curtain walls are never concrete here.
        if (e is not Wall w || w.WallType?.Kind != WallKind.Basic) return false;
        CompoundStructure? estructura = w.WallType.GetCompoundStructure();
        if (estructura is null) return false;

        var capas = estructura.GetLayers();
        // A valid structural material index selects that one layer. An index such as -1, or one
        // past the end, falls back to every layer whose function is Structure.
        int principal = estructura.StructuralMaterialIndex;
        var estructurales = principal < 0 || principal >= capas.Count
            ? capas.Where(c => c.Function == MaterialFunctionAssignment.Structure).ToList()
            : new List<CompoundStructureLayer> { capas[principal] };

        // Stays true while no structural layer has a readable material; only then does the type
        // name decide.
        bool sinMaterial = true;
        foreach (var capa in estructurales)
        {
            if (doc.GetElement(capa.MaterialId) is not Material mat) continue;
            sinMaterial = false;

            // The material is checked first. If that fails, its structural asset class is tried,
            // and a failure to read the asset is ignored.
            if (MetradoServicio.IsConcreteMaterial(mat)) return true;
            try
            {
                if (doc.GetElement(mat.StructuralAssetId) is PropertySetElement ps
                    && ps.GetStructuralAsset()?.StructuralAssetClass == StructuralAssetClass.Concrete)
                    return true;
            }
            catch (Exception) { /* material sin aspecto estructural legible */ }
        }

        // At least one material was found and none was concrete, so the name is not consulted.
        if (!sinMaterial) return false;

        // Sin material en las capas estructurales: decide el nombre del tipo.
        string nombre = w.WallType.Name;
        // Case-insensitive name test: the first two texts must begin the name, and the rest may
        // appear anywhere in it.
        return nombre.StartsWith(Resources.Messages.Muros_Armados(), StringComparison.OrdinalIgnoreCase) ||
               nombre.StartsWith(Resources.Messages.Muros_Malla(), StringComparison.OrdinalIgnoreCase) ||
               nombre.IndexOf(Resources.Messages.Muros_Mallas(), StringComparison.OrdinalIgnoreCase) >= 0 ||
               nombre.IndexOf(Resources.Messages.Muros_Armado(), StringComparison.OrdinalIgnoreCase) >= 0 ||
               nombre.IndexOf(Resources.Messages.Muros_Armadura(), StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
