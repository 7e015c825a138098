/*
 * Builds every element type that the imported analysis model needs before any element is placed,
 * and records a warning in the result for each one it cannot build. ImportModel drives the work
 * and fills the type maps of the shared ImportContext: column and beam types sized per section,
 * wall, plate and slab types per area property, and shape families per name. The type maps are
 * keyed by section or property name, so later placement code can look types up by name.
 * LoadColumnTypeInfo and FindFamilyFile find a usable column or beam family, first in the project
 * and then in the installed libraries. GetOrCreateSectionSymbol then reuses, retargets or
 * duplicates a type of that family for each section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor.Etabs;

public static partial class ImportadorEtabs
{
    /// <summary>
    /// Prepara los tipos de columna, viga, muro, placa, losa y forma que necesitan los
    /// elementos del modelo, y anota un aviso por cada uno que no puede construirse.
    /// </summary>
    private static void ImportModel(global::Autodesk.Revit.DB.Document doc,
                                    LectorE2k.Modelo modelo,
                                    Opciones opciones,
                                    ImportContext contexto,
                                    Resultado resultado)
    {
        // Plate piers in PlacasPilar are always added to the column list, even when the column
        // option is off, so they still get column types.
        List<LectorE2k.Columna> columnas = (opciones.Columnas ? modelo.Columnas : new List<LectorE2k.Columna>()).Concat(contexto.PlacasPilar).ToList();
        if (columnas.Count > 0)
        {
            // The rectangular family is looked up only when at least one column is non-circular,
            // so a model with only round columns never loads it.
            if (columnas.Any((LectorE2k.Columna c) => !c.Seccion.Circular))
            {
                contexto.ColRect = LoadColumnTypeInfo(doc, BuiltInCategory.OST_StructuralColumns, circular: false, resultado);
                if (contexto.ColRect == null)
                {
                    resultado.Avisos.Add(Resources.Messages.aLU());
                }
            }
            if (columnas.Any((LectorE2k.Columna c) => c.Seccion.Circular))
            {
                contexto.ColCirc = LoadColumnTypeInfo(doc, BuiltInCategory.OST_StructuralColumns, circular: true, resultado);
                if (contexto.ColCirc == null)
                {
                    resultado.Avisos.Add(Resources.Messages.aLu());
                }
            }
            // Types are built once per distinct section name; when several sections share a name,
            // only the first one reaching this point is sized.
            foreach (LectorE2k.SeccionPortico seccion in (from c in columnas
                                                          select c.Seccion).DistinctBy((LectorE2k.SeccionPortico sc) => sc.Nombre))
            {
                // Outline sections get no sized column type in this loop.
                if (seccion.Forma == LectorE2k.Forma.Contorno)
                {
                    continue;
                }
                // Steel sections take their own steel family type instead of the rectangular or
                // circular one; when none is found, the name simply stays out of TiposCol.
                if (LectorE2k.EsAcero(seccion.Forma))
                {
                    FamilySymbol familySymbol = FindOrCreateSectionSymbol(doc, seccion, true, contexto, resultado);
                    if (familySymbol != null)
                    {
                        contexto.TiposCol[seccion.Nombre] = familySymbol;
                    }
                    continue;
                }
                // Which of the two families is used depends on the section's Forma; the loading
                // step above was decided by the Circular flag.
                ColumnFamilyInfo info = ((seccion.Forma == LectorE2k.Forma.Circular) ? contexto.ColCirc : contexto.ColRect);
                if (info != null)
                {
                    // Columns pass depth as the first dimension and width as the second; the beam
                    // call below passes them the other way round.
                    contexto.TiposCol[seccion.Nombre] = GetOrCreateSectionSymbol(doc, info, seccion.Nombre, seccion.D, seccion.B);
                }
            }
        }
        // Diagonals share the beam list, so braces get types from the same framing family and the
        // same TiposViga map.
        List<LectorE2k.Viga> vigas = (opciones.Vigas ? modelo.Vigas : new List<LectorE2k.Viga>()).Concat(opciones.Diagonales ? modelo.Diagonales : new List<LectorE2k.Viga>()).ToList();
        if (vigas.Any((LectorE2k.Viga b) => !b.Seccion.Circular))
        {
            contexto.Viga = LoadColumnTypeInfo(doc, BuiltInCategory.OST_StructuralFraming, circular: false, resultado);
            if (contexto.Viga == null)
            {
                resultado.Avisos.Add(Resources.Messages.aLV());
            }
            else
            {
                // This creates a generic sized type for every non-circular beam section, steel
                // ones included, so a steel section still has a type when the steel lookup below
                // returns nothing.
                foreach (LectorE2k.SeccionPortico seccion in (from b in vigas
                                                              select b.Seccion).Where((LectorE2k.SeccionPortico sc) => !sc.Circular).DistinctBy((LectorE2k.SeccionPortico sc) => sc.Nombre))
                {
                    contexto.TiposViga[seccion.Nombre] = GetOrCreateSectionSymbol(doc, contexto.Viga, seccion.Nombre, seccion.B, seccion.D);
                }
            }
        }
        // Runs after the generic loop, so a steel type found here overwrites the generic entry for
        // the same name; a null result leaves the generic entry in place.
        foreach (LectorE2k.SeccionPortico seccion in (from b in vigas
                                                      select b.Seccion).Where((LectorE2k.SeccionPortico sc) => LectorE2k.EsAcero(sc.Forma)).DistinctBy((LectorE2k.SeccionPortico sc) => sc.Nombre))
        {
            FamilySymbol familySymbol = FindOrCreateSectionSymbol(doc, seccion, false, contexto, resultado);
            if (familySymbol != null)
            {
                contexto.TiposViga[seccion.Nombre] = familySymbol;
            }
        }
        // Outline beam sections get no type; one warning per section name gives the number of
        // beams, the name and the section's original shape text.
        foreach (IGrouping<string, LectorE2k.Viga> grupo in from b in vigas
                                                           where b.Seccion.Forma == LectorE2k.Forma.Contorno
                                                           group b by b.Seccion.Nombre)
        {
            resultado.Avisos.Add(string.Format(Resources.Messages.aLv(), grupo.Count(), grupo.Key, grupo.First().Seccion.FormaEtabs) + Resources.Messages.aLW());
        }
        // Properties with no thickness, or with zero or negative thickness, are skipped here
        // without a warning.
        if (opciones.Muros)
        {
            foreach (LectorE2k.PropArea prop in modelo.Muros.Select((LectorE2k.Placa m) => m.TipoPropiedad).Where((LectorE2k.PropArea p) => p != null && p.Espesor > 0.0).DistinctBy((LectorE2k.PropArea p) => p.Nombre))
            {
                // Walls call GetOrCreateWallType with true and plates with false, so the two kinds
                // get separate types even at equal thickness.
                contexto.TiposMuro[prop.Nombre] = GetOrCreateWallType(doc, prop.Espesor, true);
            }
        }
        // When plates are imported as piers, they already went through the column path above, so
        // no wall type is built for them.
        if (opciones.Placas && !opciones.PlacasComoPilar)
        {
            foreach (LectorE2k.PropArea prop in modelo.Placas.Select((LectorE2k.Placa p) => p.TipoPropiedad).Where((LectorE2k.PropArea p) => p != null && p.Espesor > 0.0).DistinctBy((LectorE2k.PropArea p) => p.Nombre))
            {
                contexto.TiposPlaca[prop.Nombre] = GetOrCreateWallType(doc, prop.Espesor, false);
            }
        }
        foreach (KeyValuePair<string, string> nombreForma in contexto.NombresForma)
        {
            string forma = nombreForma.Key;
            string text = nombreForma.Value;
            // A family already in the project with the exact requested name is preferred, and the
            // file is loaded only when none exists.
            Family family = (from f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                             where f.Name == text
                             select f).FirstOrDefault();
            // A failed load leaves the family null, which ends in the missing-shape warning below.
            if (family == null && contexto.RutasForma.TryGetValue(forma, out var ruta) && !doc.LoadFamily(ruta, out family))
            {
                family = null;
            }
            // Only the family's first type is used.
            ElementId elementId = family?.GetFamilySymbolIds().FirstOrDefault();
            if (elementId != null && doc.GetElement(elementId) is FamilySymbol familySymbol)
            {
                try
                {
                    // Setting the concrete material is best effort: any exception is ignored and
                    // the type is still registered.
                    Parameter parameter = familySymbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    if (parameter != null && !parameter.IsReadOnly)
                    {
                        parameter.Set(GetOrCreateConcreteMaterial(doc).Id);
                    }
                }
                catch (Exception)
                {
                }
                // Registered by the shape key, activated so that instances of it can be placed.
                contexto.TiposForma[forma] = ActivateSymbol(familySymbol);
                // Keys with this prefix also name a column section; the key minus its first three
                // characters is stored in TiposCol, replacing any column type built above for that
                // name.
                if (forma.StartsWith(Resources.Messages.aLw(), StringComparison.Ordinal))
                {
                    contexto.TiposCol[forma.Substring(3)] = familySymbol;
                }
            }
            else
            {
                resultado.Avisos.Add(Resources.Messages.aLX() + text + Resources.Messages.ajT());
            }
        }
        // The slab work must stay last, because this early return skips everything after it.
        if (!opciones.Losas)
        {
            return;
        }
        foreach (LectorE2k.PropArea prop in modelo.Losas.Select((LectorE2k.Losa l) => l.TipoPropiedad).Where((LectorE2k.PropArea p) => p != null && p.Espesor > 0.0).DistinctBy((LectorE2k.PropArea p) => p.Nombre))
        {
            contexto.TiposLosa[prop.Nombre] = GetOrCreateFloorType(doc, prop);
        }
        // Each slab property with zero or negative thickness gets one warning with its name, its
        // thickness times 100, and the number of slabs that use it; those slabs get no floor type.
        foreach (LectorE2k.PropArea prop in modelo.Losas.Select((LectorE2k.Losa l) => l.TipoPropiedad).Where((LectorE2k.PropArea p) => p != null && p.Espesor <= 0.0).DistinctBy((LectorE2k.PropArea p) => p.Nombre))
        {
            resultado.Avisos.Add(string.Format(Resources.Messages.aLx(), prop.Nombre, prop.Espesor * 100.0) + string.Format(Resources.Messages.aLY(), modelo.Losas.Count((LectorE2k.Losa l) => l.TipoPropiedad != null && l.TipoPropiedad.Nombre == prop.Nombre)));
        }
    }

    /// <summary>
    /// Familia rectangular o circular de la categoría dada; si el proyecto no la tiene, la carga
    /// de la biblioteca instalada. <c>null</c> si no hay ninguna.
    /// </summary>
    private static ColumnFamilyInfo? LoadColumnTypeInfo(global::Autodesk.Revit.DB.Document doc,
                                                        BuiltInCategory categoria,
                                                        bool circular,
                                                        Resultado resultado)
    {
        // The loader holds the document, category and round/rectangular choice, so the same search
        // can run again after a family is loaded.
        ColumnTypeLoader loader = new ColumnTypeLoader();
        loader.circular = circular;
        loader.doc = doc;
        loader.Category = categoria;
        ColumnFamilyInfo info = loader.FindFamilyMatch();
        if (info != null)
        {
            return info;
        }
        // Only reached when no family in the project matched.
        string text = FindFamilyFile(loader.doc, loader.Category, loader.circular);
        if (text != null)
        {
            try
            {
                // A load failure is only reported; the project is still searched again, in case
                // the family became available anyway.
                loader.doc.LoadFamily(text, out var _);
            }
            catch (Exception ex)
            {
                resultado.Avisos.Add(Resources.Messages.aLy() + Path.GetFileName(text) + Resources.Messages.gH() + ex.Message);
            }
            info = loader.FindFamilyMatch();
            if (info != null)
            {
                // The warning names the loaded file, so the user knows a library family was
                // brought in.
                resultado.Avisos.Add(Resources.Messages.aLZ() + Path.GetFileNameWithoutExtension(text) + Resources.Messages.aLz());
            }
        }
        return info;
    }

    /// <summary>
    /// True when the name contains any one of the three marker strings; the match is ordinal and
    /// case-sensitive.
    /// </summary>
    private static bool IsBeamFamilyName(string nombre)
    {
        return new string[3]
        {
            Resources.Messages.alA(),
            Resources.Messages.ala(),
            Resources.Messages.alB()
        }.Any((string s) => nombre.Contains(s));
    }

    /// <summary>
    /// Same test as the beam check, with the brace markers.
    /// </summary>
    private static bool IsBraceFamilyName(string nombre)
    {
        return new string[3]
        {
            Resources.Messages.alb(),
            Resources.Messages.alC(),
            Resources.Messages.alc()
        }.Any((string s) => nombre.Contains(s));
    }

    /// <summary>
    /// Same test with four markers; FindFamilyFile uses it to reject files whose names look like
    /// slab families.
    /// </summary>
    private static bool IsSlabFamilyName(string nombre)
    {
        return new string[4]
        {
            Resources.Messages.alD(),
            Resources.Messages.ald(),
            Resources.Messages.alE(),
            Resources.Messages.ale()
        }.Any((string s) => nombre.Contains(s));
    }

    /// <summary>
    /// Reconocimiento del elemento estructural por tipo de material o por nombre de familia.
    /// </summary>
    private static bool IsStructuralFamily(FamilySymbol symbol)
    {
        // Steel and aluminium families count as structural whatever their name is; any other
        // material falls through to the name check.
        StructuralMaterialType structuralMaterialType = symbol.Family.StructuralMaterialType;
        if (structuralMaterialType == StructuralMaterialType.Steel || structuralMaterialType == StructuralMaterialType.Aluminum)
        {
            return true;
        }
        // The family name is lower-cased and wrapped on both sides by the same resource string,
        // then tested against seventeen tokens with ordinal Contains.
        string b = Resources.Messages.bv() + symbol.FamilyName.ToLowerInvariant() + Resources.Messages.bv();
        return new string[17]
        {
            Resources.Messages.alF(),
            Resources.Messages.alf(),
            Resources.Messages.alG(),
            Resources.Messages.alg(),
            Resources.Messages.akA(),
            Resources.Messages.alH(),
            Resources.Messages.Ju(),
            Resources.Messages.aDi(),
            Resources.Messages.alh(),
            Resources.Messages.aDI(),
            Resources.Messages.alI(),
            Resources.Messages.ali(),
            Resources.Messages.alJ(),
            Resources.Messages.alj(),
            Resources.Messages.alK(),
            Resources.Messages.alk(),
            Resources.Messages.alL()
        }.Any((string a) => b.Contains(a));
    }

    /// <summary>
    /// Ruta de la familia de pilar o de viga en las bibliotecas instaladas.
    /// </summary>
    /// <returns>
    /// Ruta del archivo de familia, o <c>null</c> si ninguna sirve.
    /// </returns>
    private static string? FindFamilyFile(global::Autodesk.Revit.DB.Document doc, BuiltInCategory categoria, bool circular)
    {
        FamilyFileSearch search = new FamilyFileSearch();
        search.Category = categoria;
        // Search roots are the application's configured library paths plus one folder under the
        // shared application data path that includes the running version number.
        List<string> list = doc.Application.GetLibraryPaths().Values.ToList();
        list.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.Messages.all(), Resources.Messages.alM() + doc.Application.VersionNumber, Resources.Messages.alm()));
        // Each pattern is a set of three strings, and a file name matches when it contains all
        // three of either set. Columns use different sets for round and rectangular, and any other
        // category gets the framing sets.
        string[][] patrones = (search.Category == BuiltInCategory.OST_StructuralColumns) ? (circular ? new string[2][]
        {
            new string[3]
            {
                Resources.Messages.alo(),
                Resources.Messages.alb(),
                Resources.Messages.alA()
            },
            new string[3]
            {
                Resources.Messages.alc(),
                Resources.Messages.alB(),
                Resources.Messages.alP()
            }
        } : new string[2][]
        {
            new string[3]
            {
                Resources.Messages.alo(),
                Resources.Messages.alb(),
                Resources.Messages.aAX()
            },
            new string[3]
            {
                Resources.Messages.alc(),
                Resources.Messages.aln(),
                Resources.Messages.alP()
            }
        }) : new string[2][]
        {
            new string[3]
            {
                Resources.Messages.alN(),
                Resources.Messages.alb(),
                Resources.Messages.aAX()
            },
            new string[3]
            {
                Resources.Messages.alc(),
                Resources.Messages.aln(),
                Resources.Messages.alO()
            }
        };
        search.subcarpeta = (search.Category == BuiltInCategory.OST_StructuralColumns) ? Resources.Messages.alo() : Resources.Messages.alp();
        // Roots are de-duplicated without regard to case, and those that do not exist are dropped.
        IEnumerable<string> source = list.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists);
        foreach (string raiz in source)
        {
            IEnumerable<string> enumerable;
            try
            {
                // Each root is searched together with all its matching subfolders; a root that
                // cannot be listed is skipped.
                enumerable = global::System.Linq.Enumerable.Prepend(Directory.EnumerateDirectories(raiz, Resources.Messages.alQ(), new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = 0,
                    MatchType = MatchType.Win32
                }), raiz);
            }
            catch
            {
                continue;
            }
            // Only folders accepted by the subfolder test for this category are opened.
            foreach (string carpeta in enumerable.Where(search.MatchesSubfolder))
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(carpeta, Resources.Messages.aKN());
                }
                catch
                {
                    continue;
                }
                // Files are tried shortest full path first, so when several files match, the one
                // with the shortest path wins.
                foreach (string ruta in from p in files
                                        orderby p == null ? 0 : p.Length
                                        select p)
                {
                    string nombre = Path.GetFileNameWithoutExtension(ruta);
                    // A slab-like name is rejected even when it matches a pattern.
                    if (!IsSlabFamilyName(nombre) && patrones.Any((string[] m) => m.All((string s) => nombre.Contains(s))))
                    {
                        return ruta;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Tipo de la familia con el nombre de la sección y sus dos dimensiones; reutiliza el que
    /// ya coincide, y si no, ajusta o duplica uno.
    /// </summary>
    private static FamilySymbol GetOrCreateSectionSymbol(global::Autodesk.Revit.DB.Document doc, ColumnFamilyInfo info, string nombre, double dimA, double dimB)
    {
        // Sizes are converted from metres to feet, Revit's internal length unit: for example, 0.30
        // × 0.60 becomes 0.984 × 1.969.
        FamilySymbolMatcher matcher = new FamilySymbolMatcher();
        matcher.doc = doc;
        matcher.Match = info;
        matcher.nombre = nombre;
        matcher.ExpectedA = dimA * FeetPerMeter;
        matcher.ExpectedB = dimB * FeetPerMeter;
        List<FamilySymbol> list = matcher.Match.Familia.GetFamilySymbolIds().Select(matcher.GetSymbol).ToList();
        // The lookup is by exact section name; the match counts only if its dimensions also equal
        // the expected ones.
        FamilySymbol familySymbol = list.FirstOrDefault(matcher.NameEquals);
        if (familySymbol != null && matcher.MatchesParams(familySymbol))
        {
            return ActivateSymbol(familySymbol);
        }
        // When a type with the section name already exists but has other sizes, the new type gets
        // the name plus a suffix, so the existing type is never resized.
        matcher.SecondName = ((familySymbol == null) ? matcher.nombre : (matcher.nombre + Resources.Messages.aLr()));
        // A type that already carries the second name is reused and resized; otherwise the
        // family's first type is duplicated under that name.
        FamilySymbol familySymbol2 = list.FirstOrDefault(matcher.NameEqualsSecond) ?? ((FamilySymbol)list[0].Duplicate(matcher.SecondName));
        familySymbol2.LookupParameter(matcher.Match.ParamA)?.Set(matcher.ExpectedA);
        // Families that drive both sizes with one parameter get only the first value, so the
        // second cannot overwrite it.
        if (matcher.Match.ParamB != matcher.Match.ParamA)
        {
            familySymbol2.LookupParameter(matcher.Match.ParamB)?.Set(matcher.ExpectedB);
        }
        return ActivateSymbol(familySymbol2);
    }

    /// <summary>
    /// Activa el tipo si aún no lo está y lo devuelve.
    /// </summary>
    private static FamilySymbol ActivateSymbol(FamilySymbol symbol)
    {
        // Types must be active before instances can be placed; Activate is called only when
        // needed.
        if (!symbol.IsActive)
        {
            symbol.Activate();
        }
        return symbol;
    }

    /// <summary>
    /// Nombres de parámetro que usa cada forma de sección de acero, según sea pilar o viga.
    /// Vacío en las demás formas.
    /// </summary>
    private static string[] GetSectionParameterNames(LectorE2k.Forma forma, bool columna)
    {
        switch (forma)
        {
            case LectorE2k.Forma.AceroI:
                // Columns and beams of the same steel shape use different parameter names.
                if (columna)
                {
                    return new string[2]
                    {
                        Resources.Messages.alq(),
                        Resources.Messages.alR()
                    };
                }
                return new string[2]
                {
                    Resources.Messages.alr(),
                    Resources.Messages.alS()
                };
            case LectorE2k.Forma.AceroTubo:
                if (columna)
                {
                    return new string[2]
                    {
                        Resources.Messages.als(),
                        Resources.Messages.alT()
                    };
                }
                return new string[2]
                {
                    Resources.Messages.alt(),
                    Resources.Messages.alU()
                };
            case LectorE2k.Forma.AceroTuboRedondo:
                if (columna)
                {
                    return new string[3]
                    {
                        Resources.Messages.alu(),
                        Resources.Messages.alV(),
                        Resources.Messages.alv()
                    };
                }
                return new string[2]
                {
                    Resources.Messages.alW(),
                    Resources.Messages.alw()
                };
            // Channel and angle columns have no parameter names here, so this returns an empty
            // list for them.
            case LectorE2k.Forma.AceroCanal:
                if (columna)
                {
                    return Array.Empty<string>();
                }
                return new string[2]
                {
                    Resources.Messages.alX(),
                    Resources.Messages.alx()
                };
            case LectorE2k.Forma.AceroAngulo:
                if (columna)
                {
                    return Array.Empty<string>();
                }
                return new string[2]
                {
                    Resources.Messages.alY(),
                    Resources.Messages.aly()
                };
            default:
                return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Dimensiones de una sección de acero, cada una con el nombre del parámetro que la recibe.
    /// Vacío en las demás formas.
    /// </summary>
    private static (string, double)[] GetSectionDimensions(LectorE2k.SeccionPortico seccion)
    {
        switch (seccion.Forma)
        {
            case LectorE2k.Forma.AceroI:
            case LectorE2k.Forma.AceroCanal:
                return new (string, double)[5]
                {
                    (Resources.Messages.alZ(), seccion.D),
                    (Resources.Messages.alz(), seccion.B),
                    (Resources.Messages.aMA(), seccion.TF),
                    (Resources.Messages.aMa(), seccion.TW),
                    (Resources.Messages.aMB(), seccion.TF + seccion.TW / 2.0)
                };
            case LectorE2k.Forma.AceroTubo:
                // Tube thickness takes TF and falls back to TW when TF is zero or negative.
                return new (string, double)[3]
                {
                    (Resources.Messages.aMb(), seccion.D),
                    (Resources.Messages.GL(), seccion.B),
                    (Resources.Messages.wG(), (seccion.TF > 0.0) ? seccion.TF : seccion.TW)
                };
            case LectorE2k.Forma.AceroTuboRedondo:
                // Round tubes take the diameter from D; their thickness prefers TW and falls back
                // to TF.
                return new (string, double)[2]
                {
                    (Resources.Messages.aMC(), seccion.D),
                    (Resources.Messages.wG(), (seccion.TW > 0.0) ? seccion.TW : seccion.TF)
                };
            case LectorE2k.Forma.AceroAngulo:
            {
                // Angles use the larger of the two thicknesses, and the last value is 1.5 times
                // that: TF 0.010 and TW 0.008 give 0.010 and 0.015.
                double espesor = Math.Max(seccion.TF, seccion.TW);
                return new (string, double)[4]
                {
                    (Resources.Messages.alZ(), seccion.D),
                    (Resources.Messages.GL(), seccion.B),
                    (Resources.Messages.wG(), espesor),
                    (Resources.Messages.aMB(), espesor * 1.5)
                };
            }
            default:
                return Array.Empty<(string, double)>();
        }
    }

    /// <summary>
    /// Peralte y ancho del tipo, leídos del primer parámetro presente de cada lista.
    /// </summary>
    private static (double, double) GetSectionSize(FamilySymbol symbol)
    {
        ParameterReader reader = new ParameterReader();
        reader.Symbol = symbol;
        // aMC() ends both lists, so a type that has only that parameter reports the same value as
        // its depth and its width.
        return (reader.ReadFirstParam(new string[3]
        {
            Resources.Messages.alZ(),
            Resources.Messages.aMb(),
            Resources.Messages.aMC()
        }), reader.ReadFirstParam(new string[3]
        {
            Resources.Messages.alz(),
            Resources.Messages.GL(),
            Resources.Messages.aMC()
        }));
    }
}
