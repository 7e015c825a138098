/*
 * Resolves the Revit types that a parsed ETABS model needs, and places its columns. For each frame
 * section, FindOrCreateSectionSymbol first reuses a matching type already in the document.
 * Otherwise it searches a file index of the installed family libraries, which is built once and
 * kept on the ImportContext. It then loads a family, picks or duplicates a type and writes the
 * section dimensions into it. Wall and floor types are single-layer compound structures that are
 * reused by name. PlaceColumn consumes the types and levels prepared in the context, so those must
 * be filled before columns are placed. Problems with a single section become warnings in Resultado
 * instead of stopping the import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor.Etabs;

public static partial class ImportadorEtabs
{
    #region Familias de columna

    /// <summary>
    /// Busca o carga la familia de columna o viga de estructura adecuada para una sección.
    /// </summary>
    /// <param name="doc">Documento activo.</param>
    /// <param name="s">Sección a representar.</param>
    /// <param name="columna">Indica si se busca una columna; en caso contrario, una viga.</param>
    /// <param name="c">Contexto de la importación, con la biblioteca de familias indexada.</param>
    /// <param name="res">Resultado en el que se acumulan las advertencias; no se cancela la corrida por una sección aislada.</param>
    /// <returns>Símbolo listo para usar o <c>null</c>.</returns>
    private static FamilySymbol? FindOrCreateSectionSymbol(Document doc, LectorE2k.SeccionPortico s, bool columna, ImportContext c, Resultado res)
    {
        // The two flags chosen here drive every later step: the category searched, the candidate
        // family files and the label used in warnings.
        BuiltInCategory bic = columna ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_StructuralFraming;
        string tipo = columna ? Resources.Messages.aCf() : Resources.Messages.alN();

        // Reuso del símbolo ya creado: un tipo por sección y parámetros que no se actualizan una segunda vez.
        FamilySymbol? encontrada = new FilteredElementCollector(doc).OfCategory(bic).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(x => (columna ? LectorE2k.Comparar(x.Name, s.Nombre) :
                LectorE2k.Contiene(x.Name, s.Nombre)) && (s.Forma != LectorE2k.Forma.AceroCatalogo ||
                LectorE2k.EsPerfilEtiquetado(x.Name, s.Nombre)));
        if (encontrada is not null) return ActivateSymbol(encontrada);
        // The index is built lazily on the first section that needs it, and every later section in
        // the same import reuses it.
        c.Biblioteca ??= IndexLibraryFiles(doc);

        // Catalog steel is resolved by the catalog label, not by dimensions. This branch always
        // returns, so the dimension-writing code below only runs for the other shapes.
        if (s.Forma == LectorE2k.Forma.AceroCatalogo)
        {
            // The leading letters of the label pick the shape. For example, "W12X26" gives "W",
            // which maps to AceroI, and a label with no leading letters gives an empty prefix,
            // which falls to the empty array.
            string pre = new(s.Catalogo.TakeWhile(char.IsLetter).ToArray());
            pre = pre.ToUpperInvariant();
            // Counts the characters that EsAnguloEtiquetado accepts. Two or more select
            // AceroCruzado instead of AceroInvertido for that prefix.
            int angulosEtiquetados = s.Catalogo.Count(LectorE2k.EsAnguloEtiquetado);
            LectorE2k.Forma[] formas = pre switch
            {
                "M" or "S" or "W" => [LectorE2k.Forma.AceroI],
                "C" => [LectorE2k.Forma.AceroCanal],
                "L" => [LectorE2k.Forma.AceroAngulo],
                var x when x == Resources.Messages.aMc() => [LectorE2k.Forma.AceroI],
                var x when x == Resources.Messages.aMD() => [LectorE2k.Forma.AceroCanal],
                var x when x == Resources.Messages.aMd() => [angulosEtiquetados >= 2 ? LectorE2k.Forma.AceroCruzado : LectorE2k.Forma.AceroInvertido],
                var x when x == Resources.Messages.aME() => [LectorE2k.Forma.AceroTuboRedondo],
                _ => []
            };

            // Expands each shape into candidate family file names, then into every indexed path
            // for those names. Names missing from the index contribute nothing, so an unknown
            // prefix leaves the list empty and only the final warning runs.
            List<string> nombresMetal = [.. formas
                .SelectMany(f => GetSectionParameterNames(f, columna))
                .SelectMany(a => c.Biblioteca.TryGetValue(a, out List<string>? rutas) ? rutas : new List<string>())];
            // First pass: load the exact catalog label as a type name. Exceptions are swallowed so
            // that one unreadable family file does not block the remaining candidates.
            foreach (string familia in nombresMetal)
            {
                try
                {
                    if (doc.LoadFamilySymbol(familia, s.Catalogo, out FamilySymbol ab) && ab is not null) return ActivateSymbol(ab);
                }
                catch (Exception)
                {
                }
            }

            // Second pass, only after no file had the exact label: the closest label from the type
            // catalog beside each family is loaded instead, and a warning records the
            // substitution.
            foreach (string familia in nombresMetal)
            {
                string? materialAlterno = MatchSteelSection(s.Catalogo, ReadFamilyFileList(familia));
                if (materialAlterno is null) continue;
                try
                {
                    if (doc.LoadFamilySymbol(familia, materialAlterno, out FamilySymbol ab) && ab is not null)
                    {
                        res.Avisos.Add(Resources.Messages.aMe() + s.Catalogo + Resources.Messages.aKJ() + tipo +
                            Resources.Messages.aMF() + materialAlterno + Resources.Messages.aMf());
                        return ActivateSymbol(ab);
                    }
                }
                catch (Exception)
                {
                }
            }

            res.Avisos.Add(Resources.Messages.aMe() + s.Catalogo + Resources.Messages.aKJ() + tipo + Resources.Messages.aMG());
            return null;
        }

        // For the remaining shapes, an empty candidate list means the shape has no family mapping
        // for this category, which produces a warning and a null result.
        string[] archivos = GetSectionParameterNames(s.Forma, columna);
        if (archivos.Length == 0)
        {
            res.Avisos.Add(Resources.Messages.aMg() + s.Nombre + Resources.Messages.aKJ() + s.FormaEtabs + Resources.Messages.aMH()
                + tipo + Resources.Messages.aMh());
            return null;
        }

        // Reuso de una familia ya cargada antes de reintentar las rutas que contiene la biblioteca indexada.
        Family? fam = (from x in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                       where archivos.Any(a => string.Equals(Path.GetFileNameWithoutExtension(a), x.Name, StringComparison.OrdinalIgnoreCase))
                       select x).FirstOrDefault();
        if (fam is null)
        {
            // Paths are tried in index order until one yields a family. If a type catalog sits
            // beside the file, only its first listed type is loaded, and a failed load moves on to
            // the next path. Otherwise the whole family is loaded.
            foreach (string a in archivos.SelectMany(n => c.Biblioteca.TryGetValue(n, out List<string>? rutas) ? rutas : new List<string>()))
            {
                try
                {
                    string? materialAlterno = ReadFamilyTypeName(a);
                    if (materialAlterno is not null)
                    {
                        if (!doc.LoadFamilySymbol(a, materialAlterno, out FamilySymbol simbolo) || simbolo is null) continue;
                        fam = simbolo.Family;
                        break;
                    }

                    if (doc.LoadFamily(a, out fam) && fam is not null) break;
                }
                catch (Exception)
                {
                    // Clears any partial out value so that a failed attempt cannot be mistaken for
                    // success after the loop.
                    fam = null;
                }
            }
        }

        if (fam is null)
        {
            // The warning names only the first candidate file, although every indexed path for all
            // candidates was tried.
            res.Avisos.Add(Resources.Messages.aMI() + archivos[0] + Resources.Messages.aMi() + s.Nombre + Resources.Messages.aMJ());
            return null;
        }

        List<FamilySymbol> simbolos = [.. fam.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id))];
        // Reuses the family type whose name matches the section. Otherwise the first type is
        // duplicated under the section name, and that copy is the one whose dimensions are written
        // below.
        FamilySymbol destino = simbolos.FirstOrDefault(t =>
            columna ? LectorE2k.Comparar(t.Name, s.Nombre) : LectorE2k.Contiene(t.Name, s.Nombre))
            ?? (FamilySymbol)simbolos[0].Duplicate(s.Nombre);

        List<string> omitidos = [];
        foreach (var (parametro, valor) in GetSectionDimensions(s))
        {
            // Non-positive dimensions are skipped silently and are not reported as omitted.
            if (valor <= 0) continue;
            Parameter? par = destino.LookupParameter(parametro);
            if (par is not null && !par.IsReadOnly && par.StorageType == StorageType.Double)
            {
                // Applies the same 3.2808… factor that turns metre values such as espesorMetros
                // into the document's internal length values.
                par.Set(valor * FeetPerMeter);
            }
            else if (parametro != Resources.Messages.aMB()) omitidos.Add(parametro);
        }

        if (omitidos.Count > 0)
        {
            res.Avisos.Add(Resources.Messages.aMe() + s.Nombre + Resources.Messages.aMj() + fam.Name + Resources.Messages.aMK() +
                string.Join(Resources.Messages.gX(), omitidos) + Resources.Messages.aMk());
        }

        return ActivateSymbol(destino);
    }

    /// <summary>
    /// Lee los nombres de tipo declarados en el archivo de catálogo que acompaña a una familia.
    /// </summary>
    /// <param name="path">Ruta del archivo de familia.</param>
    /// <returns>Nombres de tipo del catálogo; vacío si no existe o no se puede leer.</returns>
    private static List<string> ReadFamilyFileList(string path)
    {
        // The catalog file is the family path with its extension swapped, so it must sit beside
        // the family file under the same base name.
        string meta = Path.ChangeExtension(path, Resources.Messages.aML());
        if (!File.Exists(meta)) return [];
        try
        {
            // Skips the header line and keeps the first comma-separated field with its spaces and
            // quotes trimmed. For example, the line "A",1,2 gives A. Blank names are dropped.
            return [.. File.ReadLines(meta).Skip(1)
                .Select(l => l.Split(',')[0].Trim().Trim('"'))
                .Where(n => !string.IsNullOrEmpty(n))];
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Busca entre las etiquetas disponibles de una familia la más próxima a un perfil de catálogo ETABS: por
    /// peralte nominal y masa lineal, o bien por sus dimensiones.
    /// </summary>
    /// <param name="etiqueta">Perfil del modelo.</param>
    /// <param name="disponibles">Etiquetas de perfiles integrados en la familia.</param>
    /// <returns>Etiqueta más próxima o <c>null</c>.</returns>
    private static string? MatchSteelSection(string etiqueta, List<string> disponibles)
    {
        try
        {
            // Labels that match the first pattern use group 1 as a text prefix, group 2 as a
            // nominal number and group 3 as a mass value.
            Match m = Regex.Match(etiqueta.ToUpperInvariant(), Resources.Messages.aMl());
            if (m.Success)
            {
                Dictionary<int, int> mmPorNominal = new()
                {
                    [4] = 100, [5] = 130, [6] = 150, [8] = 200, [10] = 250, [12] = 310,
                    [14] = 360, [16] = 410, [18] = 460, [21] = 530, [24] = 610, [27] = 690,
                    [30] = 760, [33] = 840, [36] = 920, [40] = 1000, [44] = 1100
                };
                // The nominal value is rounded and looked up in the table. For example, "12" gives
                // 12, which maps to 310. Values missing from the table end the search with null,
                // and the dimension pattern is not tried.
                if (!mmPorNominal.TryGetValue((int)Math.Round(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)), out int mm))
                {
                    return null;
                }

                // For example, a group 3 value of 26 gives 26 × 1.48816 ≈ 38.69, which is compared
                // with candidate masses on the same scale.
                double kg = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) * 1.48816;
                string prefijo = m.Groups[1].Value + mm.ToString() + Resources.Messages.fz();
                // A candidate's mass is the text after '^' divided by 1000, so a suffix of 38700
                // gives 38.7, only 0.01 from 38.69. A candidate name without '^' or with a
                // non-numeric suffix throws, and the outer catch then returns null for the whole
                // call.
                return disponibles
                    .Where(n => n.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                    .Select(n => (Nombre: n, Kg: double.Parse(n.Split('^')[1], CultureInfo.InvariantCulture) / 1000d))
                    .Where(n => n.Kg > 0)
                    .OrderBy(n => Math.Abs(n.Kg - kg))
                    .Select(n => n.Nombre)
                    .FirstOrDefault();
            }

            // The second pattern is tried only when the first fails. It captures up to three
            // dimensions, and only the groups that matched are kept.
            Match h = Regex.Match(etiqueta.ToUpperInvariant(), Resources.Messages.aMM());
            if (h.Success)
            {
                double[] mm = [.. new[] { h.Groups[1], h.Groups[2], h.Groups[3] }
                    .Where(g => g.Success).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture))];
                // Candidates start with the same text that selects AceroTuboRedondo above. Their
                // dimensions after '^' are split on 'x', and they must have as many values as the
                // label. The smallest sum of absolute differences wins, so [100, 5] against [100,
                // 6] scores 1.
                return disponibles
                    .Where(n => n.StartsWith(Resources.Messages.aME(), StringComparison.OrdinalIgnoreCase))
                    .Select(n => (Nombre: n, Med: n.Split('^') is { Length: >= 2 } partes
                        ? (from part in partes[1].Split('x')
                           select double.Parse(part, CultureInfo.InvariantCulture)).ToArray()
                        : []))
                    .Where(n => n.Med.Length == mm.Length)
                    .OrderBy(n => mm.Zip(n.Med, (a, b) => Math.Abs(a - b)).Sum())
                    .Select(n => n.Nombre)
                    .FirstOrDefault();
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Obtiene el primer nombre de tipo del archivo de catálogo que acompaña a una familia.
    /// </summary>
    /// <param name="path">Ruta del archivo de familia.</param>
    /// <returns>Nombre del tipo o <c>null</c>.</returns>
    private static string? ReadFamilyTypeName(string path)
    {
        string meta = Path.ChangeExtension(path, Resources.Messages.aML());
        if (!File.Exists(meta)) return null;
        try
        {
            // Unlike ReadFamilyFileList, this takes only the first non-blank line after the
            // header, using the same field and trimming rule.
            string? material = File.ReadLines(meta).Skip(1).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Split(',')[0].Trim().Trim('"');
            return string.IsNullOrEmpty(material) ? null : material;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Indexa una sola vez los archivos de familia disponibles en las bibliotecas configuradas de Revit y en la
    /// carpeta de contenido de la versión instalada.
    /// </summary>
    /// <param name="doc">Documento activo.</param>
    /// <returns>Rutas indexadas por nombre de archivo.</returns>
    private static Dictionary<string, List<string>> IndexLibraryFiles(Document doc)
    {
        Dictionary<string, List<string>> result = new(StringComparer.OrdinalIgnoreCase);
        // Searches the library paths configured in the application plus one folder under the
        // common application data directory, whose name includes the running version number.
        List<string> roots = [.. doc.Application.GetLibraryPaths().Values];
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.Messages.all(), Resources.Messages.alM() + doc.Application.VersionNumber, Resources.Messages.alm()));
        // Roots listed twice, ignoring case, are scanned once, and roots that do not exist are
        // skipped.
        foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
        {
            IEnumerable<string> paths;
            // The enumeration is materialised inside the try so that an access error anywhere
            // under a root skips that whole root, not the whole index.
            try { paths = [.. Directory.EnumerateFiles(root, Resources.Messages.aKN(), SearchOption.AllDirectories)]; }
            catch { continue; }
            foreach (string path in paths)
            {
                // Keys are bare file names compared without case. The same name found under
                // several roots collects all of its paths in scan order, and
                // FindOrCreateSectionSymbol tries them in that order.
                if (!result.TryGetValue(Path.GetFileName(path), out List<string>? list))
                    result[Path.GetFileName(path)] = list = [];
                if (!list.Contains(path, StringComparer.OrdinalIgnoreCase)) list.Add(path);
            }
        }

        return result;
    }
    #endregion

    #region Materiales y tipos auxiliares

    /// <summary>
    /// Busca un material existente adecuado para los tipos de muro y losa o, si no lo hay, lo crea.
    /// </summary>
    private static Material GetOrCreateConcreteMaterial(Document doc)
    {
        List<Material> mats = [.. new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()];
        Material? m = mats.FirstOrDefault(x => x.MaterialClass == "Concrete")
            ?? mats.FirstOrDefault(x => x.MaterialClass == Resources.Messages.aMb())
            ?? mats.FirstOrDefault(x => x.Shininess >= 50);
        if (m is not null) return m;

        // A new material is created only when no existing one qualifies, and it gets a fixed grey
        // colour.
        Material nuevo = (Material)doc.GetElement(Material.Create(doc, Resources.Messages.aMm()));
        nuevo.Color = new Color(190, 190, 185);
        return nuevo;
    }

    /// <summary>
    /// Busca o crea un tipo de muro básico de una sola capa estructural con el espesor indicado.
    /// </summary>
    private static WallType GetOrCreateWallType(Document doc, double espesorMetros, bool albanileria = false)
    {
        // The type name embeds the thickness in metres times 100, so 0.15 gives 15. This same name
        // is how later calls find the type again.
        string nombre = albanileria ? string.Format(Resources.Messages.aMn(), espesorMetros * 100) :
            string.Format(Resources.Messages.aMN(), espesorMetros * 100);
        List<WallType> tipos = [.. new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
            .Where(t => t.Kind == WallKind.Basic)];
        WallType? encontrado = tipos.FirstOrDefault(t => t.Name == nombre);
        if (encontrado is not null) return encontrado;

        CompoundStructure cs = CompoundStructure.CreateSingleLayerCompoundStructure(
            MaterialFunctionAssignment.Structure, espesorMetros * FeetPerMeter,
            albanileria ? GetOrCreateBrickMaterial(doc).Id : GetOrCreateConcreteMaterial(doc).Id);
        // Requires at least one basic wall type in the document to duplicate; otherwise First
        // throws.
        WallType tipo = (WallType)tipos.First().Duplicate(nombre);
        // If applying the structure fails, the duplicate is deleted before rethrowing, so no
        // half-configured type is left behind under the lookup name.
        try { tipo.SetCompoundStructure(cs); }
        catch { doc.Delete(tipo.Id); throw; }
        return tipo;
    }

    /// <summary>
    /// Busca o crea el material de los muros de albañilería.
    /// </summary>
    private static Material GetOrCreateBrickMaterial(Document doc)
    {
        Material? existente = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(m => m.Name == Resources.Messages.alN() || m.MaterialClass == Resources.Messages.aMb() ||
                m.MaterialCategory == Resources.Messages.aMO());
        if (existente is not null) return existente;
        // Created only when no material matches by name, class or category, with a fixed brick
        // colour.
        Material nuevo = (Material)doc.GetElement(Material.Create(doc, Resources.Messages.aMO()));
        nuevo.Color = new Color(178, 104, 76);
        return nuevo;
    }
    #endregion

    #region Losas

    /// <summary>
    /// Busca o crea un tipo de losa de una sola capa estructural según el tipo y el espesor de la propiedad de área.
    /// </summary>
    private static FloorType GetOrCreateFloorType(Document doc, LectorE2k.PropArea de)
    {
        // The name depends on both the area type and the thickness times 100, so equal thicknesses
        // of different slab types get separate types.
        string nombre = de.Tipo switch
        {
            LectorE2k.TipoArea.Aligerada => string.Format(Resources.Messages.aMo(), de.Espesor * 100),
            LectorE2k.TipoArea.Deck => string.Format(Resources.Messages.aMP(), de.Espesor * 100),
            _ => string.Format(Resources.Messages.aMp(), de.Espesor * 100)
        };
        List<FloorType> tipos = [.. new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
            .Where(t => !t.IsFoundationSlab)];
        FloorType? encontrado = tipos.FirstOrDefault(t => t.Name == nombre);
        if (encontrado is not null) return encontrado;

        CompoundStructure cs = CompoundStructure.CreateSingleLayerCompoundStructure(
            MaterialFunctionAssignment.Structure, de.Espesor * FeetPerMeter,
            GetOrCreateConcreteMaterial(doc).Id);
        // Turns off end caps on the single structural layer before it is applied to the new type.
        cs.EndCap = EndCapCondition.NoEndCap;
        // Foundation slabs are excluded, and the template must have a compound structure. Reuse by
        // name still happens before this point.
        FloorType tipo = (FloorType)tipos.First(t => t.GetCompoundStructure() is not null).Duplicate(nombre);
        try { tipo.SetCompoundStructure(cs); }
        catch { doc.Delete(tipo.Id); throw; }
        return tipo;
    }
    #endregion

    #region Elementos
    /// <summary>
    /// Coloca una columna entre niveles con el tipo preparado para su sección.
    /// </summary>
    private static bool PlaceColumn(Document doc, LectorE2k.Columna col, ImportContext c)
    {
        // Returns false without creating anything when no type was prepared for the section or
        // either story has no level in the context.
        if (!c.TiposCol.TryGetValue(col.Seccion.Nombre, out FamilySymbol? tipo)) return false;
        if (!c.Niveles.TryGetValue(col.PisoBase, out Level? baseL) || !c.Niveles.TryGetValue(col.Piso, out Level? topL))
            return false;

        if (col.Inclinada)
        {
            // Inclined columns are placed along a line between the base and top points. The level
            // offsets and rotation below are not applied to them, only the comment key.
            Line linea = Line.CreateBound(
                new XYZ(col.X * FeetPerMeter, col.Y * FeetPerMeter, c.ToFeetWithOffset(col.ZBase)),
                new XYZ(col.XT * FeetPerMeter, col.YT * FeetPerMeter, c.ToFeetWithOffset(col.ZTope)));
            Parameter? parComentario = (doc.Create.NewFamilyInstance(linea, tipo, baseL,
                StructuralType.Column)).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // The instance comment stores the key built from the column id and story, the same way
            // for both placement paths.
            parComentario?.Set(c.MakeKey(col.Id, col.Piso));
            return true;
        }

        XYZ pt = new(col.X * FeetPerMeter, col.Y * FeetPerMeter, baseL.ProjectElevation);
        FamilyInstance fi = doc.Create.NewFamilyInstance(pt, tipo, baseL, StructuralType.Column);
        fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topL.Id);
        // Offsets are the absolute heights from ToFeetWithOffset minus each level's elevation. For
        // example, a base at 10.5 over a level at 10.0 gives 0.5.
        fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(c.ToFeetWithOffset(col.ZBase) - baseL.ProjectElevation);
        fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(c.ToFeetWithOffset(col.ZTope) - topL.ProjectElevation);
        fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
            ?.Set(c.MakeKey(col.Id, col.Piso));

        // Converts degrees to radians, so 90 becomes π/2.
        double angulo = col.Angulo * Math.PI / 180d;
        (double ancho, double profundidad) = col.Seccion.Forma == LectorE2k.Forma.AceroCatalogo ?
            GetSectionSize(tipo) : (col.Seccion.D, col.Seccion.B);
        bool rectangular = col.Seccion.Forma is not (LectorE2k.Forma.Circular or LectorE2k.Forma.AceroTuboRedondo or
            LectorE2k.Forma.Contorno);
        // Si la familia resulta girada respecto de la sección, se compensa con un cuarto de vuelta.
        if (rectangular && Math.Abs(ancho - profundidad) > 0.005)
        {
            // The result of the orientation test is cached per family id, so the regenerate and
            // bounding-box check run once per family rather than once per column.
            long familiaId = tipo.Family.Id.Value;
            if (!c.Cruzadas.TryGetValue(familiaId, out bool cruzada))
            {
                // Regeneration is needed before reading the bounding box of the new instance. The
                // test runs before any rotation, so the box reflects the family's own orientation.
                doc.Regenerate();
                BoundingBoxXYZ? caja = fi.get_BoundingBox(null);
                double anchoRevit = caja is null ? ancho : (caja.Max.X - caja.Min.X) / FeetPerMeter;
                // The family counts as swapped when its X extent, converted back to metres, equals
                // the depth within 0.01 but differs from the width by more than 0.01. If there is
                // no bounding box, the width is assumed, which gives false.
                c.Cruzadas[familiaId] = cruzada = Math.Abs(anchoRevit - profundidad) < 0.01
                    && Math.Abs(anchoRevit - ancho) > 0.01;
            }
            if (cruzada) angulo += Math.PI / 2;
        }
        if (Math.Abs(angulo) > 1e-6)
        {
            // Rotates about a vertical axis through the insertion point. Angles within 1e-6 of
            // zero are skipped.
            ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(pt, pt + XYZ.BasisZ), angulo);
        }

        return true;
    }
    #endregion
}
