/*
 * Fills the four finish parameters of every placed room inside one transaction, then builds the
 * room schedule and optionally places it on a sheet. Ejecutar gathers the rooms and the tool's
 * generated DirectShapes once. For each room, Calcular looks at the generated shapes, thin floors,
 * thin non-structural walls and ceilings around it and returns a FinishRow. Escribir then writes
 * that row field by field. The count of changed rooms and of rooms with no floor or wall finish
 * feeds the final report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using static MelteLor.Comun.Tablas;

namespace MelteLor.Acabados;

/// <summary>
/// "Cuadro de acabados": por cada ambiente del modelo rellena sus parámetros
/// de acabado (piso, contrazócalo, muros y cielo) a partir de los elementos
/// que lo rodean, arma la tabla de ambientes y, si se pide, la coloca en una
/// lámina.
/// <br/><br/>
/// Solo reescribe los campos que cambiaron, para no marcar el proyecto como
/// modificado por nada.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CuadroAcabadosCommand : MelteLor.Comun.ComandoSeguro
{
    private const string Titulo = "Cuadro de acabados";

    /// <summary>Un metro en pies internos.</summary>
    private const double F = 3.280839895013123;

    protected override Result Ejecutar(
        ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return Ejecutar(commandData.Application, ref message);
    }

    public Result Ejecutar(UIApplication app, ref string message)
    {
        // When the gate refuses, the command ends as Cancelled before touching the document.
        if(!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;

        Document doc = ModoPrueba.Documento(app);
        if(doc == null || doc.IsFamilyDocument)
        {
            message = Resources.Messages.Modelo();
            return Result.Failed;
        }

        var ambientes = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .Cast<Room>()
            .Where(r => r.Area > 0 && r.Location != null)
            .ToList();
        if(ambientes.Count == 0)
        {
            Aviso.Mostrar(Resources.Messages.Titulo(), Resources.Messages.Vacio());
            return Result.Cancelled;
        }

        var dialogo = new Formulario(Resources.Messages.Titulo(), Resources.Messages.Descripcion() + Formulario.Pluralize(ambientes.Count, Resources.Messages.Ambiente(), Resources.Messages.Ambientes()) + Resources.Messages.FinDescripcion());
        dialogo.BotonAceptar = Resources.Messages.Aceptar();
        dialogo.SiNo(Resources.Messages.ConservarValores(), Resources.Messages.ConservarValoresAyuda(), true);
        dialogo.SiNo(Resources.Messages.CrearLamina(), Resources.Messages.CrearLaminaAyuda(), true);
        if(!dialogo.Mostrar(app)) return Result.Cancelled;
        // The first checkbox decides whether existing non-blank values survive when no finish is
        // found.
        bool dar = dialogo.LeerSiNo(Resources.Messages.ConservarValores());

        var informe = new List<string>();
        int conValor = 0, sinEstructura = 0;
        // Collected once and shared by every room; each room picks its own shapes by
        // ApplicationDataId, which is its UniqueId plus a suffix.
        var estructuras = new FilteredElementCollector(doc)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>()
            .Where(s => s.ApplicationId == Resources.Messages.IdAplicacion())
            .ToList();

        using(var t = new Transaction(doc, Resources.Messages.Tarea()))
        {
            FailureHandlingOptions fallos = t.GetFailureHandlingOptions();
            // Failures raised in this transaction go through SinAvisos.
            fallos.SetFailuresPreprocessor(new SinAvisos());
            t.SetFailureHandlingOptions(fallos);
            t.Start();

            foreach(Room r in ambientes)
            {
                FinishRow a = Calcular(doc, r, estructuras);
                // The four calls are summed with + rather than joined with ||, so every field is
                // written even after one reports a change. The room counts once if any call
                // returns 1.
                if(Escribir(r, BuiltInParameter.ROOM_FINISH_FLOOR, a.Piso, dar) +
                   Escribir(r, BuiltInParameter.ROOM_FINISH_BASE, a.Contrazocalo, dar) +
                   Escribir(r, BuiltInParameter.ROOM_FINISH_WALL, a.Muros, dar) +
                   Escribir(r, BuiltInParameter.ROOM_FINISH_CEILING, a.Cielo, dar) > 0)
                    conValor++;

                // Ceiling is ignored here: a room with only a ceiling still counts as having no
                // finish structure.
                if(a.Piso == null && a.Muros == null && a.Contrazocalo == null)
                    sinEstructura++;
            }

            var campos = new List<Campo>
            {
                new Campo(Resources.Messages.ColumnaAmbiente(), BuiltInParameter.ROOM_NUMBER, null, true),
                new Campo(Resources.Messages.ColumnaNombre(), BuiltInParameter.ROOM_NAME, null, true),
                new Campo(Resources.Messages.ColumnaPerimetro(), BuiltInParameter.ROOM_PERIMETER),
                new Campo(Resources.Messages.ColumnaPiso(), BuiltInParameter.ROOM_FINISH_FLOOR),
                new Campo(Resources.Messages.ColumnaContrazocalo(), BuiltInParameter.ROOM_FINISH_BASE),
                new Campo(Resources.Messages.ColumnaMuros(), BuiltInParameter.ROOM_FINISH_WALL),
                new Campo(Resources.Messages.ColumnaCielo(), BuiltInParameter.ROOM_FINISH_CEILING),
                new Campo(Resources.Messages.ColumnaSuperficie(), BuiltInParameter.ROOM_AREA, null, false, false, true),
            };

            // The schedule is created inside the same transaction as the parameter writes, so both
            // commit together.
            ViewSchedule tabla = Tablas.Crear(doc, BuiltInCategory.OST_Rooms, Resources.Messages.Nombre(), campos, true);
            if(dialogo.LeerSiNo(Resources.Messages.CrearLamina()))
            {
                ViewSheet lamina = Tablas.EnLamina(doc, Resources.Messages.Lamina(), Resources.Messages.NombreLamina(), new List<ViewSchedule> { tabla });
                informe.Add(Resources.Messages.InformeLamina() + lamina.SheetNumber + Resources.Messages.SeparadorLamina() + lamina.Name + Resources.Messages.InformeLaminaFin());
            }

            // The report is shown only after the commit succeeds.
            t.Commit();
            if(sinEstructura > 0)
                informe.Add(string.Format(Resources.Messages.SinEstructura(), sinEstructura));
            informe.Add(Resources.Messages.InformeAgregado());

            Informe.Mostrar(Resources.Messages.Titulo(), string.Format(Resources.Messages.Resumen(), conValor, ambientes.Count), informe);
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Escribe el valor en el parámetro del ambiente y devuelve 1 si lo
    /// cambió. Sin valor, deja el que ya tenga cuando
    /// <paramref name="dar"/> pide conservarlo y, si no, pone el texto de
    /// acabado vacío.
    /// </summary>
    private static int Escribir(Room r, BuiltInParameter cual, string valor, bool dar)
    {
        Parameter p = r.get_Parameter(cual);
        // Missing or read-only parameters are skipped and never count as a change.
        if(p == null || p.IsReadOnly) return 0;

        if(valor == null)
        {
            // With dar set, a non-blank current value is kept untouched.
            if(dar && !string.IsNullOrWhiteSpace(p.AsString()))
                return 0;

            // The empty-finish text is written only if it differs, and it never counts toward the
            // changed total.
            if(p.AsString() != Resources.Messages.VacioEnMuros())
                p.Set(Resources.Messages.VacioEnMuros());
            return 0;
        }

        // Equal text is not rewritten, so unchanged rooms stay unmodified.
        if(p.AsString() == valor) return 0;
        p.Set(valor);
        return 1;
    }

    /// <summary>
    /// Busca los acabados de un ambiente. El piso sale de la forma generada
    /// para el ambiente o, si no la hay, de la losa delgada que quede a su
    /// altura bajo el punto del ambiente; los muros delgados que lo rodean van
    /// al contrazócalo si son bajos y arrancan del piso, y a los muros si no;
    /// el revestimiento generado se agrega a los muros con su altura, y el
    /// cielo es el primer cielorraso que haya encima del ambiente.
    /// </summary>
    private static FinishRow Calcular(Document doc, Room r, List<DirectShape> estructuras)
    {
        // z0 is the level elevation plus the room's lower offset; a missing level or offset counts
        // as 0.
        double z0 = (r.Level?.ProjectElevation ?? 0)
                  + (r.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0);
        XYZ c = ((LocationPoint)r.Location).Point;

        BoundingBoxXYZ bb = r.get_BoundingBox(null);
        // The room box is grown by 0.5 ft on every side to catch walls sitting on its edge. With
        // no box, acotado is null and the wall search is skipped entirely.
        Outline acotado = bb != null
            ? new Outline(bb.Min - new XYZ(0.5, 0.5, 0.5), bb.Max + new XYZ(0.5, 0.5, 0.5))
            : null;

        // La altura del ambiente se toma de al menos un metro.
        double h = r.UnboundedHeight;
        double z1 = z0 + Math.Max(h, F);

        // A generated floor shape wins over modelled floors; its type name is passed through
        // Limpiar.
        string piso = estructuras.Where(s => s.ApplicationDataId == r.UniqueId + Resources.Messages.SufijoPiso())
                                 .Select(s => Limpiar(doc.GetElement(s.GetTypeId())?.Name))
                                 .FirstOrDefault(m => m != null);
        if(piso == null)
        {
            // Losas bajo el punto del ambiente cuyo tope queda cerca del nivel
            // del piso, de la más alta a la más baja.
            var espesores = new FilteredElementCollector(doc)
                .OfClass(typeof(Floor))
                .Cast<Floor>()
                .Where(f =>
                {
                    BoundingBoxXYZ fbb = f.get_BoundingBox(null);
                    return fbb != null
                        && fbb.Min.X <= c.X && fbb.Max.X >= c.X
                        && fbb.Min.Y <= c.Y && fbb.Max.Y >= c.Y
                        && fbb.Max.Z > z0 - 100.0 / 304.8 && fbb.Max.Z < z0 + 150.0 / 304.8;
                })
                .OrderByDescending(f => f.get_BoundingBox(null).Max.Z)
                .ToList();

            // Primero la más alta de hasta 6 cm de espesor; si no hay, la más alta.
            Floor cierre = espesores.FirstOrDefault(f => (f.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 1) <= 60.0 / 304.8)
                        ?? espesores.FirstOrDefault();
            if(cierre != null) piso = De(doc, cierre);
        }

        var contrazocalos = new List<string>();
        var muros = new List<string>();
        if(acotado != null)
        {
            foreach(Wall m in new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .WherePasses(new BoundingBoxIntersectsFilter(acotado))
                .Cast<Wall>())
            {
                // Only walls up to 40 mm thick are taken as finish layers.
                if(m.Width > 40.0 / 304.8) continue;
                LocationCurve lc = m.Location as LocationCurve;
                if(lc == null) continue;

                // Los muros estructurales no son acabados.
                if(m.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1) continue;

                XYZ pm = lc.Curve.Evaluate(0.5, true);
                // For a curved wall this is the chord direction; norte is its horizontal
                // perpendicular.
                XYZ dir = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
                XYZ norte = new XYZ(-dir.Y, dir.X, 0);

                // Basta con que uno de los dos lados del muro, a 10 cm y a
                // 10 cm sobre el piso, quede dentro del ambiente.
                if(!new[] { norte, -norte }.Any(n => r.IsPointInRoom(new XYZ(pm.X + n.X * 0.1 * F, pm.Y + n.Y * 0.1 * F, z0 + 100.0 / 304.8))))
                    continue;

                BoundingBoxXYZ mbb = m.get_BoundingBox(null);
                // The wall's box must overlap the span from z0 + 50 mm to z1 − 50 mm. With z0 = 0
                // and z1 = 2.7 m, a wall starting at 2.68 m is dropped.
                if(mbb == null || mbb.Min.Z > z1 - 50.0 / 304.8 || mbb.Max.Z < z0 + 50.0 / 304.8)
                    continue;

                // Lo que arranca del piso y no pasa de 35 cm es contrazócalo.
                (mbb.Min.Z <= z0 + 100.0 / 304.8 && mbb.Max.Z - mbb.Min.Z <= 350.0 / 304.8 ? contrazocalos : muros).Add(De(doc, m));
            }
        }

        var revestimientos = estructuras
            .Where(s => s.ApplicationDataId == r.UniqueId + Resources.Messages.SufijoRevestimiento())
            .ToList();

        if(revestimientos.Count > 0)
        {
            // The height is the tallest shape top above z0; a shape without a box adds 0. Only the
            // first shape's type name is used, and dividing by F gives meters.
            double nn = revestimientos.Max(s => s.get_BoundingBox(null)?.Max.Z ?? z0) - z0;
            muros.Add(string.Format(Resources.Messages.Revestimiento(),
                Limpiar(doc.GetElement(revestimientos[0].GetTypeId())?.Name), nn / F));
        }

        // El cielorraso más bajo cuya cara inferior queda entre el piso y seis
        // metros por encima, sobre el punto del ambiente.
        Element cielorraso = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Ceilings)
            .WhereElementIsNotElementType()
            .Where(s =>
            {
                BoundingBoxXYZ ebb = s.get_BoundingBox(null);
                return ebb != null
                    && ebb.Min.X <= c.X && ebb.Max.X >= c.X && ebb.Min.Y <= c.Y && ebb.Max.Y >= c.Y
                    && ebb.Min.Z > z0 && ebb.Min.Z < z0 + 6.0 * F;
            })
            .OrderBy(s => s.get_BoundingBox(null).Min.Z)
            .FirstOrDefault();

        // Empty lists become null through JoinDistinct, which Escribir treats as no value found.
        return new FinishRow(piso, JoinDistinct(contrazocalos), JoinDistinct(muros), cielorraso != null ? De(doc, cielorraso) : null);
    }

    private static string De(Document doc, Element e)
    {
        Element tipo = doc.GetElement(e.GetTypeId());
        string trabajo = tipo?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)?.AsString();
        // Type comments take priority when not blank; otherwise the type name is used, and the
        // element's own name when there is no type.
        return !string.IsNullOrWhiteSpace(trabajo) ? trabajo : tipo?.Name ?? e.Name;
    }

    /// <summary>
    /// Quita del nombre del tipo lo que no debe aparecer en la tabla de
    /// acabados.
    /// </summary>
    private static string Limpiar(string nombre)
    {
        // Null passes through as null; the result is trimmed after the replacement.
        return nombre != null ? Regex.Replace(nombre, Resources.Messages.PatronLimpieza(), Resources.Messages.Reemplazo()).Trim() : null;
    }

    internal static string JoinDistinct(List<string> valores)
    {
        // Duplicates are removed before joining; an empty list gives null rather than an empty
        // string.
        return valores.Count != 0 ? string.Join(Resources.Messages.Separador(), valores.Distinct()) : null;
    }

    /// <summary>
    /// Los cuatro acabados de un ambiente: qué lleva el piso, con qué se
    /// terminan los contrazócalos, en qué terminan los muros y en qué queda
    /// el cielo.
    /// </summary>
    private sealed record FinishRow(string Piso, string Contrazocalo, string Muros, string Cielo);
}
