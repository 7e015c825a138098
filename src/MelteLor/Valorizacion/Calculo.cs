/*
 * Measures the model for progress valuation and returns a ResultadoMedicion holding one Medicion
 * per measured element plus warning texts. Medir makes three passes that share a host table. The
 * first pass turns concrete elements into m³ entries and records each classified host's class,
 * counter value, bounding box, level and elevation. The rebar pass looks each bar's host up in
 * that table and inherits those values as a kg entry. The formwork pass matches elements set aside
 * in the first pass to the host whose box overlaps most, giving m² entries. AsegurarParametro
 * changes parameter bindings, so it needs an open transaction; the other public members only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor.Metrados;

namespace MelteLor.Valorizacion;

/// <summary>Medición del avance en Revit: volumen de concreto, peso de armadura y áreas por elemento, con su
/// nivel, cota y ejes cercanos.</summary>
public static class Calculo
{
    /// <summary>
    /// Name read by ReadCountParameter and also used to recognise an existing project parameter in
    /// AsegurarParametro.
    /// </summary>
    public const string Parametro = "PB_Valorizacion";
    /// <summary>
    /// Compared against existing shared parameters and bindings, and assigned to a newly created
    /// definition so that ParametroListo can find it later.
    /// </summary>
    private static readonly Guid GuidParametro = new("5e9c2b70-8a4d-4c3f-9b11-a1f4d2e6c803");
    private const double M3 = 0.0283168466;      // pies cúb. -> m³
    private const double M2 = 0.09290304;        //          -> m²

    /// <summary>
    /// These categories are both bound to the counter parameter and scanned by Medir's first pass.
    /// Rebar categories therefore also go through the concrete pass before the dedicated rebar
    /// pass.
    /// </summary>
    public static readonly BuiltInCategory[] Categorias =
    {
        BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation,
        BuiltInCategory.OST_Stairs,
        BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein,
    };

    /// <summary>Lectura pasiva del parámetro (sin tocar el modelo). 0 si el parámetro no existe o no es entero.</summary>
    public static int ReadCountParameter(Element e)
    {
        var p = e.LookupParameter(Parametro);
        // A missing parameter and a stored 0 give the same result, so callers cannot tell them
        // apart.
        return p == null || p.StorageType != StorageType.Integer ? 0 : p.AsInteger();
    }

    /// <summary>True si el estado del avance (el parámetro compartido) ya está en el modelo.</summary>
    public static bool ParametroListo(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
             .Cast<SharedParameterElement>().Any(p => p.GuidValue == GuidParametro);

    /// <summary>Crea (o reutiliza) el parámetro de estado del avance y lo enlaza a las categorías a revisar.</summary>
    public static void AsegurarParametro(Document doc)
    {
        var app = doc.Application;
        // Categories absent from the document or not accepting bound parameters are dropped, so
        // the binding can cover fewer categories than Categorias.
        var catsConParam = new CategorySet();
        foreach (var bic in Categorias)
        {
            var cat = Category.GetCategory(doc, bic);
            if (cat != null && cat.AllowsBoundParameters) catsConParam.Insert(cat);
        }

        // Existing bindings are searched first, by GUID for a shared parameter and by name for a
        // project parameter. A match ends the method without touching the shared parameter file.
        var it = doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext())
        {
            if (it.Key is ExternalDefinition ed && ed.GUID == GuidParametro)
            {
                // Only instance bindings are reused; a non-instance binding with this GUID lets
                // the loop continue and can end in the Insert below.
                if (it.Current is InstanceBinding ex)
                {
                    bool faltan = false;
                    // The binding is kept as is when it already covers every wanted category;
                    // extra bound categories do not force a change.
                    foreach (Category c in catsConParam) if (!ex.Categories.Contains(c)) { faltan = true; break; }
                    if (!faltan) return;
                    // ReInsert replaces the binding with exactly catsConParam, so any category
                    // bound outside that set is no longer bound.
                    doc.ParameterBindings.ReInsert(ed, new InstanceBinding(catsConParam), GroupTypeId.Data);
                    return;
                }
            }

            // Un parámetro de proyecto con el mismo nombre también se reutiliza.
            if (it.Key is InternalDefinition id && id.Name == Parametro)
            {
                if (it.Current is InstanceBinding ib)
                {
                    bool faltan = false;
                    foreach (Category c in catsConParam) if (!ib.Categories.Contains(c)) { faltan = true; break; }
                    if (faltan) doc.ParameterBindings.ReInsert(id, new InstanceBinding(catsConParam), GroupTypeId.Data);
                    return;
                }
            }
        }

        // The application-wide shared parameter file setting is saved here and put back in
        // finally, so the temporary file is only active during this call.
        var guardado = app.SharedParametersFilename;
        // Per-user file under ApplicationData; if it does not exist it is created holding only a
        // comment header line.
        string archivo = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                ".meltelor", "avance_compartidos.txt");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(archivo)!);
        if (!System.IO.File.Exists(archivo))
            System.IO.File.WriteAllText(archivo, "# RENTEDOR predictivo -- parámetros compartidos\n");
        try
        {
            app.SharedParametersFilename = archivo;
            var defFile = app.OpenSharedParameterFile();
            var grupo = defFile.Groups["RENTEDOR predictivo"] ?? defFile.Groups.Create("RENTEDOR predictivo");
            // An existing definition is found by name; in that case its GUID is whatever the file
            // already holds.
            var ext = grupo.Definitions[Parametro] as ExternalDefinition;
            if (ext == null)
            {
                var opt = new ExternalDefinitionCreationOptions(Parametro, SpecTypeId.Int.Integer)
                {
                    GUID = GuidParametro,
                    Description = "Marca interna de la valorización por baseline BIM: 1 = la pieza está hecha.",
                };
                // The fixed GUID is set so that ParametroListo and later binding searches
                // recognise the parameter.
                ext = grupo.Definitions.Create(opt) as ExternalDefinition;
            }
            doc.ParameterBindings.Insert(ext!, new InstanceBinding(catsConParam), GroupTypeId.Data);
        }
        finally
        {
            // Errors while restoring are swallowed so they cannot hide an exception thrown inside
            // the try block.
            try { app.SharedParametersFilename = guardado; } catch { }
        }
    }

    /// <summary>
    /// pres may be null; then no budget keys are passed to the classifier.
    /// </summary>
    public static ResultadoMedicion Medir(Document doc, Presupuesto? pres)
    {
        var res = new ResultadoMedicion();

        var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level))
            .Cast<Level>().ToDictionary(l => l.Id, l => l);
        var ejes = new Ejes(doc);

        // Claves de las partidas hoja del presupuesto; sin presupuesto el conjunto queda vacío.
        var claves = new HashSet<string>(
            pres == null ? Enumerable.Empty<string>() : pres.Hojas.Where(p => p.Clave.Length > 0).Select(p => p.Clave.Split('|')[0]));

        // Anfitriones de armadura con su clase, cantidad, caja, nivel y cota.
        var hostInfo = new Dictionary<ElementId, (string clase, int n, BoundingBoxXYZ bbox, string nivel, double cota)>();
        // Elements whose type name holds an excluded word are not measured as concrete; they are
        // kept for the formwork pass at the end.
        var anfitrionesSinClasificar = new List<(Element el, string tipo)>();
        int concretoSinClase = 0;
        int barrasHuerfanas = 0;
        var sinClaveEncofrado = new Dictionary<string, int>();
        var allowanceMuros = new HashSet<string>();
        // Keyed by UniqueId; for floors found here the tuple's second item is subtracted from the
        // concrete volume.
        var areMetricas = MetradoServicio.GetDirectShapeVolumes(doc);

        foreach (var bic in Categorias)
        foreach (var el in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
        {
            if (el is FamilyInstance fi && fi.SuperComponent != null) continue; // evita duplicar

            // A type name of "" is used when the element has no type.
            var tipo = doc.GetElement(el.GetTypeId())?.Name ?? "";
            if (MetradoServicio.ContainsExcludedWord(tipo)) { anfitrionesSinClasificar.Add((el, tipo)); continue; }

            // volumen de concreto del elemento
            double vol = 0.0;
            var matIds = el.GetMaterialIds(false);
            bool tieneAcero = false;
            // Only concrete materials add volume; any other material sets tieneAcero. A failing
            // GetMaterialVolume adds nothing.
            foreach (var mid in matIds)
            {
                if (!(doc.GetElement(mid) is Autodesk.Revit.DB.Material mat)) continue;
                if (MetradoServicio.IsConcreteMaterial(mat)) { try { vol += el.GetMaterialVolume(mid); } catch { } }
                else tieneAcero = true;
            }

            // 1e-9 cubic feet is the threshold used throughout for having a volume.
            var clase = Clasificador.ClaseDeElemento(el, tipo, vol > 1e-9, claves);

            // An element with no class is neither measured nor registered as a host, so bars
            // hosted in it are counted as orphans later.
            if (clase != null)
            {
                if (bic == BuiltInCategory.OST_Floors && vol > 1e-9 && areMetricas.TryGetValue(el.UniqueId, out var a))
                {
                    // Clamped at zero. For example, 2.0 ft³ minus 2.5 gives 0, and the floor then
                    // takes the no-volume branch below.
                    vol = Math.Max(0.0, vol - a.Item2);
                }
                else if (bic == BuiltInCategory.OST_Floors && vol > 1e-9
                         && tipo.IndexOf("principal", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only the type name is kept, for a warning at the end; the volume is not
                    // changed here.
                    allowanceMuros.Add(tipo);
                }

                // Sin volumen de concreto: se recurre al volumen del anfitrión y, si no hay, al geométrico.
                if (vol <= 1e-9)
                {
                    bool esMuroOLosa = bic == BuiltInCategory.OST_Floors || bic == BuiltInCategory.OST_Walls;
                    // Non-wall, non-floor elements that have a non-concrete material and no
                    // formwork word in the type name are skipped without a warning.
                    if (tieneAcero && !NombreMedible(tipo) && !esMuroOLosa) continue;
                    if (esMuroOLosa && !NombreMedible(tipo))
                    {
                        // Walls and floors without volume and without a formwork word are counted
                        // per type name for a warning.
                        sinClaveEncofrado.TryGetValue(tipo, out int previas);
                        sinClaveEncofrado[tipo] = previas + 1;
                        continue;
                    }
                    // Fallbacks in order: the computed host volume parameter, then the summed
                    // solid volume of the geometry.
                    vol = el.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0.0;
                    if (vol <= 1e-9) vol = VolumenGeometrico(el);
                }

                var bbox = el.get_BoundingBox(null);
                var nv = MetradoServicio.NivelDe(doc, el, niveles);
                int nInstancia = ReadCountParameter(el);

                // The host is registered before the zero-volume check, so an element measured as 0
                // can still carry rebar and formwork. A null box keeps it out of the table, so its
                // bars become orphans.
                if (bbox != null)
                    hostInfo[el.Id] = (clase, nInstancia, bbox, nv.Item1, nv.Item2);

                // Counted only for the warning; no m³ entry is written.
                if (vol <= 1e-9) { concretoSinClase++; continue; }

                // Converted from cubic feet, for example 10 ft³ × 0.0283168466 = 0.283 m³.
                res.Mediciones.Add(new Medicion { Element = el, Clase = clase, Medida = "m³", Valor = vol * M3,
                                                  Number = nInstancia, Nivel = nv.Item1, Cota = nv.Item2,
                                                  Axis = ejes.Cerca(Centro(bbox)) });
            }
        }

        // Passed to every GetBarWeight call in this pass, so it is shared across all bars.
        var areInfo = new Dictionary<ElementId, (string, double, double)>();

        // Only OST_Rebar is scanned here; area reinforcement elements get no kg entry from this
        // loop.
        var rebars = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rebar).WhereElementIsNotElementType();
        foreach (var el in rebars)
        {
            ElementId? aid = null;
            double longTot = 0.0;
            if (el is Autodesk.Revit.DB.Structure.Rebar r)
            { aid = r.GetHostId(); longTot = r.TotalLength; }
            else if (el is Autodesk.Revit.DB.Structure.RebarInSystem s)
            { aid = s.GetHostId(); longTot = s.TotalLength; }

            // Elements that are neither Rebar nor RebarInSystem have no host id and are skipped
            // without being counted.
            if (aid == null) continue;
            if (!hostInfo.TryGetValue(aid, out var hc)) { barrasHuerfanas++; continue; }

            // Bars whose type is not a RebarBarType are skipped silently.
            if (doc.GetElement(el.GetTypeId()) is Autodesk.Revit.DB.Structure.RebarBarType barType)
            {
                double kgm = MetradoServicio.GetBarWeight(barType, areInfo, res.Avisos).Item3;
                // TotalLength in feet times 0.3048 gives metres, multiplied by kg per metre. For
                // example, 32.81 ft is 10 m, and at 1.0 kg/m that is 10 kg.
                double kg = longTot * 0.3048 * kgm;

                // The bar takes its class, counter, level, elevation and nearest axes from its
                // host, not from itself.
                res.Mediciones.Add(new Medicion { Element = el, Clase = hc.clase, Medida = "kg", Valor = kg,
                                                  Number = hc.n, Nivel = hc.nivel, Cota = hc.cota,
                                                  Axis = ejes.Cerca(Centro(hc.bbox)) });
            }
        }

        int sinHost = 0;
        // The tolerance enlarges both boxes, so elements touching or slightly apart still count as
        // overlapping.
        double tolerancia = 0.16404199475065617; // 5 cm en pies
        var anfitriones = hostInfo.ToList();
        foreach (var (el, tipo) in anfitrionesSinClasificar)
        {
            double area = el.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0.0;
            if (area <= 1e-9) continue;
            var bbox = el.get_BoundingBox(null);
            if (bbox == null) continue;

            // The class taken from the formwork type name may be null; in that case the host's
            // class is used.
            string? clsE = Clasificador.ClaseDeEncofrado(tipo);
            ElementId? pidE = null; double best = 0;
            foreach (var kv in anfitriones)
            {
                var hi = kv.Value;
                double ov = OverlapVol(bbox, hi.bbox, tolerancia);
                if (ov <= 0) continue;
                // A host of the same class gets its overlap multiplied by 1000. For example, 0.5
                // becomes 500 and beats a 20 ft³ overlap with a host of another class.
                if (clsE != null && hi.clase == clsE) ov *= 1000.0;
                if (ov > best) { best = ov; pidE = kv.Key; }
            }

            // The element's own counter wins; the host's value is used only when the element's is
            // 0.
            int nE = ReadCountParameter(el); string nivE; double cotaE;
            if (pidE != null)
            {
                var pt = hostInfo[pidE];
                clsE ??= pt.clase;
                if (nE == 0) nE = pt.n;
                nivE = pt.nivel; cotaE = pt.cota;
            }
            else
            {
                // With no overlapping host and no class from the type name, the element is counted
                // for a warning and not measured.
                if (clsE == null) { sinHost++; continue; }
                var nv = MetradoServicio.NivelDe(doc, el, niveles);
                nivE = nv.Item1; cotaE = nv.Item2;
            }
            // Converted from square feet, for example 100 ft² × 0.09290304 = 9.29 m².
            res.Mediciones.Add(new Medicion { Element = el, Clase = clsE, Medida = "m²", Valor = area * M2, Number = nE, Nivel = nivE, Cota = cotaE, Axis = ejes.Cerca(Centro(bbox)) });
        }

        // These warnings follow any that GetBarWeight already appended to the same list.
        if (concretoSinClase > 0) res.Avisos.Add($"{concretoSinClase} elementos de concreto sin volumen (cantidades de materiales 0; su encofrado ya va) — se añadirán las partidas.");
        foreach (var nm in allowanceMuros)
            res.Avisos.Add($"Principal no contable {nm}: descontado usando PB_ContableMuro de armadura (kg/m); la longitud queda informativa.");
        foreach (var kv in sinClaveEncofrado)
            res.Avisos.Add($"{kv.Value} elementos de {kv.Key} ignorados por área: el tipo no está en el diccionario de encofrado.");
        if (barrasHuerfanas > 0) res.Avisos.Add($"{barrasHuerfanas} barras huérfanas (sin anfitrión).");
        if (sinHost > 0) res.Avisos.Add($"{sinHost} elementos de encofrado sin anfitrión correlativo en el modelo (incluyendo los asociados a links de concreto no cargados).");

        return res;
    }

    private static bool NombreMedible(string s)
    {
        // Matches formwork-related words after normalisation by Presupuesto.Norm.
        string t = Presupuesto.Norm(s);
        return t.Contains("encof") || t.Contains("madera") || t.Contains("molde") || t.Contains("formaleta") || t.Contains("encofrad");
    }

    private static double VolumenGeometrico(Element e)
    {
        double vol = 0.0;
        try
        {
            // Fine detail level; solids are summed both directly and inside geometry instances.
            var geom = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (geom == null) return 0.0;
            foreach (var obj in geom)
            {
                if (obj is Solid s) vol += s.Volume;
                else if (obj is GeometryInstance gi)
                    foreach (var inner in gi.GetInstanceGeometry())
                        if (inner is Solid s2) vol += s2.Volume;
            }
        }
        catch { }
        return vol;
    }

    /// <summary>
    /// A null box gives the model origin, so the nearest axes are then taken from that point.
    /// </summary>
    private static XYZ Centro(BoundingBoxXYZ? b) => b != null ? (b.Min + b.Max) / 2.0 : XYZ.Zero;

    private static double OverlapVol(BoundingBoxXYZ a, BoundingBoxXYZ b, double tol)
    {
        // Each box is grown by tol on every side. For example, X 0–1 and X 1.1–2 with tol 0.164
        // give 1.164 − 0.936 = 0.228 > 0, so they overlap.
        double ix = Math.Min(a.Max.X + tol, b.Max.X + tol) - Math.Max(a.Min.X - tol, b.Min.X - tol);
        double iy = Math.Min(a.Max.Y + tol, b.Max.Y + tol) - Math.Max(a.Min.Y - tol, b.Min.Y - tol);
        double iz = Math.Min(a.Max.Z + tol, b.Max.Z + tol) - Math.Max(a.Min.Z - tol, b.Min.Z - tol);
        // A positive product is returned only when all three extents overlap; otherwise 0.
        return ix > 0 && iy > 0 && iz > 0 ? ix * iy * iz : 0;
    }
}
