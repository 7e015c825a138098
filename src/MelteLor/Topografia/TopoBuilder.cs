/*
 * Turns a list of Revit-internal points, or an elevation grid fetched for a south, west, north and
 * east box, into a Toposolid of a chosen type hosted on a level. CrearDesdeMapa downloads the grid
 * and PuntosDesdeMalla hands it to UbicacionTerreno.AInterno for placement. CrearDesdePuntos
 * checks the point count and merges points that share an X/Y cell. Then, in one transaction, it
 * may swap the type for a thicker sibling, gives the type a terrain material when none of its
 * layers has one, and creates the solid. AvisoGrosor is static shared state: it is cleared at each
 * creation and filled only when a thicker type is used, so callers read it after the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Geometry;

namespace MelteLor.Topografia;

/// <summary>
/// Construye un Toposolid (superficie topográfica de Revit 2024+) a partir de puntos X/Y/Z
/// o de una malla de elevación descargada.
/// </summary>
public static class TopoBuilder
{
    /// <summary>
    /// The limit is checked against the raw count before duplicates are merged, so 10001 input
    /// points are rejected even if many of them would merge.
    /// </summary>
    public const int MaximoPuntos = 10000;

    /// <summary>Aviso permanente sobre la naturaleza y la resolución de estos datos.</summary>
    public const string AvisoResolucion =
        "Modelo de elevación de ~30 m de resolución: sirve para anteproyecto y emplazamiento; "
        + "no reemplaza el levantamiento topográfico.";

    /// <summary>
    /// Se rellena cuando el macizo se engrosó para cubrir el relieve (caso de desnivel grande).
    /// Se borra al empezar cada creación.
    /// </summary>
    public static string? AvisoGrosor { get; private set; }

    /// <summary>
    /// Si ninguna capa del tipo tiene material, se les asigna a todas el material de terreno
    /// (creándolo si aún no existe en el documento).
    /// </summary>
    private static void AsignarMaterialDeReferencia(Document doc, ElementId colegiosId)
    {
        // Called only from CrearDesdePuntos once the document is modifiable, since creating a
        // material and setting a compound structure both change the document.
        try
        {
            if (doc.GetElement(colegiosId) is not HostObjAttributes tipo) return;
            // GetCompoundStructure returns a copy, so edits only reach the type through
            // SetCompoundStructure at the end.
            var cs = tipo.GetCompoundStructure();
            if (cs == null || cs.LayerCount == 0) return;
            // One layer that already has a material is enough to leave every layer untouched, so a
            // partly painted type is never overwritten.
            if (Enumerable.Range(0, cs.LayerCount).Any(i => cs.GetMaterialId(i) != ElementId.InvalidElementId))
                return;

            // The lookup uses the exact name, so repeated runs reuse one material instead of
            // creating one per terrain.
            var material = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .FirstOrDefault(m => m.Name == "MelteLor Terreno");
            if (material == null)
            {
                material = doc.GetElement(Material.Create(doc,
                    "MelteLor Terreno")) as Material;
                if (material == null) return;
                // Only a newly created material gets this color and appearance; an existing
                // material with that name is used as found.
                material.Color = new Color(150, 128, 100);
                MaterialAppearance.ApplyAppearance(doc, material,
                    new[] { "Tierra", "Terreno", "Suelo", "Tierra natural" });
            }
            // Every layer gets the same material, including the widened last layer of a sibling
            // type created just before.
            for (int i = 0; i < cs.LayerCount; i++) cs.SetMaterialId(i, material.Id);
            tipo.SetCompoundStructure(cs);
        }
        catch (Exception)
        {
            // El material es opcional: si no se puede asignar, se sigue sin él.
        }
    }

    /// <summary>
    /// Si el grosor del tipo no alcanza a cubrir el desnivel bajo el nivel, se usa (o se crea)
    /// un tipo hermano con la última capa ensanchada hasta el grosor necesario.
    /// </summary>
    private static ElementId MaterializarTipoSegunRelieve(
        Document doc, ElementId tipoId, ElementId nivelId, IList<XYZ> puntos)
    {
        // A missing type, missing level or empty point list keeps the given type instead of
        // failing.
        if (doc.GetElement(tipoId) is not ToposolidType tipo
            || doc.GetElement(nivelId) is not Level nivel
            || puntos.Count == 0)
        {
            return tipoId;
        }
        var cs = tipo.GetCompoundStructure();
        if (cs == null || cs.LayerCount == 0) return tipoId;
        // Widths and elevations are in feet here; metres appear only in the type name and in the
        // notice.
        double grosor = cs.GetWidth();                                // pies
        double cotaMinima = puntos.Min(p => p.Z);
        // Depth of the lowest point below the level; it is negative when all points are above the
        // level.
        double relieve = nivel.ProjectElevation - cotaMinima;        // bajo el nivel
        // The type is kept while the relief stays below its width minus a fixed margin.
        if (relieve <= grosor - 0.06561679790026247) return tipoId;  // cabe en el grosor del tipo

        // Múltiplo de 0,5 m: que varias parcelas compartan un mismo tipo cuando el desnivel sea parecido.
        double grosorMetros = Math.Ceiling((relieve + grosor) / 3.280839895013123 * 2.0) / 2.0;
        // Example: a 1 m type with the lowest point 3.7 m under the level gives (3.7 + 1) × 2 =
        // 9.4, rounded up to 10, so 5.0 m. The 1e-3 ft tolerance keeps the original type when the
        // rounded total is not really wider.
        if (grosorMetros * 3.280839895013123 <= grosor + 1e-3) return tipoId;

        // Invariant culture keeps a decimal point in names such as "Base 4.5 m", so the same depth
        // finds the same sibling in any locale.
        var nombre = string.Format(CultureInfo.InvariantCulture, "{0} {1} m", tipo.Name, grosorMetros);
        // A sibling that already has this name is reused as it is, without rechecking its width.
        var hermano = new FilteredElementCollector(doc).OfClass(typeof(ToposolidType))
            .Cast<ToposolidType>().FirstOrDefault(t => ((Element)t).Name == nombre);
        if (hermano == null)
        {
            // Duplicate copies every layer of the original, so only the last layer changes. In the
            // example it grows by 5.0 m − 1 m = 4 m, applied in feet.
            hermano = (ToposolidType)tipo.Duplicate(nombre);
            var csH = hermano.GetCompoundStructure();
            int capa = csH.LayerCount - 1;
            csH.SetLayerWidth(capa, csH.GetLayerWidth(capa) + (grosorMetros * 3.280839895013123 - grosor));
            hermano.SetCompoundStructure(csH);
        }
        // The notice is set both when the sibling is created and when it is reused, with depths
        // shown in metres to one decimal.
        AvisoGrosor =
            $"El terreno sale a {relieve / 3.280839895013123:N1} m por debajo de {nivel.Name}, que "
            + $"{doc.Application.VersionNumber} admite como máximo {grosor / 3.280839895013123:N1} m en un macizo: para "
            + $"cubrirlo se ha creado el tipo «{nombre}».";
        return hermano.Id;
    }

    /// <summary>
    /// Crea un Toposolid. Todo el trabajo va dentro de una transacción con un solo retorno.
    /// </summary>
    public static Toposolid CrearDesdePuntos(
        Document doc,
        IList<XYZ> puntos,
        ElementId tipoId,
        ElementId nivelId)
    {
        if (doc == null) throw new ArgumentNullException(nameof(doc));
        if (puntos == null || puntos.Count < 3)
            throw new ArgumentException("Se necesitan al menos 3 puntos para generar el terreno.");
        if (puntos.Count > MaximoPuntos)
            throw new ArgumentException($"Demasiados puntos ({puntos.Count}); el máximo es {MaximoPuntos}.");

        // Fusiona los vértices coincidentes: el Toposolid no acepta puntos repetidos.
        IList<XYZ> limpios = QuitarDuplicados(puntos);
        // Cleared before either branch runs, so a notice from an earlier call never carries over
        // into this one.
        AvisoGrosor = null;

        // Si ya hay una transacción abierta, no se anida: dentro solo se añade la geometría.
        if (doc.IsModifiable)
        {
            // Same steps as the transactional branch and in the same order: the type is settled
            // before its material is checked and before the solid uses it.
            tipoId = MaterializarTipoSegunRelieve(doc, tipoId, nivelId, limpios);
            AsignarMaterialDeReferencia(doc, tipoId);
            return Toposolid.Create(doc, limpios, tipoId, nivelId);
        }

        // Disposed at the end of scope; Commit or RollBack below ends it first.
        using var tx = new Transaction(doc, "MelteLor: crear terreno topográfico");
        var opts = tx.GetFailureHandlingOptions();
        // The SinAvisos preprocessor is attached before Start, so it is in force when the
        // transaction commits.
        opts.SetFailuresPreprocessor(new MelteLor.Comun.SinAvisos());
        tx.SetFailureHandlingOptions(opts);
        tx.Start();
        try
        {
            tipoId = MaterializarTipoSegunRelieve(doc, tipoId, nivelId, limpios);
            AsignarMaterialDeReferencia(doc, tipoId);
            var t = Toposolid.Create(doc, limpios, tipoId, nivelId);
            tx.Commit();
            return t;
        }
        catch
        {
            // Rolling back also undoes any type or material created earlier in this transaction,
            // and then the original exception propagates.
            if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Descarga la malla en un hilo del grupo de subprocesos y espera su resultado.
    /// </summary>
    public static MallaElevacion DescargarMalla(
        double sur, double oeste, double norte, double este, double pasoMetros)
    {
        var rect = Rectangulo.Desde(sur, oeste, norte, este);
        // The asynchronous download runs on a pool thread, so its continuations don't need the
        // calling thread, which stays blocked until the grid arrives.
        return Task.Run(() => new DescargaTerrarium().MallaAsync(rect, pasoMetros)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Convierte la malla en puntos internos de Revit, referidos a su centro.
    /// </summary>
    public static IList<XYZ> PuntosDesdeMalla(
        Document doc, MallaElevacion malla, ModoUbicacion ubicacion, ModoCota cota, Level nivel)
    {
        // The grid's own centre and AlturaCentro become the reference, so in relative modes the
        // centre lands on the anchor point and on the level.
        var c = malla.CentroUtm();
        return UbicacionTerreno.AInterno(doc, malla.PuntosUtm(),
            (c.Este, c.Norte, malla.AlturaCentro), ubicacion, cota, nivel);
    }

    /// <summary>Descarga la malla y crea el terreno del área indicada.</summary>
    public static Toposolid CrearDesdeMapa(
        Document doc,
        double sur, double oeste, double norte, double este,
        double pasoMetros, ElementId tipoId, ElementId nivelId,
        int modoUbicacion = 0,
        int modoCota = 0)
    {
        // The download runs before the level is checked, so an invalid level is reported only
        // after the network call.
        var malla = DescargarMalla(sur, oeste, norte, este, pasoMetros);
        var nivel = doc.GetElement(nivelId) as Level
                    ?? throw new ArgumentException("El nivel elegido no es válido.");
        // The integer modes are cast straight to the enums; the defaults of 0 select value 0 of
        // each enum.
        var puntos = PuntosDesdeMalla(doc, malla, (ModoUbicacion)modoUbicacion, (ModoCota)modoCota, nivel);
        // Map points go through the same checks, merge and transaction as manually entered points.
        return CrearDesdePuntos(doc, puntos, tipoId, nivelId);
    }

    /// <summary>Tipos de terreno del documento, ordenados por nombre.</summary>
    public static IList<ToposolidType> Tipos(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ToposolidType))
            .Cast<ToposolidType>().OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Ordered by project elevation, lowest first, unlike Tipos, which sorts by name.
    /// </summary>
    public static IList<Level> Niveles(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Level))
            .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();

    /// <summary>Umbral al milímetro en unidades internas (pies).</summary>
    private static IList<XYZ> QuitarDuplicados(IList<XYZ> puntos)
    {
        const double tolerancia = 0.001 * 3.280839895013123; // 1 mm, en pies
        var vistos = new HashSet<(long, long)>();
        // Input order is kept, and the first point of each cell is the one that stays.
        var limpios = new List<XYZ>(puntos.Count);
        foreach (var p in puntos)
        {
            // Only X and Y form the key, so two points in the same 1 mm cell keep the first one
            // whatever its Z. Example: X/tolerance values of 0.4 and 0.6 round to 0 and 1, so
            // points 0.2 mm apart can both stay.
            var clave = ((long)Math.Round(p.X / tolerancia), (long)Math.Round(p.Y / tolerancia));
            if (vistos.Add(clave)) limpios.Add(p);
        }
        return limpios;
    }
}
