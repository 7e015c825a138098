/*
 * Holds the small helper classes behind the ETABS import into Revit. ImportRun bundles the
 * document, the parsed model, the options, a name resolver and the running result. It fixes the
 * import order and, for each element kind, exposes a trio of methods: one builds the lookup key,
 * one creates the element and reports success, and one adds to the matching counter in Resultado.
 * The other classes each capture one value, such as a name, an elevation, a section or a centre
 * point, so that one of their methods can serve as a LINQ predicate, selector or ordering key.
 * Model coordinates are metres and Revit values are feet, so several methods multiply or divide by
 * 3.280839895013123 and compare within one-centimetre or similar tolerances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using static MelteLor.Etabs.LectorE2k;

namespace MelteLor.Etabs
{
    /// <summary>Lee un modelo ETABS (.e2k) y construye en Revit su geometría
    /// estructural: columnas, muros de placa, vigas y contorno de losas.</summary>
    public static partial class ImportadorEtabs
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Returns the plan Y of a (x, y) tuple; ReadPlanY returns the same component.
            /// </summary>
            internal double GetPlanY(ValueTuple<double, double> q) => q.Item2;

            /// <summary>
            /// Converts a plan point in metres to a Revit point in feet at Z = 0, for example (3,
            /// 2) becomes about (9.8425, 6.5617, 0).
            /// </summary>
            internal Autodesk.Revit.DB.XYZ ToXyz(ValueTuple<double, double> q)
                => new Autodesk.Revit.DB.XYZ(
                    q.Item1 * FeetPerMeter, q.Item2 * FeetPerMeter, 0);

            /// <summary>
            /// A face counts as facing down only when its normal's Z is below -0.99, which leaves
            /// room for small rounding but rejects sloped faces.
            /// </summary>
            internal bool IsDownFacing(PlanarFace t) => t.FaceNormal.Z < -0.99;

            /// <summary>
            /// Returns the third component of the triple.
            /// </summary>
            internal double ThirdValue(ValueTuple<double, double, double> q) => q.Item3;

            internal double GetPlanX(ValueTuple<double, double> q) => q.Item1;

            internal double ReadPlanY(ValueTuple<double, double> q) => q.Item2;

            internal Autodesk.Revit.DB.Floor GetFloorValue(KeyValuePair<string, global::Autodesk.Revit.DB.Floor> t)
                => t.Value;

            /// <summary>
            /// Passing a null view asks Revit for the opening's model bounding box rather than one
            /// tied to a view; the result can be null, which HasBox screens out.
            /// </summary>
            internal BoundingBoxXYZ GetOpeningBox(Autodesk.Revit.DB.Opening t)
                => t.get_BoundingBox((View)null);

            internal bool HasBox(BoundingBoxXYZ t) => t != null;
        }

        /// <summary>
        /// Carries the shared state for one import run; every method reads the same doc, Model,
        /// NameResolver and Result fields, so all of them must be set before any method is called.
        /// </summary>
        private sealed class ImportRun
        {
            public Document doc;

            public Modelo Model;

            public Opciones Options;

            /// <summary>
            /// Supplies MakeKey and the type tables (TiposPlaca, TiposMuro) that the creation calls
            /// use.
            /// </summary>
            public ImportContext NameResolver;

            /// <summary>
            /// Accumulates the per-kind counters that the Add…Count methods increase.
            /// </summary>
            public Resultado Result;

            public ImportRun()
            { }

            /// <summary>
            /// Runs levels, then grids only when Options.Ejes is set, then the rest of the model,
            /// always in that order.
            /// </summary>
            internal void ImportAll()
            {
                ImportLevels(doc, Model, Options, NameResolver, Result);
                if (Options.Ejes) ImportGrids(doc, Model, Result);
                ImportModel(doc, Model, Options, NameResolver, Result);
            }

            /// <summary>
            /// Keys combine the element id and its floor name, so equal ids on different floors
            /// stay distinct.
            /// </summary>
            internal string ColumnKey(Columna t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            /// <summary>
            /// Returns PlaceColumn's success flag, which the caller uses to decide whether the item
            /// counts.
            /// </summary>
            internal bool CanImportColumn(Columna t)
            {
                return PlaceColumn(doc, t, NameResolver);
            }

            internal void AddColumnCount(int t)
            {
                Result.Columnas += t;
            }

            /// <summary>
            /// Builds the same id-plus-floor key as ColumnKey.
            /// </summary>
            internal string ColumnLookupKey(Columna t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            internal bool IsColumnValid(Columna t)
            {
                return PlaceColumn(doc, t, NameResolver);
            }

            internal void AddPlateCount(int t)
            {
                Result.Placas += t;
            }

            /// <summary>
            /// Key for a PlacedForm; these items are created through CreateColumn, but their count
            /// goes to Result.Placas through AddWallPlateCount.
            /// </summary>
            internal string WallKey(PlacedForm t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            internal bool CanImportWall(PlacedForm t)
            {
                return ImportadorEtabs.CreateColumn(doc, t, NameResolver);
            }

            internal void AddWallPlateCount(int t)
            {
                Result.Placas += t;
            }

            internal string BeamKey(Viga t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            /// <summary>
            /// Beams and braces both go through CreateBeam and differ only in the StructuralType
            /// passed; braces are counted in Diagonales.
            /// </summary>
            internal bool CanImportBeam(Viga t)
            {
                return CreateBeam(doc, t, NameResolver, Result, StructuralType.Beam);
            }

            internal void AddBeamCount(int t)
            {
                Result.Vigas += t;
            }

            internal string BeamLookupKey(Viga t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            internal bool CanImportBrace(Viga t)
            {
                return CreateBeam(doc, t, NameResolver, Result, StructuralType.Brace);
            }

            internal void AddDiagonalCount(int t)
            {
                Result.Diagonales += t;
            }

            internal string PlateKey(Placa t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            /// <summary>
            /// Creates the plate with the plate wall types from NameResolver.TiposPlaca;
            /// CanImportWallPlate does the same with TiposMuro and is counted under Muros instead
            /// of Placas.
            /// </summary>
            internal bool CanImportPlate(Placa t)
            {return ImportadorEtabs.CreateWall(doc, t, NameResolver, NameResolver.TiposPlaca);
            }

            internal void AddPlateTotal(int t)
            {
                Result.Placas += t;
            }

            internal string PlateLookupKey(Placa t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            internal bool CanImportWallPlate(Placa t)
            {return ImportadorEtabs.CreateWall(doc, t, NameResolver, NameResolver.TiposMuro);
            }

            internal void AddWallCount(int t)
            {
                Result.Muros += t;
            }

            internal string SlabKey(Losa t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            /// <summary>
            /// Returns CreateFloor's success flag for the slab.
            /// </summary>
            internal bool CanImportSlab(Losa t)
            {
                return CreateFloor(doc, t, NameResolver);
            }

            internal void AddSlabCount(int t)
            {
                Result.Losas += t;
            }

            /// <summary>
            /// Openings have a key and a counter here, but their creation goes through LosaContext,
            /// which also needs the dictionary of created floors.
            /// </summary>
            internal string OpeningKey(Abertura t)
            {
                return NameResolver.MakeKey(t.Id, t.Piso);
            }

            internal void AddOpeningCount(int t)
            {
                Result.Aberturas += t;
            }

            /// <summary>
            /// Imports every section definition into the document and records the outcome in
            /// Result.
            /// </summary>
            internal void ImportSections()
            {
                ImportadorEtabs.ImportAllSections(doc, Result);
            }

            /// <summary>
            /// A beam qualifies only when its section is not steel and at least one slab in the
            /// model passes BeamOverSlabFilter for it, meaning same floor, depth within the slab
            /// thickness and midpoint inside the contour.
            /// </summary>
            internal bool IsConcreteBeamOnSlab(Viga t)
            {
                BeamOverSlabFilter f;
                f = new BeamOverSlabFilter();
                f.Beam = t;
                // EsAcero is tested first, so steel beams never trigger the scan over Model.Losas.
                return !LectorE2k.EsAcero(f.Beam.Seccion.Forma) &&
                    global::System.Linq.Enumerable.Any<Losa>
                    (
                        (global::System.Collections.Generic.IEnumerable<Losa>)Model.Losas,
                        new global::System.Func<Losa, bool>(f.IsOverlappingSlab)
                    );
            }
        }

        /// <summary>
        /// Pairs the import context with the floors created so far, keyed by string, so each
        /// opening can be cut into its host slab.
        /// </summary>
        private sealed class LosaContext
        {
            public Dictionary<string, global::Autodesk.Revit.DB.Floor> losas;

            public ImportRun Context;

            public LosaContext()
            { }

            /// <summary>
            /// Forwards to CreateOpening with the context's document, model, resolver and result;
            /// the returned flag says whether the opening was made.
            /// </summary>
            internal bool IsOpeningOnSlab(Abertura t)
            {
                return ImportadorEtabs.CreateOpening
                    (Context.doc, t, Context.Model, losas, Context.NameResolver, Context.Result);
            }
        }

        private sealed class BeamOverSlabFilter
        {
            public Viga Beam;

            public BeamOverSlabFilter()
            { }

            /// <summary>
            /// Example: a beam on the same floor with depth 0.20 over a 0.20 slab passes, since
            /// 0.20 &lt;= 0.205, while a depth of 0.25 fails; a beam from (0, 0) to (6, 0) is
            /// tested at midpoint (3, 0).
            /// </summary>
            internal bool IsOverlappingSlab(Losa t)
            {
                // Floor names are compared ignoring case, and the 0.005 margin absorbs rounding
                // between section depth and slab thickness.
                return t.Piso.Equals(Beam.Piso, StringComparison.OrdinalIgnoreCase) &&
                Beam.Seccion.D <= t.Prop.Espesor + 0.005 &&
                IsPointInPolygon(t.Contorno, (Beam.X1 + Beam.X2) / 2.0, (Beam.Y1 + Beam.Y2) / 2.0);
            }
        }

        private sealed class ElementCollector
        {
            public Document doc;

            public ElementCollector()
            { }

            /// <summary>
            /// Returns a materialized list of placed elements, with element types excluded, of the
            /// given category that IsStructuralCandidate accepts.
            /// </summary>
            internal List<Element> CollectElements(BuiltInCategory t)
            {
                return Enumerable.ToList<Element>
                (Enumerable.Where<Element>
                 (new global::Autodesk.Revit.DB.FilteredElementCollector(doc).OfCategory(t)
                  .WhereElementIsNotElementType(), IsStructuralCandidate));
            }
        }

        /// <summary>
        /// Decides whether an item of any kind still needs to be created, using the resolver's
        /// record of what already exists.
        /// </summary>
        private sealed class BatchItems<T0>
        {
            public MelteLor.Etabs.ImportadorEtabs.ImportContext Resolver;

            /// <summary>
            /// Builds the item's key, normally id plus floor.
            /// </summary>
            public Func<T0, string> clave;

            /// <summary>
            /// Optional location; when null, only the key checks apply.
            /// </summary>
            public Func<T0, Autodesk.Revit.DB.XYZ> lugar;

            public BatchItems()
            { }

            internal bool IsPending(T0 t)
            {
                // An item is pending only when neither its raw key nor its normalized key is in
                // Hechos and, if a location is given, no nearby point is recorded under its label
                // name; any hit means the item was already placed and is skipped.
                return !Resolver.Hechos.Contains(clave(t)) &&
                !Resolver.Hechos.Contains(NormalizeLabel(clave(t))) &&
                (lugar == null ||
                 !Resolver.HasNearbyPoint(ExtractLabelName(clave(t)), lugar(t)));
            }
        }

        /// <summary>
        /// Matches an existing level by elevation; Elevation must be in feet, like
        /// ProjectElevation.
        /// </summary>
        private sealed class LevelByElevation
        {
            public double Elevation;

            public LevelByElevation()
            { }

            internal bool MatchesElevation(Level t)
            {
                // 0.03280839895013123 is 0.01 m in feet, so levels within one centimetre match; a
                // level at 9.8425 ft matches an Elevation of 9.85 because the difference is
                // 0.0075.
                return Math.Abs(t.ProjectElevation - Elevation) < 0.03280839895013123;
            }
        }

        private sealed class FamilyNameMatcher
        {
            public string nombre;

            public FamilyNameMatcher()
            { }

            /// <summary>
            /// Exact, case-sensitive comparison of the family name.
            /// </summary>
            internal bool MatchesFamilyName(Family t)
            {
                return ((global::Autodesk.Revit.DB.Element)t).Name == nombre;
            }
        }

        /// <summary>
        /// Selects the slabs whose area property has the same name as Area.
        /// </summary>
        private sealed class AreaPropFilter
        {
            public PropArea Area;

            public AreaPropFilter()
            { }

            internal bool MatchesAreaProp(Losa t)
            {
                return t.Prop.Nombre == Area.Nombre;
            }
        }

        /// <summary>
        /// Finds a loaded family in Category whose types expose writable numeric size parameters,
        /// so new types can be sized from section dimensions.
        /// </summary>
        private sealed class ColumnTypeLoader
        {
            /// <summary>
            /// Chooses the candidate parameter-name list and is compared with IsBeamFamilyName on
            /// each type's family name.
            /// </summary>
            public bool circular;

            public Document doc;

            public BuiltInCategory Category;

            public Func<FamilySymbol, bool> FirstFilter;

            public Func<FamilySymbol, bool> SecondFilter;

            public ColumnTypeLoader()
            { }

            /// <summary>
            /// Returns the first family, together with the parameter names to set, or null when no
            /// candidate type has a usable pair.
            /// </summary>
            internal ColumnFamilyInfo FindFamilyMatch()
            {
                IEnumerable<global::Autodesk.Revit.DB.FamilySymbol> tipos, coinciden;
                Func<FamilySymbol, bool> filtro, nuevo;
                // Each pair gives the parameter to set first and a second one; the circular list
                // pairs every name with the same partner. The lists are tried in order, so earlier
                // pairs win.
                ValueTuple<string, string>[] items = circular
                ? new global::System.ValueTuple<string, string>[]
                {
                    new global::System.ValueTuple<string, string>(Resources.Messages.acg(), Resources.Messages.bu()),
                    new global::System.ValueTuple<string, string>(Resources.Messages.BTl(), Resources.Messages.bu()),
                    new global::System.ValueTuple<string, string>(Resources.Messages.BEm(), Resources.Messages.bu()),
                    new global::System.ValueTuple<string, string>(Resources.Messages.GL(), Resources.Messages.bu()),
                    new global::System.ValueTuple<string, string>(Resources.Messages.alZ(), Resources.Messages.bu())
                }
                : new global::System.ValueTuple<string, string>[]
                {
                    new global::System.ValueTuple<string, string>(Resources.Messages.GL(), Resources.Messages.GN()),
                    new global::System.ValueTuple<string, string>(Resources.Messages.GM(), Resources.Messages.BIB()),
                    new global::System.ValueTuple<string, string>(Resources.Messages.aVU(), Resources.Messages.BIB()),
                    new global::System.ValueTuple<string, string>(Resources.Messages.Gl(), Resources.Messages.hA()),
                    new global::System.ValueTuple<string, string>(Resources.Messages.GL(), Resources.Messages.alZ())
                };
                // Starts from every FamilySymbol of Category, narrowed by a predicate cached on
                // DelegateCache so it is built only once.
                tipos = Enumerable.Where<FamilySymbol>
                    (
                        Enumerable.Cast<FamilySymbol>
                        (
                            new global::Autodesk.Revit.DB.FilteredElementCollector(doc).OfCategory(Category)
                            .OfClass(typeof(global::Autodesk.Revit.DB.FamilySymbol))
                        ),
                        DelegateCache.HasFamilyFilter ??= new Func<FamilySymbol, bool>(DelegateCache.Instance.HasFamily)
                    );
                // The two filters are created on the first call and kept in FirstFilter and
                // SecondFilter, so later calls reuse the same delegates.
                filtro = FirstFilter;
                if (filtro == null)
                {
                    FirstFilter = nuevo = new Func<FamilySymbol, bool>(this.MatchesCircularity);
                    filtro = nuevo;
                }
                coinciden = Enumerable.Where<FamilySymbol>(tipos, filtro);
                filtro = SecondFilter;
                if (filtro == null)
                {
                    // IsCategoryOrSpecial accepts every type when Category is structural columns;
                    // otherwise it keeps only types whose family name IsBraceFamilyName accepts.
                    SecondFilter = nuevo = new Func<FamilySymbol, bool>(this.IsCategoryOrSpecial);
                    filtro = nuevo;
                }
                // OrderByDescending on a bool puts types for which IsStructural is true
                // first, so those families are tried before the rest.
                foreach (FamilySymbol s in Enumerable.OrderByDescending<FamilySymbol, bool>
                             (Enumerable.Where<FamilySymbol>
                                  (
                                      Enumerable.Where<FamilySymbol>
                                      (coinciden, filtro),
                                      DelegateCache.NotInPlaceFilter ??= new Func<FamilySymbol, bool>(DelegateCache.Instance.IsNotInPlace)
                                  ),
                              DelegateCache.StructuralFirstKey ??= new Func<FamilySymbol, bool>(DelegateCache.Instance.IsStructural)))
                {
                    // For each type, the name pairs are tried in list order, and the first pair
                    // that passes returns at once.
                    foreach ((string actual, string otro) in items)
                    {
                        Parameter p1 = (s as global::Autodesk.Revit.DB.Element).LookupParameter(actual);
                        // An empty second name means one parameter serves for both dimensions, so
                        // p2 reuses p1.
                        Parameter p2 = otro.Length > 0 ? (s as global::Autodesk.Revit.DB.Element).LookupParameter(otro) : p1;
                        // Both parameters must exist, hold doubles and be writable; otherwise the
                        // type could not be sized.
                        if (p1 != null && p2 != null &&
                            p1.StorageType == StorageType.Double &&
                            p2.StorageType == StorageType.Double &&
                            !p1.IsReadOnly &&
                            !p2.IsReadOnly)
                        {
                            // When the second name is empty, the returned info repeats the first
                            // name for both dimensions.
                            return new MelteLor.Etabs.ImportadorEtabs.ColumnFamilyInfo(s.Family, actual,
                                                                          otro.Length > 0 ? otro : actual);
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Keeps types whose IsBeamFamilyName result equals circular.
            /// </summary>
            internal bool MatchesCircularity(FamilySymbol t)
            {
                return circular == ImportadorEtabs.IsBeamFamilyName(((global::Autodesk.Revit.DB.ElementType)t).FamilyName);
            }

            internal bool IsCategoryOrSpecial(FamilySymbol t)
            {
                return ImportadorEtabs.IsBraceFamilyName(((global::Autodesk.Revit.DB.ElementType)t).FamilyName) ||
                    Category == BuiltInCategory.OST_StructuralColumns;
            }
        }

        private sealed class BeamNameMatcher
        {
            public string nombre;

            public BeamNameMatcher()
            { }

            /// <summary>
            /// Case-insensitive check that the fragment t occurs inside nombre; it is not the
            /// reverse check. BraceNameMatcher and LabelContainsFilter do the same.
            /// </summary>
            internal bool ContainsName(string t)
            {
                return nombre.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class BraceNameMatcher
        {
            public string nombre;

            public BraceNameMatcher()
            { }

            internal bool ContainsPattern(string t)
            {
                return nombre.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class LabelContainsFilter
        {
            public string nombre;

            public LabelContainsFilter()
            { }

            internal bool ContainsLabel(string t)
            {
                return nombre.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class NameSubstringFilter
        {
            public string Text;

            public NameSubstringFilter()
            { }

            /// <summary>
            /// Unlike the matchers above, string.Contains is ordinal and case-sensitive.
            /// </summary>
            internal bool ContainsText(string t)
            {
                return this.Text.Contains(t);
            }
        }

        private sealed class FamilyFileSearch
        {
            public string subcarpeta;

            public BuiltInCategory Category;

            public Func<string, bool> Predicate;

            public FamilyFileSearch()
            { }

            /// <summary>
            /// A library path qualifies if it contains subcarpeta or a fixed category fragment,
            /// which differs for structural columns and for other categories; case is ignored.
            /// </summary>
            internal bool MatchesSubfolder(string t)
            {
                return t.IndexOf(subcarpeta, StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf(Category == BuiltInCategory.OST_StructuralColumns
                    ? Resources.Messages.alP()
                    : Resources.Messages.BTM(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class FamilyFileMatcher
        {
            public string Pattern;

            public Func<string, bool> Matcher;

            public FamilyFileMatcher()
            { }

            /// <summary>
            /// True when every part of the array occurs in Pattern, ignoring case; an empty array
            /// yields true. The predicate delegate is created once and cached in Matcher.
            /// </summary>
            internal bool AllMatch(string[] t)
            {
                return t.All(Matcher ??= new Func<string, bool>(this.ContainsNamePart));
            }

            internal bool ContainsNamePart(string t)
            {
                return Pattern.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class FamilySymbolMatcher
        {
            public Document doc;

            public ColumnFamilyInfo Match;

            public double ExpectedA;

            public double ExpectedB;

            public string nombre;

            public string SecondName;

            public FamilySymbolMatcher()
            { }

            /// <summary>
            /// Direct cast, so an id whose element is not a FamilySymbol throws
            /// InvalidCastException instead of returning null.
            /// </summary>
            internal FamilySymbol GetSymbol(ElementId t)
            {
                return (global::Autodesk.Revit.DB.FamilySymbol)doc.GetElement(t);
            }

            /// <summary>
            /// A missing parameter reads as 0, and both values must lie within 0.003 of the
            /// expected value in Revit's internal units; for example 0.984 against 0.9843 passes.
            /// </summary>
            internal bool MatchesParams(FamilySymbol t)
            {
                return Math.Abs
                    ((t.LookupParameter(Match.ParamA)?.AsDouble() ?? 0.0) - ExpectedA) < 0.003 &&
                Math.Abs((t.LookupParameter(Match.ParamB)?.AsDouble() ?? 0.0) - ExpectedB) < 0.003;
            }

            internal bool NameEquals(FamilySymbol t)
            {
                return ((global::Autodesk.Revit.DB.Element)t).Name == nombre;
            }

            internal bool NameEqualsSecond(FamilySymbol t)
            {
                return ((global::Autodesk.Revit.DB.Element)t).Name == this.SecondName;
            }
        }

        private sealed class ParameterReader
        {
            public FamilySymbol Symbol;

            public ParameterReader()
            { }

            /// <summary>
            /// Looks up the names in order and uses the first parameter the cached predicate
            /// accepts; because Select is lazy, lookup stops there. Returns 0 when none passes.
            /// </summary>
            internal double ReadFirstParam(params string[] ps)
            {
                global::Autodesk.Revit.DB.Parameter p = ps.Select(this.LookupParam)
                    .FirstOrDefault(ImportadorEtabs.DelegateCache.DoubleParameterFilter ??= new Func<Parameter, bool>(DelegateCache.Instance.IsDoubleParameter));
                if (p == null)
                    return 0;
                // Converts feet to metres, for example 0.984252 ft gives 0.3.
                return p.AsDouble() / FeetPerMeter;
            }

            internal global::Autodesk.Revit.DB.Parameter LookupParam(string t)
            {
                return (Symbol as Element).LookupParameter(t);
            }
        }

        /// <summary>
        /// Captures one frame section and its search context for finding or loading a matching
        /// family type.
        /// </summary>
        private sealed class ColumnFamilyFilter
        {
            public SeccionPortico Section;

            public bool columna;

            public ImportContext Resolver;

            public string[] archivos;

            public Document doc;

            public Func<string, IEnumerable<string>> FileSelector;

            public ColumnFamilyFilter()
            { }

            /// <summary>
            /// Steel catalog sections match on the catalog name and every other shape matches on
            /// the section name; the type must also belong to a family that IsStructuralFamily
            /// accepts.
            /// </summary>
            internal bool MatchesSectionSymbol(FamilySymbol t)
            {
                return ((global::Autodesk.Revit.DB.Element)t).Name ==
                (this.Section.Forma == LectorE2k.Forma.AceroCatalogo ? this.Section.Catalogo : this.Section.Nombre) &&
                ImportadorEtabs.IsStructuralFamily(t);
            }

            internal IEnumerable<string> GetTypeNames(LectorE2k.Forma t)
            {
                return ImportadorEtabs.GetSectionParameterNames(t, columna);
            }

            /// <summary>
            /// Returns the library files listed for the key, or a new empty list when the key is
            /// missing, so callers never receive null.
            /// </summary>
            internal IEnumerable<string> GetLibraryFiles(string t)
            {
                List<string> l;
                return !Resolver.Biblioteca.TryGetValue(t, out l) ? new List<string>() : l;
            }

            /// <summary>
            /// True when the family name equals any file name in archivos, without extension and
            /// ignoring case.
            /// </summary>
            internal bool MatchesArchive(Family t)
            {
                ArchiveNameFilter n;
                n = new ArchiveNameFilter();
                n.Family = t;
                return archivos.Any(n.MatchesFileName);
            }

            internal IEnumerable<string> GetLibraryFilesAlt(string t)
            {
                List<string> l;
                return !Resolver.Biblioteca.TryGetValue(t, out l) ? new List<string>() : l;
            }

            internal FamilySymbol ResolveSymbol(ElementId t)
            {
                return (global::Autodesk.Revit.DB.FamilySymbol)doc.GetElement(t);
            }

            internal bool MatchesSectionName(FamilySymbol t)
            {
                return ((global::Autodesk.Revit.DB.Element)t).Name == this.Section.Nombre;
            }
        }

        private sealed class ArchiveNameFilter
        {
            public Family Family;

            public ArchiveNameFilter()
            { }

            internal bool MatchesFileName(string t)
            {
                // For example, a path ending in "W-Shapes.rfa" matches a family named "w-shapes".
                return ((global::Autodesk.Revit.DB.Element)this.Family).Name.Equals
                    (Path.GetFileNameWithoutExtension(t), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Picks, from names that start with Prefix, those whose leading dimension is close to
        /// Target.
        /// </summary>
        private sealed class PrefixValueFilter
        {
            public string Prefix;

            public double Target;

            public PrefixValueFilter()
            { }

            internal bool StartsWithPrefix(string t)
            {
                return t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Keeps the name and the first number SplitDimensions reads after the prefix.
            /// </summary>
            internal ValueTuple<string, double> ParseValue(string t)
            {
                return new global::System.ValueTuple<string, double>(t, MelteLor.Etabs.ImportadorEtabs.SplitDimensions(t, Prefix)[0]);
            }

            /// <summary>
            /// Relative tolerance of 3%: with Target 0.30, a value of 0.305 (about 1.7% off) passes
            /// and 0.31 (about 3.3%) fails. NaN values fail, and a Target of 0 lets nothing pass.
            /// </summary>
            internal bool IsNearTarget(ValueTuple<string, double> x)
            {
                return !double.IsNaN(x.Item2) &&
                    Math.Abs(x.Item2 - Target) / Target < 0.03;
            }

            /// <summary>
            /// Absolute distance to Target, usable as an ordering key so the closest candidate
            /// comes first.
            /// </summary>
            internal double Deviation(ValueTuple<string, double> x)
            {
                return Math.Abs(x.Item2 - Target);
            }
        }

        private sealed class ArrayMatchFilter
        {
            public double[] Reference;

            public ArrayMatchFilter()
            { }

            /// <summary>
            /// Arrays of different length never match; otherwise every paired value must pass the
            /// cached tolerance test.
            /// </summary>
            internal bool IsCompatible(ValueTuple<string, double[]> x)
            {
                return x.Item2.Length == Reference.Length &&
                Enumerable.Zip<double, double>(x.Item2, Reference)
                    .All(ImportadorEtabs.DelegateCache.PairDeviationWithinTest ??= new Func<ValueTuple<double, double>, bool>(DelegateCache.Instance.IsWithinTolerance));
            }

            /// <summary>
            /// Total absolute difference across the paired values, used to rank compatible
            /// candidates.
            /// </summary>
            internal double SumDifference(ValueTuple<string, double[]> x)
            {
                return Enumerable.Zip<double, double>(x.Item2, Reference)
                    .Sum(ImportadorEtabs.DelegateCache.PairAbsDiffSelector ??= new Func<ValueTuple<double, double>, double>(DelegateCache.Instance.GetAbsDifference));
            }
        }

        /// <summary>
        /// Exact, case-sensitive wall type name match.
        /// </summary>
        private sealed class WallTypeNameFilter
        {
            public string nombre;

            public WallTypeNameFilter()
            { }

            internal bool MatchesWallType(WallType t)
            {
                return ((global::Autodesk.Revit.DB.Element)t).Name == nombre;
            }
        }

        private sealed class MaterialMatcher
        {
            public Material Material;

            public MaterialMatcher()
            { }

            /// <summary>
            /// Case-insensitive check that the material's name contains the fragment t.
            /// </summary>
            internal bool ContainsMaterialName(string t)
            {
                return ((global::Autodesk.Revit.DB.Element)Material).Name.IndexOf
                    (t, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class FloorTypeNameFilter
        {
            public string nombre;

            public FloorTypeNameFilter()
            { }

            internal bool MatchesFloorType(global::Autodesk.Revit.DB.FloorType t)
            {
                return ((global::Autodesk.Revit.DB.Element)t).Name == nombre;
            }
        }

        /// <summary>
        /// Holds a set of plates with a common centre and the list of points chosen as the outer
        /// boundary, used to express their outlines relative to that centre.
        /// </summary>
        private sealed class PlateGroup
        {
            public List<Placa> Plates;

            public double CenterX;

            public double CenterY;

            public List<ValueTuple<double, double>> exterior;

            public PlateGroup()
            { }

            /// <summary>
            /// Builds the rectangle outline of one plate in the context of the whole group.
            /// </summary>
            internal List<ValueTuple<double, double>> GetRectangle(Placa t)
            {
                return LectorE2k.Rectangulo(t, Plates);
            }

            internal List<ValueTuple<double, double>> OffsetPoints(List<ValueTuple<double, double>> l)
            {
                return Enumerable.ToList<ValueTuple<double, double>>
                    (Enumerable.Select<ValueTuple<double, double>, ValueTuple<double, double>>(l, Shift));
            }

            /// <summary>
            /// Moves a point into coordinates relative to the centre and rounds to 4 decimals, for
            /// example (5.123456, 2.0) with centre (3, 1) gives (2.1235, 1.0).
            /// </summary>
            internal ValueTuple<double, double> Shift(ValueTuple<double, double> q)
            {
                return new global::System.ValueTuple<double, double>
                    (Math.Round(q.Item1 - this.CenterX, 4), Math.Round(q.Item2 - this.CenterY, 4));
            }

            /// <summary>
            /// Compares by reference, so only the exact exterior list instance is excluded; another
            /// list with the same points is kept.
            /// </summary>
            internal bool IsNotExterior(List<ValueTuple<double, double>> l)
            {
                return !ReferenceEquals(l, this.exterior);
            }
        }

        private sealed class ElementNameFilter
        {
            public string libre;

            public ElementNameFilter()
            { }

            internal bool MatchesFreeName(Element t)
            {
                return t.Name == libre;
            }
        }

        /// <summary>
        /// Same centring and exterior logic as PlateGroup, plus a name used to find an existing
        /// element.
        /// </summary>
        private sealed class FrameSectionContext
        {
            public List<ValueTuple<double, double>> exterior;

            public double CenterX;

            public double CenterY;

            public string nombre;

            public FrameSectionContext()
            { }

            internal bool IsNotExterior(List<ValueTuple<double, double>> l)
            {
                return !ReferenceEquals(l, this.exterior);
            }

            internal List<ValueTuple<double, double>> OffsetPoints(List<ValueTuple<double, double>> l)
            {
                return Enumerable.ToList<ValueTuple<double, double>>
                    (Enumerable.Select<ValueTuple<double, double>, ValueTuple<double, double>>(l, Shift));
            }

            internal ValueTuple<double, double> Shift(ValueTuple<double, double> q)
            {
                return new global::System.ValueTuple<double, double>
                    (Math.Round(q.Item1 - this.CenterX, 4), Math.Round(q.Item2 - this.CenterY, 4));
            }

            internal bool MatchesName(Element t)
            {
                return t.Name == nombre;
            }
        }

        /// <summary>
        /// Finds the level that lies at a plate's top elevation.
        /// </summary>
        private sealed class LevelTopFilter
        {
            public ImportContext Resolver;

            public Placa Plate;

            public LevelTopFilter()
            { }

            internal bool MatchesTopElevation(Level t)
            {
                // The plate top is converted through ToFeetWithOffset before being compared within
                // one centimetre (0.0328 ft).
                return Math.Abs(t.ProjectElevation - Resolver.ToFeetWithOffset(Plate.ZTope)) < 0.03280839895013123;
            }
        }

        /// <summary>
        /// Captures one opening and its plan centre so that its host slab, Revit floor and any
        /// existing opening can be found.
        /// </summary>
        private sealed class OpeningContext
        {
            public Abertura Opening;

            public double CenterX;

            public double CenterY;

            public Floor losa;

            public OpeningContext()
            { }

            /// <summary>
            /// The slab must be on the same floor, compared ignoring case, and its contour must
            /// contain the opening's centre.
            /// </summary>
            internal bool IsOnSlab(Losa t)
            {
                return t.Piso.Equals(Opening.Piso, StringComparison.OrdinalIgnoreCase) &&
                ImportadorEtabs.IsPointInPolygon(t.Contorno, CenterX, CenterY);
            }

            /// <summary>
            /// Keeps the Revit openings hosted by the captured floor.
            /// </summary>
            internal bool IsHostedBy(global::Autodesk.Revit.DB.Opening t) => t.Host?.Id == (losa as Element).Id;

            /// <summary>
            /// Converts the box centre from feet to metres and accepts it within 0.05 of the
            /// opening centre on each axis, for example Min.X 9.84 and Max.X 19.69 give 4.5.
            /// </summary>
            internal bool IsCenterMatch(BoundingBoxXYZ t)
            {
                return Math.Abs
                    ((t.Min.X + t.Max.X) / 2.0 / FeetPerMeter - CenterX) < 0.05 &&
                Math.Abs((t.Min.Y + t.Max.Y) / 2.0 / FeetPerMeter - CenterY) < 0.05;
            }
        }

        private sealed partial class FloorFilter
        {
            /// <summary>
            /// Holds a name suffix and a plan point.
            /// </summary>
            public string sufijo;

            public double PointX;

            public double PointY;

            public FloorFilter()
            { }
        }
    }
}
