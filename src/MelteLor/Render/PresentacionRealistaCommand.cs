/*
 * Collects render settings through a form and exports the 3D view into a new per-project folder.
 * It then writes the settings, the camera and the room outlines to a JSON file in that folder, and
 * starts the resolved executable on a script that sits beside the assembly. Ejecutar runs these
 * steps in order and stops with Cancelled or Failed at the first missing piece: licence, document,
 * 3D view, executable, script, export origin or process start. The export's Origen is shared by
 * flecha, vistaTercera and recintos, so every coordinate is shifted against the same reference.
 * ModoPrueba changes how the view is chosen, skips the path prompt and the progress window, and
 * records a summary line.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Attributes;
using App.Icons;
using MelteLor.Comun;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MelteLor.Render;

/// <summary>Presentación realista: exporta la vista 3D y sus recintos, escribe los parámetros del render (calidad, hora,
/// cámara y contornos de los recintos) en un JSON y lanza Blender en segundo plano, con su registro en una carpeta nueva
/// del proyecto. El usuario sigue trabajando mientras tanto.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class PresentacionRealistaCommand : ComandoSeguro
{
    /// <summary>Nombre del comando en las cintas y la ayuda.</summary>
    internal const string Titulo = "Presentación realista";
    /// <summary>
    /// Each label array is index-aligned with its value array (Horas with HorasValor, Ambientes
    /// with AmbientesValor). The form returns the chosen index and Ejecutar maps it back to a
    /// value. Calidades has no value array, so its index is written as is.
    /// </summary>
    private static readonly string[] Calidades = [Resources.Messages.BHT(), Resources.Messages.BHt(), Resources.Messages.BHU()];
    private static readonly string[] Horas = [Resources.Messages.BHu(), Resources.Messages.BHV(), Resources.Messages.BHv(), Resources.Messages.BHW()];
    private static readonly double[] HorasValor = [9d, 12d, 16.5, -1d];
    private static readonly string[] Ambientes = [Resources.Messages.BHw(), Resources.Messages.BHX(), Resources.Messages.BHx(), Resources.Messages.BHY()];
    private static readonly int[] AmbientesValor = [0, 3, 6, 99];
    /// <summary>
    /// Metres per foot. Revit model lengths come in feet and are scaled by this, and areas by its
    /// square.
    /// </summary>
    private const double Pie = 0.3048;

    /// <summary>
    /// Forwards to the public overload, so the same flow can run from a UIApplication alone.
    /// </summary>
    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        => Ejecutar(commandData.Application, ref message);

    /// <summary>Cuerpo público reutilizable: presenta el formulario, exporta el modelo y lanza el render.</summary>
    public Result Ejecutar(UIApplication app, ref string message)
    {
        // The licence check runs before the document is touched; a refusal returns Cancelled
        // without setting message.
        if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
        Document? doc = ModoPrueba.Documento(app);
        if (doc is null || doc.IsFamilyDocument) { message = Resources.Messages.ZU(); return Result.Failed; }

        View3D? view = vista3dParaExportarDam(doc);
        if (view is null) { Aviso.Mostrar(Resources.Messages.aBN(), Resources.Messages.Bgy()); return Result.Cancelled; }

        // An installed path is tried first. The user is asked for one only outside test mode, so
        // tests never block on a prompt.
        string? blender = RevitLocator.ResolveInstallPath() ?? (ModoPrueba.Activo ? null : RevitLocator.PromptForPath());
        if (blender is null) { Aviso.Mostrar(Resources.Messages.aBN(), Resources.Messages.BgZ()); return Result.Cancelled; }
        // The script path is resolved relative to the add-in assembly's folder and checked for
        // existence before any form or export work.
        string archivo = Path.Combine(Path.GetDirectoryName(typeof(PresentacionRealistaCommand).Assembly.Location) ?? Resources.Messages.bu(), Resources.Messages.aBi(), Resources.Messages.Bgz());
        if (!File.Exists(archivo)) { Aviso.Mostrar(Resources.Messages.aBN(), Resources.Messages.BHA() + archivo + Resources.Messages.BHa()); return Result.Failed; }

        // Only rooms with positive area and a location are kept, so other rooms never reach the
        // form's count or the JSON.
        var conRooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).Cast<Room>().Where(r => r.Area > 0 && r.Location is not null).ToList();
        var formulario = new Formulario(Resources.Messages.aBN(), Resources.Messages.BHB() + view.Name + Resources.Messages.BHb());
        formulario.BotonAceptar = Resources.Messages.BHC();
        formulario.Opcion(Resources.Messages.BHc(), Resources.Messages.BHD(), Calidades, 1, true);
        formulario.Opcion(Resources.Messages.BHd(), Resources.Messages.BHE(), Horas, 2, true);
        formulario.SiNo(Resources.Messages.BHe(), Resources.Messages.BHF(), true);
        formulario.SiNo(Resources.Messages.BHf(), Resources.Messages.BHG(), true);
        // Room lighting options are added only when such rooms exist. Otherwise a note takes their
        // place, and those keys are not read back from the form.
        if (conRooms.Count > 0)
        {
            formulario.Opcion(Resources.Messages.XK(), Resources.Messages.BHg() + Formulario.Pluralize(conRooms.Count, Resources.Messages.BHH(), Resources.Messages.BHh()), Ambientes, 2, true);
            formulario.SiNo(Resources.Messages.abD(), Resources.Messages.BHI(), true);
        }
        else formulario.Nota(Resources.Messages.BHi());
        formulario.Nota(Resources.Messages.BHJ());
        if (!formulario.Mostrar(app)) return Result.Cancelled;

        int calidad = formulario.LeerOpcion(Resources.Messages.BHc());
        // The chosen index is clamped into the array, so a reading of 5 becomes index 3 and -1
        // becomes index 0.
        double hora = HorasValor[Math.Max(0, Math.Min(HorasValor.Length - 1, formulario.LeerOpcion(Resources.Messages.BHd())))];
        // With no rooms, the lighting value is 0 and the selection flag is false, whatever the
        // form holds.
        int ambientes = conRooms.Count > 0 ? AmbientesValor[Math.Max(0, Math.Min(AmbientesValor.Length - 1, formulario.LeerOpcion(Resources.Messages.XK())))] : 0;
        bool ambientesSeleccion = conRooms.Count > 0 && formulario.LeerSiNo(Resources.Messages.abD());

        // The folder is created before the export so that the exporter and the JSON both write
        // into it; it stays if a later step fails.
        string carpeta = carpeta_dameNueva(doc);
        ExportResult opciones;
        try { opciones = GeometryExporter.Export(doc, view, carpeta); }
        catch (Exception e) { Aviso.Mostrar(Resources.Messages.aBN(), Resources.Messages.Bfa() + e.Message); return Result.Failed; }
        // Without an export origin there is nothing to shift the camera and rooms against, so the
        // run fails before any JSON is written.
        if (opciones.Origen is null) { Aviso.Mostrar(Resources.Messages.aBN(), Resources.Messages.Wy()); return Result.Failed; }
        // The keys reuse the form's option keys, so each setting is stored under the name it was
        // read with. Room outlines are computed only when lighting or selection needs them;
        // otherwise an empty list is stored.
        var entrada = new Dictionary<string, object?>
        {
            [Resources.Messages.BHj()] = opciones.Ruta, [Resources.Messages.BHK()] = Path.Combine(carpeta, Resources.Messages.Wz()), [Resources.Messages.BHk()] = doc.Title,
            [Resources.Messages.BHc()] = calidad, [Resources.Messages.BHd()] = hora, [Resources.Messages.Xg()] = DateTime.Today.ToString(Resources.Messages.BHL()),
            [Resources.Messages.BHe()] = formulario.LeerSiNo(Resources.Messages.BHe()), [Resources.Messages.BHf()] = formulario.LeerSiNo(Resources.Messages.BHf()),
            [Resources.Messages.XK()] = ambientes, [Resources.Messages.abD()] = ambientesSeleccion,
            [Resources.Messages.aHS()] = vistaTercera(view, opciones.Origen),
            [Resources.Messages.BHh()] = ambientes > 0 || ambientesSeleccion ? recintos(conRooms, opciones.Origen) : new List<object>()
        };
        string entradaRuta = Path.Combine(carpeta, Resources.Messages.BHl());
        // The path is passed to the process, so this file must exist before arranca runs.
        File.WriteAllText(entradaRuta, JsonSerializer.Serialize(entrada, new JsonSerializerOptions { WriteIndented = true }));

        Process proceso;
        try { proceso = arranca(blender, archivo, entradaRuta, carpeta); }
        catch (Exception e) { Aviso.Mostrar(Resources.Messages.aBN(), Resources.Messages.BHM() + e.Message); return Result.Failed; }
        // The room count is read back by casting the stored value to List<object>, which both
        // branches of the dictionary produce.
        ModoPrueba.Registrar(string.Format(Resources.Messages.BHm(), opciones.Triangulos, (entrada[Resources.Messages.BHh()] as List<object>)?.Count ?? 0) + Resources.Messages.BHN() + blender + Resources.Messages.BHn() + carpeta);
        // The command returns Succeeded without waiting for the process; outside test mode the
        // progress window tracks it.
        if (!ModoPrueba.Activo) ProgressWindow.Open(app.MainWindowHandle, proceso, carpeta);
        return Result.Succeeded;
    }

    private static View3D? vista3dParaExportarDam(Document doc)
    {
        if (ModoPrueba.Activo)
        {
            var vistas = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate).ToList();
            // Test mode picks the non-template 3D view whose name matches the test value, or the
            // first one when no value is set; a name with no match returns null.
            return ModoPrueba.Valores.TryGetValue(Resources.Messages.aHS(), out string? nombre) ? vistas.FirstOrDefault(v => v.Name == nombre) : vistas.FirstOrDefault();
        }
        // Outside test mode only the active view counts, and it must be a 3D view that is not a
        // template.
        if (doc.ActiveView is not View3D activa || activa.IsTemplate) return null;
        return activa;
    }

    /// <summary>Carpeta con el nombre del proyecto y la fecha, con sufijo numérico si ya existe — nunca pisa un render previo.</summary>
    private static string carpeta_dameNueva(Document doc)
    {
        // Characters that are invalid in file names become underscores; a null title uses a
        // resource fallback.
        string marca = new string((doc.Title ?? Resources.Messages.yF()).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.u(), Resources.Messages.BHO());
        string carpeta = Path.Combine(baseDir, marca + Resources.Messages.wg() + DateTime.Now.ToString(Resources.Messages.abR()));
        // Suffixes start at 2 and rise until no directory has that name, so an earlier render
        // folder is never reused.
        for (int i = 2; Directory.Exists(carpeta); i++) carpeta = Path.Combine(baseDir, marca + Resources.Messages.wg() + DateTime.Now.ToString(Resources.Messages.abR()) + Resources.Messages.wg() + i);
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>
    /// Converts a model point from feet to metres, offsets it by origen and rounds to three
    /// decimals. The first component is X minus origen[0], the second is Y plus origen[2], and the
    /// third is Z minus origen[1]. For example, X = 10 ft gives round(3.048 − origen[0], 3).
    /// </summary>
    private static double[] flecha(XYZ p, double[] origen) => [Math.Round(p.X * Pie - origen[0], 3), Math.Round(p.Y * Pie + origen[2], 3), Math.Round(p.Z * Pie - origen[1], 3)];
    /// <summary>
    /// Directions are unit vectors, so they are only normalized and rounded to five decimals, with
    /// no feet conversion or origin shift.
    /// </summary>
    private static double[] dir(XYZ p) { var d = p.Normalize(); return [Math.Round(d.X, 5), Math.Round(d.Y, 5), Math.Round(d.Z, 5)]; }
    /// <summary>
    /// Camera block: the perspective flag, the eye position through flecha, and the forward and up
    /// directions through dir.
    /// </summary>
    private static Dictionary<string, object?> vistaTercera(View3D v, double[] origen)
    {
        var o = v.GetOrientation();
        return new() { [Resources.Messages.BHo()] = v.IsPerspective, [Resources.Messages.BHP()] = flecha(o.EyePosition, origen), [Resources.Messages.BHp()] = dir(o.ForwardDirection), [Resources.Messages.Vm()] = dir(o.UpDirection) };
    }

    private static List<object> recintos(List<Room> rooms, double[] origen)
    {
        var lista = new List<object>();
        // Boundaries are measured at the finish faces of the bounding elements.
        var opciones = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        foreach (var room in rooms)
        {
            // Any exception while reading a room skips that room, so one failing room does not
            // stop the rest.
            try
            {
                var bordes = room.GetBoundarySegments(opciones);
                // Rooms without boundary loops are skipped. Only bordes[0] is used, so later loops
                // are not written.
                if (bordes is null || bordes.Count == 0) continue;
                var puntos = new List<XYZ>();
                foreach (var segmento in bordes[0])
                {
                    var teselado = segmento.GetCurve().Tessellate();
                    // Each segment's tessellation drops its last point, because the next segment
                    // starts there; four straight walls therefore give four points.
                    for (int i = 0; i < teselado.Count - 1; i++) puntos.Add(teselado[i]); // sin repetir el punto de cierre
                }
                // Fewer than three points cannot form an outline, so the room is skipped.
                if (puntos.Count < 3) continue;
                // Floor height is the level elevation (or the first outline point's Z when there
                // is no level) plus the base offset. For example, a level at 10 ft with a 0.5 ft
                // offset gives 10.5 ft, which flecha turns into round(3.2004 − origen[1], 3).
                double suelo = (room.Level?.ProjectElevation ?? puntos[0].Z) + room.BaseOffset;
                string nombre = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? room.Name;

                // Area is stored in square metres and unbounded height in metres, both to two
                // decimals; outline points keep only the first two flecha components.
                lista.Add(new Dictionary<string, object?>
                {
                    [Resources.Messages.iI()] = nombre, [Resources.Messages.aHJ()] = room.Level?.Name ?? Resources.Messages.bu(),
                    [Resources.Messages.XJ()] = Math.Round(room.Area * Pie * Pie, 2), [Resources.Messages.GP()] = Math.Round(room.UnboundedHeight * Pie, 2),
                    [Resources.Messages.Xj()] = flecha(new XYZ(0, 0, suelo), origen)[2],
                    [Resources.Messages.aHM()] = puntos.Select(p => { var f = flecha(p, origen); return new[] { f[0], f[1] }; }).ToList()
                });
            }
            catch { }
        }
        return lista;
    }

    /// <summary>
    /// Starts the process hidden, in the render folder, with standard output and error redirected
    /// into a log file there, and returns it while it is still running.
    /// </summary>
    private static Process arranca(string blender, string archivo, string entrada, string carpeta)
    {
        var info = new ProcessStartInfo(blender) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = carpeta };
        // The flags, the script path and the JSON path are appended in this order as separate
        // arguments.
        foreach (string s in new[] { Resources.Messages.BHQ(), Resources.Messages.BHq(), Resources.Messages.BHR(), archivo, Resources.Messages.BHr(), entrada })
            SystemHelpers.CreateArgumentList(info).Add(s);
        var proceso = Process.Start(info) ?? throw new InvalidOperationException(Resources.Messages.BHS());
        // Setting the priority can fail if the process has already exited; that failure is
        // ignored.
        try { proceso.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { /* no crítico */ }
        var log = new StreamWriter(Path.Combine(carpeta, Resources.Messages.BHs())) { AutoFlush = true };
        // Output and error events arrive on separate threads, so writes are serialized on the
        // writer. A null line marks the end of a stream and is not written.
        void escribe(string? linea) { if (linea is null) return; lock (log) log.WriteLine(linea); }
        proceso.OutputDataReceived += (_, e) => escribe(e.Data);
        proceso.ErrorDataReceived += (_, e) => escribe(e.Data);
        proceso.EnableRaisingEvents = true;
        // The parameterless WaitForExit also waits for the redirected streams to finish, so the
        // last lines are logged before the writer is disposed under the same lock.
        proceso.Exited += (_, _) => { try { proceso.WaitForExit(); lock (log) log.Dispose(); } catch { /* ya cerrado */ } };
        // Handlers are attached before the asynchronous reads begin, so no line is missed.
        proceso.BeginOutputReadLine();
        proceso.BeginErrorReadLine();
        return proceso;
    }
}
