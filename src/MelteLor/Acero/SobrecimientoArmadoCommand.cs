/*
 * Places rebar in basic walls and wall foundations taken from the current selection, or picked by
 * the user when none of the selection qualifies. A form with a live 3D preview collects the
 * layout, bar and hook types, stirrup spacing, first-stirrup distance and side cover, and Generar
 * turns these into bars. Each element gets its own transaction inside one transaction group: the
 * wall may first be marked as structurally significant, then its section is measured into a
 * HostBounds frame by TryGetForma. Straight longitudinal bars go at the positions from
 * DisposicionEnSeccion, and one stirrup set is laid out by maximum spacing. The preview uses the
 * same HostBounds and DisposicionEnSeccion, so what it draws matches where Generar puts the bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelteLor.Comun;
using Geometry;
using Annotations;
using App.Icons;
using System.Windows.Media.Media3D;

namespace MelteLor.Acero;

/// <summary>
/// Colocar la armadura principal y los estribos en sobrecimientos estructurales: muros corridos o platea de cimentacion.
/// El ancho de un sobrecimiento lo da el propio muro o platea, de modo que se toma de la seleccion.
/// </summary>
[Transaction(TransactionMode.Manual)]
public partial class SobrecimientoArmadoCommand : ComandoSeguro
{
    private const string Titulo = "Acero en sobrecimientos";
    /// <summary>
    /// Threshold used both for a zero-length plan axis in TryGetForma and for discarding solids
    /// with negligible volume in Solidos.
    /// </summary>
    private const double Tol = 1e-9;

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The licence check runs before the document is read at all; a refusal ends the command as
        // Cancelled rather than Failed.
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
        UIDocument uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc == null)
        {
            message = Recursos.Act("Hay muros o plateas que no son del modelo seleccionados, o que están bloqueados.", "No hi ha cap paret ni platea que no siga del model seleccionada, o és bloquejada.", "There are walls or foundations that are not part of the model selected, or that are locked.");
            return Result.Failed;
        }
        Document doc = uidoc.Document;
        if (doc.IsFamilyDocument)
        {
            message = Recursos.Act("No es submodelado vínculos, complete los anclajes dentro de la familia.", "No submodela vincles, completeu els ancoratges dins de la família.", "It does not submodel links, complete the anchors inside the family.");
            return Result.Failed;
        }
        // Checked before any selection or form, because every path below needs at least one
        // RebarBarType.
        if (!new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Any())
        {
            // Sin ningún tipo de vergalla no se puede armar: se avisa antes de hacer nada.
            Aviso.Mostrar(Titulo, Recursos.Act("En el proyecto no hay tipos de varilla de armadura (barras longitudinales). Cárguelos antes de colocar la armadura.", "En el projecte no hi ha cap tipus de vareta d'armadura (barres longitudinals). Carregueu-los abans de col·locar l'armadura.", "The project has no rebar types (longitudinal bars). Load them before placing the rebar."));
            return Result.Cancelled;
        }

        // Se selecciona lo que interesa: muros y plateas.
        var filtro = new WallSelectionFilter(doc);
        List<Element> seleccion;
        try
        {
            // In ModoPrueba with a preset id list, that list replaces the UI selection, and the
            // user is never prompted.
            ICollection<ElementId> ids = ModoPrueba.Activo && ModoPrueba.Seleccion != null ? ModoPrueba.Seleccion : uidoc.Selection.GetElementIds();
            seleccion = ids.Select(doc.GetElement).Where(e => e != null && filtro.AllowElement(e)).ToList();
            // The prompt appears only when nothing in the preselection passes the filter; pressing
            // Esc throws OperationCanceledException, which becomes Cancelled.
            if (seleccion.Count == 0 && !ModoPrueba.Activo)
                seleccion = uidoc.Selection.PickObjects(ObjectType.Element, filtro, Recursos.Act("Seleccione los sobrecimientos; finalice con Enter.", "Seleccioneu els sobreimpostos; finalitzeu amb Enter.", "Select the footings; end with Enter.")).Select(r => doc.GetElement(r.ElementId)).ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        // Reached with an empty list only in ModoPrueba, or when the pick ends with nothing
        // chosen.
        if (seleccion.Count == 0) return Result.Cancelled;

        // Sin el ancho de seccion: lo aporta la propia seleccion.
        var g = new Formulario(Titulo, Recursos.Act("Colocación de la armadura principal y los estribos.\nSeleccionados: ", "Col·locació de l’armadura principal i els estreps.\nSeleccionats: ", "Placement of the main bars and the stirrups.\nSelected: ") + Formulario.Pluralize(seleccion.Count, "muro o platea", "muros o plateas") + ".")
        {
            BotonAceptar = Recursos.T("Colocar"),
        };
        g.Seccion(Recursos.T("Armadura principal"));
        // The zero-based index of the chosen entry goes unchanged into DisposicionEnSeccion's
        // switch, so reordering these entries changes which bar pattern each one produces.
        g.Opcion(Recursos.T("Disposición al ancho"), Recursos.T("Formato de la armadura longitudinal."), new[] { Recursos.T("En un solo nivel"), Recursos.T("En dos niveles"), Recursos.T("En tres niveles"), Recursos.T("En filas completas") }, 0, true);
        g.Tipo<RebarBarType>(Recursos.T("Tipo de vergalla"), Recursos.T("Vergalla de la armadura."), doc, null, Recursos.T("10"));
        g.Seccion(Recursos.T("Estribos"));
        g.SiNo(Recursos.T("Colocar estribos"), Recursos.T("Si no, solo lleva armadura longitudinal."), true);
        g.Tipo<RebarBarType>(Recursos.T("Vergalla del estribo"), Recursos.T("Vergalla de la armadura."), doc, null, Recursos.T("8"));
        // Only hook types of the StirrupTie style are offered, because the hook is applied to a
        // RebarStyle.StirrupTie set in Generar.
        g.Tipo<RebarHookType>(Recursos.T("Gancho del estribo"), Recursos.T("Extremo curvo del estribo; «ninguno» lo deja recto."), doc, h => h.Style == RebarStyle.StirrupTie, Recursos.T("135"));
        g.Numero(Recursos.T("Separación de estribos"), Recursos.T("Separación entre estribos a lo largo del sobrecimiento."), 25, Recursos.T("cm"));
        g.Numero(Recursos.T("Distancia al primer estribo"), Recursos.T("Se mide desde el extremo del sobrecimiento."), 5, Recursos.T("cm"));
        g.Seccion(Recursos.T("Recubrimiento"));
        g.Numero(Recursos.T("Recubrimiento en los lados"), Recursos.T("A los lados laterales; el inferior es el propio recubrimiento de la cimentación."), 4, Recursos.T("cm"));
        g.Nota(Recursos.T("Colocación por defecto: la armadura rellena el sobrecimiento a todo su ancho, a la altura de la platea. Una distancia distinta la trae el proyecto (tipos OH-A12, OH-A16), pero la forma compartida ndimensional de muros y estribos todavía no permite fijarla."));

        // The preview is built for the first selected element only, even when several are
        // selected.
        var vista = new RebarPreview(doc, seleccion[0]);
        // This callback rebuilds the scene from the form's current values each time it is invoked,
        // and returns it with a caption that depends on the selection count.
        g.Vista3D(f => (vista.BuildPreview(f), (seleccion.Count > 1 ? string.Format(Recursos.T("Muestra el primer sobrecimiento de los {0} seleccionados. ("), seleccion.Count) : Recursos.T("Muestra el sobrecimiento seleccionado. ("))
            + Recursos.T("solo una disposición de la armadura longitudinal).")), Recursos.T("Estribos"), null, null);
        if (!g.Mostrar(commandData.Application)) return Result.Cancelled;

        // Values are read back by the same Recursos.T labels used to create the controls, so a
        // label changed in only one place makes the read fail to find its control.
        var tipo = g.LeerTipo<RebarBarType>(Recursos.T("Tipo de vergalla"));
        var tipoEstribo = g.LeerTipo<RebarBarType>(Recursos.T("Vergalla del estribo"));
        // A null hook is allowed; Generar then gives InvalidElementId to both stirrup ends,
        // leaving them straight.
        var gancho = g.LeerTipo<RebarHookType>(Recursos.T("Gancho del estribo"));   // null = sin gancho
        bool conEstribos = g.LeerSiNo(Recursos.T("Colocar estribos"));
        int opcion = g.LeerOpcion(Recursos.T("Disposición al ancho"));
        // These lengths are compared with Unidades.Cm(5) here and added to model coordinates in
        // Generar, so they come back in the model's internal length unit.
        double separacion = g.LeerCmEnPies(Recursos.T("Separación de estribos"));
        double primero = g.LeerCmEnPies(Recursos.T("Distancia al primer estribo"));
        double recubrimiento = g.LeerCmEnPies(Recursos.T("Recubrimiento en los lados"));

        // A missing stirrup type only matters when stirrups are requested; bars-only placement
        // needs just the longitudinal type.
        if (tipo == null || (conEstribos && tipoEstribo == null))
        {
            Aviso.Mostrar(Titulo, Recursos.Act("No hay ningún tipo de vergalla en el proyecto.", "No hi ha cap tipus de vareta al projecte.", "There is no rebar type in the project."));
            return Result.Cancelled;
        }
        // Same 5 cm floor as the preview uses, so the preview never draws stirrups that this check
        // would reject.
        if (conEstribos && separacion < Unidades.Cm(5))
        {
            Aviso.Mostrar(Titulo, Recursos.Act("La separación de los estribos es demasiado pequeña.", "La separació dels estreps és massa petita.", "The stirrup spacing is too small."));
            return Result.Cancelled;
        }

        var op = new OpcionesSobrecimiento
        {
            Barra = tipo,
            Estribo = tipoEstribo,
            Gancho = gancho,
            ConEstribos = conEstribos,
            Disposicion = opcion,
            Separacion = separacion,
            Primero = primero,
            Recubrimiento = recubrimiento,
        };

        // All model changes happen inside Generar; everything after this only reports.
        ResultadoSobrecimiento r = Generar(doc, seleccion, op);
        int hechos = r.Hechos, barras = r.Barras, juegos = r.Juegos, piezas = r.Piezas;
        var avisos = r.Avisos;

        string detalle = hechos == 0
            ? Recursos.Act("Ninguno de los sobrecimientos se puede armar con estos datos.", "Cap dels sobreimpostos es pot armar amb aquestes dades.", "None of the footings can be reinforced with these data.")
            : string.Format(Recursos.T("Armados {0} sobrecimientos con {1} barras"), hechos, barras)
              + (conEstribos ? string.Format(Recursos.Act(", {0} juegos de estribos y {1} piezas.", ", {0} jocs d’estreps i {1} peces.", ", {0} stirrup sets and {1} pieces."), juegos, piezas) : ". ")
              + Recursos.Act("El armado queda anotado como comentario de cada uno.", "L’armadura queda anotada com a comentari de cadascun.", "The reinforcement is noted as a comment on each one.");
        Informe.Mostrar(Titulo, detalle, avisos);
        // Succeeded only when at least one element received longitudinal bars; otherwise Generar
        // has already rolled the group back.
        return hechos > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// Genera la armadura sobre los elementos. Se separa de la interfaz para poder llamarse sin un formulario
    /// que quede esperando.
    /// </summary>
    public static ResultadoSobrecimiento Generar(Document doc, IList<Element> elementos, OpcionesSobrecimiento op)
    {
        var resultado = new ResultadoSobrecimiento();
        List<string> avisos = resultado.Avisos;
        int hechos = 0, barras = 0, juegos = 0, piezas = 0;
        RebarBarType tipo = op.Barra;
        RebarBarType tipoEstribo = op.Estribo;
        RebarHookType gancho = op.Gancho;
        // Stirrups also drop out when no stirrup type is given, so a direct caller that leaves
        // Estribo null gets longitudinal bars only.
        bool conEstribos = op.ConEstribos && tipoEstribo != null;
        int opcion = op.Disposicion;
        double separacion = op.Separacion;
        double primero = op.Primero;
        double recubrimiento = op.Recubrimiento;

        // The group gathers the per-element transactions so that Assimilate at the end leaves a
        // single undo step.
        using var grupo = new TransactionGroup(doc, Recursos.T("Acero en sobrecimientos"));
        grupo.Start();
        foreach (Element sobrecimiento in elementos)
        {
            string quien = (sobrecimiento.Name ?? Recursos.T("(elemento)")) + Recursos.T(" (Id ") + sobrecimiento.Id.Value + Recursos.Act("): ", "): ", "): ");
            // One transaction per element, so a failed commit discards only that element's rebar.
            using var t = new Transaction(doc, Recursos.T("Acero en sobrecimientos"));
            t.Start();
            // Installs FormworkTools' failure handling on this transaction before any change is
            // made.
            FormworkTools.ApplyFailureHandling(t);
            // Se anota la situación de partida por si la transacción no llega a confirmarse.
            int barrasAntes = barras, juegosAntes = juegos, piezasAntes = piezas;
            // Acts only on a wall whose significance parameter is writable, currently 0, and that
            // fails the host check as it stands.
            if (sobrecimiento is Wall mCal && mCal.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT) is Parameter pCal
                && !pCal.IsReadOnly && pCal.AsInteger() == 0
                && !StructuralColumnSelectionFilter.IsUsableRebarHost(sobrecimiento, out _))
            {
                // Un muro no marcado como estructural no admite armadura: se marca y, si así tampoco
                // sirve de anfitrión, se deja como estaba.
                pCal.Set(1);
                // Regeneration is needed so the second host check sees the new parameter value.
                doc.Regenerate();
                if (StructuralColumnSelectionFilter.IsUsableRebarHost(sobrecimiento, out _))
                {
                    avisos.Add(quien + Recursos.T("se ha marcado como significativo para poder armarlo; los muros de este tipo se calificaban ya así."));
                }
                else
                {
                    // The parameter is restored when marking did not make the wall a usable host.
                    pCal.Set(0);
                    doc.Regenerate();
                }
            }
            if (!StructuralColumnSelectionFilter.IsUsableRebarHost(sobrecimiento, out string porQue))
            {
                avisos.Add(quien + Recursos.T("no se puede armar como anfitrión estructural: ") + porQue);
                // Skipping here leaves t uncommitted; disposing it at the end of the iteration
                // rolls it back, including any parameter change made above.
                continue;
            }
            if (!TryGetForma(doc, sobrecimiento, out HostBounds f, out string forma))
            {
                avisos.Add(quien + Recursos.T("no se puede armar como anfitrión estructural: ") + forma);
                continue;
            }

            // Margen desde la cara del sobrecimiento hasta el eje de las barras.
            double dEstribo = conEstribos ? tipoEstribo.BarModelDiameter : 0;
            double dBarra = tipo.BarModelDiameter;
            // Face-to-bar-axis distance, e.g. cover 4 cm, stirrup 0.8 cm, bar 1 cm gives 4 + 0.8 +
            // 0.5 = 5.3 cm, so width and height must each be at least 2·5.3 + 1 = 11.6 cm.
            double margen = recubrimiento + dEstribo + dBarra / 2;
            if (f.MaxY - f.MinY < 2 * margen + dBarra || f.MaxZ - f.MinZ < 2 * margen + dBarra)
            {
                avisos.Add(quien + Recursos.T("la sección del sobrecimiento es demasiado pequeña para su armadura."));
                continue;
            }

            // Returns (transverse Y, elevation Z) pairs in the HostBounds frame, one per
            // longitudinal bar.
            var niveles = DisposicionEnSeccion(f, margen, opcion);
            // Longitudinal bars keep the side cover at both ends of the footing as well, running
            // from MinX + cover to MaxX + (−cover).
            double izquierda = f.MinX + recubrimiento;
            double derecha = f.MaxX - recubrimiento;

            // A non-null result is added as a warning only; the bars are still placed at full
            // length.
            string aviso72 = LengthFormatter.FormatOverLimit(quien, derecha - izquierda);
            if (aviso72 != null) avisos.Add(aviso72);
            foreach (var nivel in niveles)
            {
                double transversal = nivel.Item1, alturaNivel = nivel.Item2;
                // One straight segment per position, parallel to AxisX at the given Y and Z.
                var curvas = new List<Curve> { Line.CreateBound(
                    f.PointAt(izquierda, transversal, alturaNivel), f.PointAt(derecha, transversal, alturaNivel)) };
                Rebar nueva = null;
                // Sin terminaciones: barra recta.
                using (var blanco = new BarTerminationsData(doc))
                    nueva = RebarFactory.CreateRebar(doc, RebarStyle.Standard, tipo,
                        sobrecimiento, f.AxisY, curvas, blanco, true, true);
                // A failed bar is reported and skipped without counting; the remaining positions
                // are still tried.
                if (nueva == null) { avisos.Add(quien + Recursos.T("Revit no ha podido colocar la armadura.")); continue; }
                // Single layout makes each call produce exactly one bar, which keeps barras equal
                // to the number of bars placed.
                if (nueva.IsRebarShapeDriven()) nueva.GetShapeDrivenAccessor().SetLayoutAsSingle();
                barras++;
            }

            if (conEstribos)
            {
                // Se repite a lo largo de todo el sobrecimiento: un estribo sencillo que ciñe las barras.
                // Los dos ganchos (gancho = null los deja rectos) se abren por dentro del estribo.
                double espacio = f.MaxX - primero - (f.MinX + primero);
                if (espacio < separacion)
                {
                    avisos.Add(quien + Recursos.T("su longitud es menor que la separación de los estribos."));
                }
                else
                {
                    // Offset from each face to the stirrup's centreline: cover plus half the
                    // stirrup diameter.
                    double r = recubrimiento + dEstribo / 2;
                    double x = f.MinX + primero;
                    // The four corners lie in the plane x = MinX + primero and run bottom-left,
                    // bottom-right, top-right, top-left, so the four lines close back on a0.
                    XYZ a0 = f.PointAt(x, f.MinY + r, f.MinZ + r), a1 = f.PointAt(x, f.MaxY - r, f.MinZ + r);
                    XYZ a2 = f.PointAt(x, f.MaxY - r, f.MaxZ - r), a3 = f.PointAt(x, f.MinY + r, f.MaxZ - r);
                    var curvas = new List<Curve> { Line.CreateBound(a0, a1),
                        Line.CreateBound(a1, a2), Line.CreateBound(a2, a3), Line.CreateBound(a3, a0) };
                    Rebar estribos = null;
                    // Los dos ganchos, hacia dentro del estribo (sin gancho quedan rectos).
                    using (var terminaciones = new BarTerminationsData(doc))
                    {
                        // The same hook goes on both ends; InvalidElementId leaves them straight.
                        ElementId g = gancho?.Id ?? ElementId.InvalidElementId;
                        terminaciones.HookTypeIdAtStart = g;
                        terminaciones.HookTypeIdAtEnd = g;
                        // One orientation, computed from the loop and the footing axis, is used
                        // for both ends.
                        RebarHookOrientation desde = HookGeometry.Inward(curvas, f.AxisX);
                        terminaciones.TerminationOrientationAtStart = desde;
                        terminaciones.TerminationOrientationAtEnd = desde;
                        // The normal is AxisX because the stirrup's plane is perpendicular to the
                        // footing axis.
                        estribos = RebarFactory.CreateRebar(doc, RebarStyle.StirrupTie, tipoEstribo,
                            sobrecimiento, f.AxisX, curvas, terminaciones, true, true);
                    }
                    if (estribos == null) avisos.Add(quien + Recursos.T("Revit no ha podido colocar los estribos."));
                    else
                    {
                        // Revit distributes the set over espacio starting at the first stirrup,
                        // choosing the count so no gap exceeds separacion; NumberOfBarPositions
                        // then reports how many were made.
                        if (estribos.IsRebarShapeDriven()) estribos.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(separacion, espacio, true, true, true);
                        juegos++;
                        piezas += estribos.NumberOfBarPositions;
                    }
                }
            }
            // On a failed commit the counters go back to their values from before this element, so
            // the report matches what is actually in the model.
            if (t.Commit() != TransactionStatus.Committed)
            {
                barras = barrasAntes; juegos = juegosAntes; piezas = piezasAntes;
                avisos.Add(quien + Recursos.T("se ha descartado su armadura al no poder confirmarse."));
            }
            else if (barras > barrasAntes)
            {
                // An element counts as done only if it got at least one longitudinal bar; stirrups
                // alone do not count.
                hechos++;
            }
        }
        // With nothing done, RollBack also discards committed stirrup-only changes; otherwise
        // Assimilate merges all commits into one undo entry.
        if (hechos == 0) grupo.RollBack(); else grupo.Assimilate();
        resultado.Hechos = hechos;
        resultado.Barras = barras;
        resultado.Juegos = juegos;
        resultado.Piezas = piezas;
        return resultado;
    }

    /// <summary>
    /// Posiciones de las barras en sección, cada una como (distancia transversal, altura Z).
    /// </summary>
    private static List<(double, double)> DisposicionEnSeccion(HostBounds f, double margen, int opcion)
    {
        // Example: MinY = −20 cm, MaxY = 20 cm, margen = 5.3 cm gives y0 = −14.7, y1 = 14.7 and ym
        // = 0.
        double z0 = f.MinZ + margen, z1 = f.MaxZ - margen, zm = (z0 + z1) / 2;
        double y0 = f.MinY + margen, y1 = f.MaxY - margen, ym = (y0 + y1) / 2;
        switch (opcion)
        {
            // Index 0 places three bars in one level, the bottom one (z0).
            case 0: return new List<(double, double)> { (y0, z0), (ym, z0), (y1, z0) };
            // Index 1 places three bars in each of two levels, bottom and top, for six bars.
            case 1: return new List<(double, double)> { (y0, z0), (ym, z0), (y1, z0), (y0, z1), (ym, z1), (y1, z1) };
            // Index 2 adds a third level at mid-height, for nine bars; any other index places just
            // the two bottom corners.
            case 2: return new List<(double, double)> { (y0, z0), (ym, z0), (y1, z0), (y0, zm), (ym, zm), (y1, zm), (y0, z1), (ym, z1), (y1, z1) };
            default: return new List<(double, double)> { (y0, z0), (y1, z0) };
        }
    }

    /// <summary>Opciones ya leídas del formulario, para que Generar pueda llamarse también sin interfaz.</summary>
    public sealed class OpcionesSobrecimiento
    {
        public RebarBarType Barra { get; init; }
        public RebarBarType Estribo { get; init; }
        public RebarHookType Gancho { get; init; }
        /// <summary>
        /// Defaults to true, so a caller that omits it still gets stirrups whenever Estribo is set.
        /// </summary>
        public bool ConEstribos { get; init; } = true;
        public int Disposicion { get; init; }
        public double Separacion { get; init; }
        public double Primero { get; init; }
        public double Recubrimiento { get; init; }
    }

    /// <summary>Resultado de la generación: recuentos y avisos para el informe.</summary>
    public sealed class ResultadoSobrecimiento
    {
        /// <summary>
        /// Plain fields that Generar fills once, after its loop has ended.
        /// </summary>
        public int Hechos, Barras, Juegos, Piezas;
        public List<string> Avisos { get; } = new List<string>();
        public List<ElementId> Creadas { get; } = new List<ElementId>();
    }

    /// <summary>
    /// Local frame of a footing: X along the plan direction of the wall line, Y horizontal and
    /// perpendicular to it, Z the absolute elevation; Min and Max bound the measured geometry, with
    /// X and Y measured from the plan position of the wall line's start point.
    /// </summary>
    private readonly struct HostBounds
    {
        // Eje horizontal de las barras: sección (Y, Z) con la misma inclinación que el eje del sobrecimiento.
        public XYZ Origin { get; init; }      // punto de arranque en planta
        public XYZ AxisX { get; init; }       // dirección a lo largo del sobrecimiento
        public XYZ AxisY { get; init; }       // dirección transversal en planta
        public double MinX { get; init; }     // [MinX, MaxX] a lo largo
        public double MaxX { get; init; }
        public double MinY { get; init; }     // [MinY, MaxY] en sección
        public double MaxY { get; init; }
        public double MinZ { get; init; }     // [MinZ, MaxZ] altura
        public double MaxZ { get; init; }
        /// <summary>
        /// Origin's Z is dropped because MinZ and MaxZ are absolute elevations rather than offsets
        /// from the start point.
        /// </summary>
        public XYZ PointAt(double x, double y, double z) => new XYZ(Origin.X, Origin.Y, 0) + AxisX * x + AxisY * y + XYZ.BasisZ * z;
    }

    // Vista previa del primer sobrecimiento en la ventana 3D del formulario, con la armadura que se pide.
    private sealed partial class RebarPreview : SlabSceneBuilder
    {
        private readonly HostBounds _c;
        private readonly bool _leida;

        /// <summary>
        /// Reads the form again on every call, so the preview follows the user's edits before
        /// Accept is pressed.
        /// </summary>
        public Visor3DEscena BuildPreview(Formulario f)
        {
            Visor3DEscena m = BuildScene();
            var barra = f.LeerTipo<RebarBarType>(Recursos.T("Tipo de vergalla"));
            var estribo = f.LeerTipo<RebarBarType>(Recursos.T("Vergalla del estribo"));
            bool estribos = f.LeerSiNo(Recursos.T("Colocar estribos")) && estribo != null;
            double separacion = f.LeerCmEnPies(Recursos.T("Separación de estribos"));
            double primero = f.LeerCmEnPies(Recursos.T("Distancia al primer estribo"));
            double recubrimiento = f.LeerCmEnPies(Recursos.T("Recubrimiento en los lados"));
            // Returns only the base scene when the section was not read or no bar type is chosen;
            // the same too-small check as Generar follows.
            if (!_leida || barra == null) return m;
            double de = estribos ? estribo.BarModelDiameter : 0;
            double d = barra.BarModelDiameter;
            double margen = recubrimiento + de + d / 2;
            if (_c.MaxY - _c.MinY < 2 * margen + d || _c.MaxZ - _c.MinZ < 2 * margen + d) return m;

            // Armadura longitudinal: una barra a lo largo de cada posición de la disposición elegida.
            double r = Math.Max(0.009, d * FeetToMetersFactor * 0.8);
            double izquierda = _c.MinX + recubrimiento, derecha = _c.MaxX - recubrimiento;
            foreach ((double transversal, double z) fila in DisposicionEnSeccion(_c, margen, f.LeerOpcion(Recursos.T("Disposición al ancho"))))
            {
                double z = fila.z, y = fila.transversal;
                m.Tubos.Add(new Visor3DTubo
                {
                    Puntos = new[] { ToPoint3D(_c.PointAt(izquierda, y, z)), ToPoint3D(_c.PointAt(derecha, y, z)) },
                    Radio = r,
                    Color = Inferior,
                });
            }

            // Estribos repartidos a lo largo del sobrecimiento, desde la distancia al primero.
            double luz = _c.MaxX - primero - (_c.MinX + primero);
            if (!estribos || separacion < Unidades.Cm(5) || luz < separacion) return m;
            // Example: luz 290 cm and spacing 25 cm give 11.6, rounded up to 12 gaps and 13
            // stirrups 24.17 cm apart; the 1e-9 keeps an exact multiple such as 300/25 = 12 from
            // rounding up to 13.
            int pasos = (int)Math.Ceiling(luz / separacion - 1e-9) + 1;
            double paso = luz / (pasos - 1);
            double rEstribo = recubrimiento + de / 2;
            double radioEstribo = Math.Max(0.006, de * FeetToMetersFactor * 0.8);
            // Drawing stops at 400 stirrups however many the spacing would give.
            for (int i = 0; i < pasos && i < 400; i++)
            {
                double x = _c.MinX + primero + i * paso;
                m.Tubos.Add(new Visor3DTubo
                {
                    Puntos = new[] { ToPoint3D(_c.PointAt(x, _c.MinY + rEstribo, _c.MinZ + rEstribo)), ToPoint3D(_c.PointAt(x, _c.MaxY - rEstribo, _c.MinZ + rEstribo)), ToPoint3D(_c.PointAt(x, _c.MaxY - rEstribo, _c.MaxZ - rEstribo)), ToPoint3D(_c.PointAt(x, _c.MinY + rEstribo, _c.MaxZ - rEstribo)) },
                    Cerrado = true, Radio = radioEstribo, Color = Reparticion, Capa = Visor3DCapa.Estribos,
                });
            }
            return m;
        }
    }

    private sealed class WallSelectionFilter : ISelectionFilter
    {
        private readonly Document _doc;
        public WallSelectionFilter(Document doc) { _doc = doc; }

        public bool AllowElement(Element e)
        {
            // Rejects elements from another document and elements inside groups.
            if (e == null || !e.Document.Equals(_doc) || e.GroupId != ElementId.InvalidElementId) return false;
            // Muros básicos y cimentaciones de muro.
            return e is Wall w && w.WallType?.Kind == WallKind.Basic || e is WallFoundation;
        }
        /// <summary>
        /// Returning false from AllowReference limits picking to whole elements.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Mira cómo es el elemento elegido. Devuelve true si se puede armar; si no, false y el motivo en
    /// <paramref name="motivo"/>.
    /// </summary>
    private static bool TryGetForma(Document doc, Element e, out HostBounds forma, out string motivo)
    {
        forma = default;
        motivo = string.Empty;

        // Muro o platea, y la dirección en planta del eje sobre el que va el armado.
        Wall m = e as Wall ?? (e is WallFoundation wf ? doc.GetElement(wf.WallId) as Wall : null);
        if (m?.Location is not LocationCurve lc) { motivo = Recursos.T("el anfitrión no es un elemento real del modelo (no es local)"); return false; }
        // Only straight location lines give the single direction the X axis needs.
        if (lc.Curve is not Line linea) { motivo = Recursos.T("el sobrecimiento no es un muro recto"); return false; }
        // Un muro con huecos quedaría a medias sin avisarlo.
        if (e is Wall && m.FindInserts(true, false, false, false).Count > 0)
        { motivo = Recursos.T("el sobrecimiento tiene huecos (puertas o ventanas) en él"); return false; }

        // The direction is flattened to plan, so a wall line with no horizontal component fails
        // the next test.
        var x = new XYZ(linea.Direction.X, linea.Direction.Y, 0);
        if (x.GetLength() < Tol) { motivo = Recursos.T("el eje del sobrecimiento es un punto"); return false; }
        x = x.Normalize();
        // Z × X gives a horizontal Y that lies to the left of the wall direction.
        var y = XYZ.BasisZ.CrossProduct(x).Normalize();
        XYZ o = linea.GetEndPoint(0);

        // Se toma la geometría real del elemento y se mide su extensión a lo largo del eje, en sección y en altura.
        var opciones = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
        GeometryElement geo = e.get_Geometry(opciones);
        double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue, z0 = double.MaxValue, z1 = double.MinValue;
        // Tessellated edge points of every solid are projected onto X and Y relative to the start
        // point's plan position; Z stays absolute.
        foreach (Solid s in Solidos(geo))
            foreach (Edge ar in s.Edges)
                foreach (XYZ p in ar.Tessellate())
                {
                    XYZ d = p - new XYZ(o.X, o.Y, 0);
                    double px = d.DotProduct(x), py = d.DotProduct(y);
                    x0 = Math.Min(x0, px); x1 = Math.Max(x1, px);
                    y0 = Math.Min(y0, py); y1 = Math.Max(y1, py);
                    z0 = Math.Min(z0, p.Z); z1 = Math.Max(z1, p.Z);
                }
        // With no solids the min/max sentinels stay crossed, and this test reports the element as
        // unmeasurable.
        if (x0 >= x1 || y0 >= y1 || z0 >= z1) { motivo = Recursos.T("no se ha podido medir la sección del sobrecimiento"); return false; }
        // The length must be at least twice the larger of width and height, e.g. a 40 × 50 cm
        // section needs a length of at least 100 cm.
        if (x1 - x0 < 2 * Math.Max(y1 - y0, z1 - z0))
        { motivo = Recursos.T("es más largo que ancho y tendría forma de viga (cuelga barras a partir de la profundidad que le dé el muro)"); return false; }

        forma = new HostBounds { Origin = o, AxisX = x, AxisY = y, MinX = x0, MaxX = x1, MinY = y0, MaxY = y1, MinZ = z0, MaxZ = z1 };
        return true;
    }

    /// <summary>
    /// Yields solids from the geometry tree, descending recursively into instances.
    /// </summary>
    private static IEnumerable<Solid> Solidos(GeometryElement geo)
    {
        if (geo == null) yield break;
        foreach (GeometryObject obj in geo)
        {
            // Solids with volume at or below Tol are skipped, so empty solids never reach the
            // measurement.
            if (obj is Solid s && s.Volume > Tol) yield return s;
            else if (obj is GeometryInstance gi)
                foreach (Solid sg in Solidos(gi.GetInstanceGeometry()))
                    yield return sg;
        }
    }
}
