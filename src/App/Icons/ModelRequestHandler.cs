/*
 * Answers JSON requests against the active Revit project. Execute checks the license gate, an open
 * project document and the command name, then routes args to one handler that either reads the
 * model or changes it. Every change runs through RunInTransaction, so one handler call is one
 * named transaction that commits whole or rolls back whole, with warnings removed by
 * MelteLor.Comun.SinAvisos. Lengths go in and come out in meters and are converted to and from
 * Revit's internal feet by MetersToInternal and InternalToMeters. All JSON reading goes through
 * the Get* helpers, which return null for a missing or wrong-typed key and leave defaults to the
 * caller; failures surface as exceptions.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteLor.Metrados;
using Messages = global::Resources.Messages;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace App.Icons
{
    /// <summary>
    /// Static and without state apart from the read-only Categorias table, so every call works only
    /// from the UIApplication and args it is given.
    /// </summary>
    internal static class ModelRequestHandler
    {
        /// <summary>
        /// The checks run in a fixed order before any dispatch: license gate, then an active
        /// document, then rejection of family documents, so no handler ever sees a family document
        /// or a missing document. Commands are matched by exact, case-sensitive string equality
        /// against the Messages keys, and an unrecognized name throws with the name appended to the
        /// message.
        /// </summary>
        public static object? Execute(UIApplication app, string command, JsonElement args)
        {
            if (!LicenseGate.IsCommandAllowed(app, typeof(ModelRequestHandler), false))
                throw new InvalidOperationException(Messages.agv());

            UIDocument uiDoc = app.ActiveUIDocument
                ?? throw new InvalidOperationException(Messages.agW());
            Document doc = uiDoc.Document;
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException(Messages.agw());

            // Only GetModelInfo, ExportViewImage, GetProjectStats and ExportQuantities receive the
            // UIDocument, because they need the active view or the selection; the other handlers
            // work on the Document alone.
            if (command == Messages.agX()) return GetModelInfo(app, uiDoc);
            if (command == Messages.agy()) return GetAvailableTypes(doc, GetString(args, Messages.aHE()));
            if (command == Messages.agZ()) return CreateLevels(doc, args);
            if (command == Messages.aHa()) return CreateGrids(doc, args);
            if (command == Messages.agx()) return CreateWalls(doc, args);
            if (command == Messages.aHB()) return CreateFloor(doc, args);
            if (command == Messages.agz()) return PlaceColumns(doc, args);
            if (command == Messages.agY()) return CreateBeams(doc, args);
            if (command == Messages.aHb()) return ListElements(doc, args);
            if (command == Messages.aHC()) return SetParameter(doc, args);
            if (command == Messages.aHc()) return DeleteElements(doc, args);
            if (command == Messages.aHD()) return ExportViewImage(uiDoc, args);
            if (command == Messages.aHd()) return GetProjectStats(uiDoc, args);
            if (command == Messages.aHA()) return ExportQuantities(uiDoc, args);

            throw new InvalidOperationException(Messages.aHe() + command);
        }

        /// <summary>
        /// Levels come sorted by elevation, with each elevation converted to meters and rounded to
        /// three decimals. Each key in Categorias gets a count of its non-type elements. ActiveView
        /// can be null, in which case vista_activa is reported as null.
        /// </summary>
        private static object GetModelInfo(UIApplication app, UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            var niveles = GetLevels(doc)
                .Select(l => new { id = l.Id.Value, nombre = l.Name, elevacion_m = System.Math.Round(InternalToMeters(l.Elevation), 3) });

            var elementos = Categorias.ToDictionary(
                p => p.Key,
                p => new FilteredElementCollector(doc).OfCategory(p.Value).WhereElementIsNotElementType().GetElementCount());

            return new
            {
                proyecto = doc.Title,
                revit = app.Application.VersionNumber,
                vista_activa = uiDoc.ActiveView?.Name,
                niveles,
                elementos,
                unidades = Messages.aHF(),
            };
        }

        /// <summary>
        /// Returns a different shape for each key: wall types with thickness, floor types, levels,
        /// or the family symbols of a Categorias entry. A null categoria falls back to
        /// Messages.bu() before lowercasing, and a key that matches none of these throws with the
        /// list of accepted keys.
        /// </summary>
        private static object GetAvailableTypes(Document doc, string? categoria)
        {
            string clave = (categoria ?? Messages.bu()).ToLowerInvariant();
            // Only basic wall types are listed, so curtain and stacked wall types never appear.
            // Width is in internal feet, so a width of 0.656 ft is reported as 0.2 m.
            if (clave == Messages.aHf())
            {
                return new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                    .Where(t => t.Kind == WallKind.Basic)
                    .Select(t => new { id = t.Id.Value, nombre = t.Name, espesor_m = System.Math.Round(InternalToMeters(t.Width), 3) })
                    .ToList();
            }

            if (clave == Messages.adu())
            {
                return new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                    .Select(t => new { id = t.Id.Value, nombre = t.Name })
                    .ToList();
            }

            if (clave == Messages.aHG())
            {
                // Los niveles son el "tipo" natural del eje vertical.
                return GetLevels(doc)
                    .Select(l => new { id = l.Id.Value, nombre = l.Name, elevacion_m = System.Math.Round(InternalToMeters(l.Elevation), 3) })
                    .ToList();
            }

            // The wall and floor keys are already answered above, so this lookup serves the
            // remaining Categorias entries. Categories whose types are not FamilySymbols, such as
            // roofs or grids, yield an empty list rather than an error.
            if (!Categorias.TryGetValue((categoria ?? Messages.bu()).ToLowerInvariant(), out BuiltInCategory bic))
                throw new ArgumentException(Messages.aHg() + string.Join(Messages.gX(), Categorias.Keys));

            return new FilteredElementCollector(doc).OfCategory(bic).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Select(s => new { id = s.Id.Value, familia = s.FamilyName, tipo = s.Name })
                .ToList();
        }

        /// <summary>
        /// Requires a category key and reports at most limite elements (default 50) in collector
        /// order, while total counts every instance of the category. A mostrados value below total
        /// therefore signals that the list was cut short. A zero or negative limit gives an empty
        /// list alongside the real total.
        /// </summary>
        private static object ListElements(Document doc, JsonElement args)
        {
            string categoria = GetString(args, Messages.aHE())
                ?? throw new ArgumentException(Messages.aHH());
            if (!Categorias.TryGetValue(categoria.ToLowerInvariant(), out BuiltInCategory bic))
                throw new ArgumentException(Messages.aHg() + string.Join(Messages.gX(), Categorias.Keys));

            int limite = GetInt(args, Messages.aHh()) ?? 50;
            int total = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().GetElementCount();

            var elementos = new FilteredElementCollector(doc)
                .OfCategory(bic)
                .WhereElementIsNotElementType()
                .Take(limite)
                .Select(e =>
                {
                    // Passing null asks for the model bounding box; an element without geometry
                    // returns null and gets a null centre.
                    BoundingBoxXYZ caja = e.get_BoundingBox(null);
                    Element? tipo = doc.GetElement(e.GetTypeId());
                    // Elements such as beams can have no LevelId, so the instance reference level
                    // parameter is tried next. If neither yields a Level, nivel is null.
                    Level? nivel = doc.GetElement(e.LevelId) as Level
                        ?? doc.GetElement(e.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Level;
                    // The centre is the box midpoint converted to meters: Min (0,0,0) and Max
                    // (10,4,3) in feet give (5, 2, 1.5) ft, reported as (1.524, 0.61, 0.457).
                    return new
                    {
                        id = e.Id.Value,
                        tipo = tipo?.Name,
                        nivel = nivel?.Name,
                        centro_m = caja == null ? null : new double[]
                        {
                            Round3(InternalToMeters((caja.Min.X + caja.Max.X) / 2d)),
                            Round3(InternalToMeters((caja.Min.Y + caja.Max.Y) / 2d)),
                            Round3(InternalToMeters((caja.Min.Z + caja.Max.Z) / 2d)),
                        },
                    };
                })
                .ToList();

            return new { total, mostrados = elementos.Count, elementos };
        }

        /// <summary>
        /// Each item needs an elevation in meters and may carry a name. All levels are created in
        /// one transaction, so a single bad item rolls back every level already made in that call.
        /// </summary>
        private static object CreateLevels(Document doc, JsonElement args)
        {
            return RunInTransaction(doc, Messages.aHI(), () =>
            {
                var ids = new List<long>();
                foreach (JsonElement item in GetArray(args, Messages.aHG()))
                {
                    Level lvl = Level.Create(doc, MetersToInternal(GetRequiredDouble(item, Messages.Bnv())));
                    string? nombre = GetString(item, Messages.iI());
                    // Revit refuses a name already used by another element of the same kind, which
                    // throws and rolls back the whole batch. A blank or missing name keeps the
                    // name Revit generated.
                    if (!string.IsNullOrWhiteSpace(nombre)) lvl.Name = nombre;
                    ids.Add(lvl.Id.Value);
                }
                return new { creados = ids.Count, ids };
            });
        }

        /// <summary>
        /// Grids are straight lines drawn at z = 0 from each item's start and end coordinates.
        /// Naming follows the same rules as for levels, including the rollback of the whole batch
        /// on a duplicate name.
        /// </summary>
        private static object CreateGrids(Document doc, JsonElement args)
        {
            return RunInTransaction(doc, Messages.aHi(), () =>
            {
                var ids = new List<long>();
                foreach (JsonElement item in GetArray(args, Messages.ahL()))
                {
                    Grid grid = Grid.Create(doc, LineFromJson(item, 0d));
                    string? nombre = GetString(item, Messages.iI());
                    if (!string.IsNullOrWhiteSpace(nombre)) grid.Name = nombre;
                    ids.Add(grid.Id.Value);
                }
                return new { creados = ids.Count, ids };
            });
        }

        /// <summary>
        /// Level, height and type are resolved before the transaction starts, so a bad level name
        /// or a missing height fails without touching the model. Every wall in the array shares
        /// these values; each item supplies only its own line.
        /// </summary>
        private static object CreateWalls(Document doc, JsonElement args)
        {
            Level nivel = ResolveLevel(doc, args, Messages.aHJ());
            double altura = MetersToInternal(GetRequiredDouble(args, Messages.aHj()));
            bool estructural = GetBool(args, Messages.aHK()) ?? false;

            // Without an explicit type id, the first basic wall type in collector order is used,
            // and First throws if the project has none.
            ElementId tipoId = GetElementId(args, Messages.aHk())
                ?? new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                    .First(t => t.Kind == WallKind.Basic).Id;

            return RunInTransaction(doc, Messages.aHL(), () =>
            {
                var ids = new List<long>();
                foreach (JsonElement item in GetArray(args, Messages.aHf()))
                {
                    // The arguments after the height are a base offset of 0, no flip, and the
                    // structural flag. The line lies at z = 0, and the level sets the wall's base.
                    Wall muro = Wall.Create(doc, LineFromJson(item, 0d), tipoId, nivel.Id, altura, 0d, false, estructural);
                    ids.Add(muro.Id.Value);
                }
                return new { creados = ids.Count, ids, nivel = nivel.Name };
            });
        }

        /// <summary>
        /// Builds one floor from a closed polygon of plan points in meters on the resolved level.
        /// Level, type and points are checked before the transaction, so input errors leave the
        /// model untouched.
        /// </summary>
        private static object CreateFloor(Document doc, JsonElement args)
        {
            Level nivel = ResolveLevel(doc, args, Messages.aHJ());
            // The fallback is the first floor type that is not a foundation slab; if there is
            // none, the call throws before any change.
            ElementId tipoId = GetElementId(args, Messages.aHk())
                ?? (new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                    .FirstOrDefault(t => !t.IsFoundationSlab)
                    ?? throw new InvalidOperationException(Messages.aHl())).Id;

            // Each point is a JSON array read by position, x then y, and a point with fewer than
            // two entries throws. z is left at 0 and the floor's height comes from the level
            // argument.
            List<XYZ> puntos = GetArray(args, Messages.aHM())
                .Select(p => new XYZ(MetersToInternal(p[0].GetDouble()), MetersToInternal(p[1].GetDouble()), 0d))
                .ToList();
            if (puntos.Count < 3)
                throw new ArgumentException(Messages.abT());

            var curvas = new List<Curve>();
            // The modulo closes the loop without the caller repeating the first point: four points
            // give segments 0-1, 1-2, 2-3 and 3-0. Repeating the first point at the end would add
            // a zero-length segment, which Line.CreateBound rejects.
            for (int i = 0; i < puntos.Count; i++)
                curvas.Add(Line.CreateBound(puntos[i], puntos[(i + 1) % puntos.Count]));

            return RunInTransaction(doc, Messages.aHm(), () =>
            {
                Floor piso = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(curvas) },
                                          tipoId, nivel.Id);
                // Thickness is optional and given in meters; if the parameter is absent from the
                // floor, nothing is set.
                double? espesor = GetDouble(args, Messages.BnW());
                if (espesor.HasValue)
                {
                    piso.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.Set(MetersToInternal(espesor.Value));
                }
                // Structural defaults to true here, whereas CreateWalls defaults it to false. The
                // flag is written only when the parameter exists and is writable, but the response
                // reports the requested value either way.
                bool esEstructural = GetBool(args, Messages.aHK()) ?? true;
                Parameter pE = piso.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                if (pE != null && !pE.IsReadOnly)
                    pE.Set(esEstructural ? 1 : 0);
                return new
                {
                    id = piso.Id.Value,
                    nivel = nivel.Name,
                    estructural = esEstructural,
                };
            });
        }

        /// <summary>
        /// Places one column per point, spanning from the base level to the top level with zero
        /// offsets. Both levels and the type are resolved before the transaction, and each level
        /// defaults to the lowest level when its key is absent.
        /// </summary>
        private static object PlaceColumns(Document doc, JsonElement args)
        {
            Level baseNivel = ResolveLevel(doc, args, Messages.aHN());
            Level tope = ResolveLevel(doc, args, Messages.aHn());
            FamilySymbol simbolo = ResolveSymbol(doc, args, BuiltInCategory.OST_StructuralColumns);

            return RunInTransaction(doc, Messages.aHO(), () =>
            {
                // A symbol must be active before instances of it are created, and activating it
                // changes the model, so it happens inside the transaction and before the loop.
                if (!simbolo.IsActive) simbolo.Activate();

                var ids = new List<long>();
                foreach (JsonElement p in GetArray(args, Messages.jT()))
                {
                    // The insertion point sits at the base level's project elevation, with x and y
                    // taken in meters from a two-entry array.
                    var xy = new XYZ(MetersToInternal(p[0].GetDouble()), MetersToInternal(p[1].GetDouble()), baseNivel.ProjectElevation);
                    FamilyInstance inst = doc.Create.NewFamilyInstance(xy, simbolo, baseNivel, StructuralType.Column);

                    // Base and top levels are set explicitly after creation and both offsets are
                    // zeroed, so column height is top elevation minus base elevation: base 0 m and
                    // top 3.2 m give 3.2 m. The ?. operator skips any parameter the family lacks.
                    inst.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(baseNivel.Id);
                    inst.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(tope.Id);
                    inst.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(0d);
                    inst.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(0d);

                    ids.Add(inst.Id.Value);
                }

                return new
                {
                    creados = ids.Count,
                    ids,
                    tipo = simbolo.FamilyName + Messages.gH() + simbolo.Name,
                };
            });
        }

        /// <summary>
        /// Each beam is drawn along its item's line, raised to the resolved level's project
        /// elevation, and hosted on that level. The framing type comes from ResolveSymbol.
        /// </summary>
        private static object CreateBeams(Document doc, JsonElement args)
        {
            Level nivel = ResolveLevel(doc, args, Messages.aHJ());
            FamilySymbol simbolo = ResolveSymbol(doc, args, BuiltInCategory.OST_StructuralFraming);
            double elevacion = nivel.ProjectElevation;

            return RunInTransaction(doc, Messages.aHo(), () =>
            {
                if (!simbolo.IsActive) simbolo.Activate();

                var ids = new List<long>();
                foreach (JsonElement item in GetArray(args, Messages.JX()))
                {
                    FamilyInstance viga = doc.Create.NewFamilyInstance(
                        LineFromJson(item, elevacion), simbolo, nivel, StructuralType.Beam);
                    ids.Add(viga.Id.Value);
                }

                return new
                {
                    creados = ids.Count,
                    ids,
                    tipo = simbolo.FamilyName + Messages.gH() + simbolo.Name,
                };
            });
        }

        /// <summary>
        /// Applies one value to one named parameter on many elements inside a single transaction.
        /// Per-element problems (a missing element, a missing or read-only parameter, or Set
        /// returning false) are collected as messages and don't stop the remaining elements, and
        /// the successful changes still commit. An exception while reading the value aborts and
        /// rolls back all of them.
        /// </summary>
        private static object SetParameter(Document doc, JsonElement args)
        {
            string parametro = GetString(args, Messages.aHP())
                ?? throw new ArgumentException(Messages.aHp());
            // GetProperty throws when the value key is absent, so a missing value fails before the
            // transaction opens.
            JsonElement valor = args.GetProperty(Messages.aHQ());

            return RunInTransaction(doc, Messages.aHq(), () =>
            {
                int cambiados = 0;
                var errores = new List<string>();

                foreach (JsonElement id in GetArray(args, Messages.aHR()))
                {
                    Element? elem = doc.GetElement(new ElementId(id.GetInt64()));
                    // LookupParameter matches by parameter name and returns only the first match
                    // when several parameters share that name.
                    Parameter? p = elem?.LookupParameter(parametro);
                    if (elem == null || p == null)
                    {
                        errores.Add(string.Format(Messages.BnU(), id, parametro));
                    }
                    else if (p.IsReadOnly)
                    {
                        errores.Add(string.Format(Messages.Bnu(), id, parametro));
                    }
                    else
                    {
                        bool ok;
                        // The JSON value is read according to the parameter's storage: strings
                        // take the value's text, integers accept true/false as 1/0 or an integer
                        // number, doubles go through unit conversion, and element ids take a
                        // 64-bit integer. A value of the wrong kind throws; for example, 2.5 for
                        // an integer parameter fails in GetInt32.
                        switch (p.StorageType)
                        {
                            case StorageType.String:
                                // For a JSON string, ToString gives the unquoted text; for a
                                // number it gives the raw text, so 3 becomes "3".
                                ok = p.Set(valor.ToString());
                                break;
                            case StorageType.Integer:
                                ok = p.Set(valor.ValueKind == JsonValueKind.True ? 1
                                    : valor.ValueKind == JsonValueKind.False ? 0
                                    : valor.GetInt32());
                                break;
                            case StorageType.Double:
                                ok = p.Set(ToInternalValue(p, valor.GetDouble()));
                                break;
                            case StorageType.ElementId:
                                ok = p.Set(new ElementId(valor.GetInt64()));
                                break;
                            // Storage types not handled above, such as None, count as a failed
                            // set.
                            default:
                                ok = false;
                                break;
                        }

                        if (ok) cambiados++;
                        else errores.Add(string.Format(Messages.BnV(), id));
                    }
                }

                return new { cambiados, errores };
            });
        }

        /// <summary>
        /// Converts a user value to internal units according to the parameter's data type: length
        /// in meters, angle in degrees, area in square meters and volume in cubic meters. For
        /// example, 3 for a length gives about 9.843 ft, and 90 for an angle gives about 1.571 rad.
        /// Other measurable specs use the parameter's own unit, and anything else passes through
        /// unchanged.
        /// </summary>
        private static double ToInternalValue(Parameter p, double valor)
        {
            ForgeTypeId tipo = p.Definition.GetDataType();
            if (tipo == SpecTypeId.Length) return MetersToInternal(valor);
            if (tipo == SpecTypeId.Angle) return UnitUtils.ConvertToInternalUnits(valor, UnitTypeId.Degrees);
            if (tipo == SpecTypeId.Area) return UnitUtils.ConvertToInternalUnits(valor, UnitTypeId.SquareMeters);
            if (tipo == SpecTypeId.Volume) return UnitUtils.ConvertToInternalUnits(valor, UnitTypeId.CubicMeters);
            // GetUnitTypeId can throw for some parameters; in that case the code falls through and
            // returns the value as given.
            if (UnitUtils.IsMeasurableSpec(tipo))
            {
                try
                {
                    return UnitUtils.ConvertToInternalUnits(valor, p.GetUnitTypeId());
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                }
            }
            return valor;
        }

        /// <summary>
        /// Ids are parsed before the transaction opens. Delete also removes dependent elements, so
        /// borrados can exceed pedidos; deleting one wall that hosts two doors reports at least
        /// three.
        /// </summary>
        private static object DeleteElements(Document doc, JsonElement args)
        {
            List<ElementId> ids = GetArray(args, Messages.aHR())
                .Select(j => new ElementId(j.GetInt64()))
                .ToList();

            return RunInTransaction(doc, Messages.aHr(), () =>
            {
                ICollection<ElementId> borrados = doc.Delete(ids);
                return new { pedidos = ids.Count, borrados_incluyendo_dependientes = borrados.Count };
            });
        }

        /// <summary>
        /// Picks the view (the active view when no name is given, a reused isometric for the
        /// special name, otherwise the non-template view with exactly that name), exports it to a
        /// PNG in a temp folder, and returns the file as Base64. Only the isometric branch can
        /// change the model.
        /// </summary>
        private static object ExportViewImage(UIDocument uiDoc, JsonElement args)
        {
            Document doc = uiDoc.Document;
            string? nombreVista = GetString(args, Messages.aHS());

            View vista;
            if (nombreVista == null)
            {
                vista = uiDoc.ActiveView;
            }
            else if (string.Equals(nombreVista, Messages.aHs(), StringComparison.OrdinalIgnoreCase))
            {
                vista = GetOrCreateIsometric(doc);
            }
            else
            {
                vista = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => !v.IsTemplate && v.Name == nombreVista)
                    ?? throw new ArgumentException(Messages.aHT() + nombreVista + Messages.rY());
            }

            // Views whose CanBePrinted is false are rejected before any file is written.
            if (!vista.CanBePrinted)
                throw new InvalidOperationException(Messages.aHt() + vista.Name + Messages.aHU());

            string carpeta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Messages.u());
            System.IO.Directory.CreateDirectory(carpeta);
            // A fresh Guid in the base name keeps repeated exports into the shared temp folder
            // from matching each other's files.
            string ruta = System.IO.Path.Combine(carpeta, Messages.aHu() + Guid.NewGuid().ToString(Messages.aBE()));

            // Pixel size defaults to 1400 when absent or not a number and passes through
            // ValueHelpers.Clamp with bounds 400 and 2400.
            var opciones = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = ruta,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
                PixelSize = ValueHelpers.Clamp(GetInt(args, Messages.aHV()) ?? 1400, 400, 2400),
                ImageResolution = ImageResolution.DPI_150,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
            };
            opciones.SetViewsAndSheets(new List<ElementId> { vista.Id });
            doc.ExportImage(opciones);

            // The written file is located by a search pattern that starts with the unique base
            // name, rather than by ruta itself. When nothing matches, the export produced no file
            // and the call throws.
            string? archivo = System.IO.Directory.GetFiles(carpeta, System.IO.Path.GetFileName(ruta) + Messages.aHv()).FirstOrDefault();
            if (archivo == null)
                throw new InvalidOperationException(Messages.aHW());

            string imagen = Convert.ToBase64String(System.IO.File.ReadAllBytes(archivo));
            // The file is read fully into memory before it is deleted; a failed delete leaves the
            // file in the temp folder but does not fail the request.
            try
            {
                System.IO.File.Delete(archivo);
            }
            catch
            {
            }

            return new { imagen_png = imagen, vista = vista.Name };
        }

        /// <summary>
        /// Reuses a non-template 3D view named Messages.BnT() when one exists, so repeated exports
        /// don't pile up views. Otherwise it creates one in its own transaction from the first 3D
        /// view family type, with shaded-with-edges display and fine detail. First throws if the
        /// project has no 3D view family type.
        /// </summary>
        private static View3D GetOrCreateIsometric(Document doc)
        {
            View3D? existente = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == Messages.BnT());
            if (existente != null)
                return existente;

            ViewFamilyType tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);

            return RunInTransaction(doc, Messages.aHw(), () =>
            {
                View3D vista = View3D.CreateIsometric(doc, tipo.Id);
                vista.Name = Messages.BnT();
                vista.DisplayStyle = DisplayStyle.ShadingWithEdges;
                vista.DetailLevel = ViewDetailLevel.Fine;
                return vista;
            });
        }

        /// <summary>
        /// Builds a read-only report from one collection of all non-type elements, which is reused
        /// for the category and level breakdowns. Separate collectors supply warnings, views,
        /// families, rooms, CAD, links and groups. limite defaults to 25, passes through
        /// ValueHelpers.Clamp with bounds 5 and 200, and caps every ranking and example list but
        /// never the totals.
        /// </summary>
        private static object GetProjectStats(UIDocument uiDoc, JsonElement args)
        {
            Document doc = uiDoc.Document;
            int limite = ValueHelpers.Clamp(GetInt(args, Messages.aHX()) ?? 25, 5, 200);
            IList<Element> todos = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();

            // Categories are ranked by element count after IsCountableElement filtering, highest
            // first, and only the top limite are kept.
            var porCategoria = todos
                .Where(IsCountableElement)
                .GroupBy(e => e.Category.Name)
                .Select(g => new { categoria = g.Key, cantidad = g.Count() })
                .OrderByDescending(c => c.cantidad)
                .Take(limite)
                .ToList();

            Dictionary<ElementId, string> niveles = GetLevels(doc).ToDictionary(l => l.Id, l => l.Name);
            // Elements with no level, or with a LevelId that is not a Level, are skipped, so
            // elements that only carry a reference level parameter are not counted per level.
            var porNivel = todos
                .Where(e => !e.ViewSpecific
                    && e.LevelId != ElementId.InvalidElementId
                    && niveles.ContainsKey(e.LevelId)
                    && e.Category != null
                    && e.Category.CategoryType == CategoryType.Model)
                .GroupBy(e => niveles[e.LevelId])
                .Select(g => new { nivel = g.Key, elementos = g.Count() })
                .ToList();

            IList<FailureMessage> advertencias = doc.GetWarnings();
            // Warnings are grouped by their description text. ejemplo_ids takes the failing
            // elements of at most the first five warnings in a group and keeps at most ten ids, so
            // five warnings with three elements each give ten ids.
            var porAviso = advertencias
                .GroupBy(f => f.GetDescriptionText())
                .Select(g => new
                {
                    aviso = g.Key,
                    cantidad = g.Count(),
                    ejemplo_ids = g.Take(5).SelectMany(f => f.GetFailingElements()).Take(10).Select(id => id.Value).ToList(),
                })
                .OrderByDescending(a => a.cantidad)
                .Take(limite)
                .ToList();

            // A view counts as placed if a viewport shows it or, for schedules, if a schedule
            // sheet instance shows it.
            var enLamina = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Select(v => v.ViewId));
            foreach (ScheduleSheetInstance s in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
            {
                enLamina.Add(s.ScheduleId);
            }

            List<View> vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(IsPrintableView)
                .Where(IsNotRevisionScheduleView)
                .ToList();
            // Views not on any sheet are sorted by view type name, then by view name, so the
            // example list has a fixed order.
            List<View> sinLamina = vistas
                .Where(v => !enLamina.Contains(v.Id))
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .ToList();

            // A family counts as used when any family instance's symbol belongs to it. Symbol or
            // Family can be null, so null ids are dropped before the cast.
            var usadas = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Select(fi => fi.Symbol?.Family?.Id)
                .Where(id => id != null)
                .Cast<ElementId>());
            // Unused families exclude in-place families, non-model categories and the category
            // with raw id -2009013; only their names are reported, sorted.
            List<string> sinUsar = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => !f.IsInPlace
                    && f.FamilyCategory != null
                    && f.FamilyCategory.CategoryType == CategoryType.Model
                    && !usadas.Contains(f.Id)
                    && f.FamilyCategory.Id.Value != -2009013L)
                .Select(f => f.Name)
                .OrderBy(n => n)
                .ToList();

            List<SpatialElement> habitaciones = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<SpatialElement>()
                .ToList();
            // A room without a location counts as not placed; a placed room with zero or negative
            // area is reported as not closed.
            int sinColocar = habitaciones.Count(h => h.Location == null);
            int sinCerrar = habitaciones.Count(h => h.Location != null && h.Area <= 0d);

            List<ImportInstance> cad = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();

            // File size is read only for a saved project whose file exists on disk. Any I/O
            // failure leaves bytes at 0, which becomes a null archivo_mb. For example, 52,428,800
            // bytes give 50.0 MB.
            long bytes = 0L;
            try
            {
                if (!string.IsNullOrEmpty(doc.PathName) && System.IO.File.Exists(doc.PathName))
                    bytes = new System.IO.FileInfo(doc.PathName).Length;
            }
            catch
            {
            }

            return new
            {
                proyecto = doc.Title,
                archivo_mb = bytes <= 0L ? (double?)null : System.Math.Round(bytes / 1048576.0, 1),
                colaborativo = doc.IsWorkshared,
                elementos_por_categoria = porCategoria,
                elementos_por_nivel = porNivel,
                advertencias = new { total = advertencias.Count, por_tipo = porAviso },
                vistas = new
                {
                    total = vistas.Count,
                    plantillas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Count(v => v.IsTemplate),
                    sin_lamina = sinLamina.Count,
                    sin_lamina_ejemplos = sinLamina.Take(limite).Select(v => string.Format(Messages.Bnt(), v.ViewType, v.Name)).ToList(),
                },
                laminas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount(),
                familias_de_modelo_sin_usar = new { total = sinUsar.Count, ejemplos = sinUsar.Take(limite).ToList() },
                habitaciones = new { total = habitaciones.Count, sin_colocar = sinColocar, sin_cerrar = sinCerrar },
                cad = new { vinculados = cad.Count(c => c.IsLinked), importados = cad.Count(c => !c.IsLinked) },
                vinculos_revit = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount(),
                grupos = new
                {
                    tipos = new FilteredElementCollector(doc).OfClass(typeof(GroupType)).GetElementCount(),
                    instancias = new FilteredElementCollector(doc).OfClass(typeof(Group)).GetElementCount(),
                },
                nota = Messages.aHx(),
            };
        }

        /// <summary>
        /// Counts an element only if it has a model category with a negative id (a built-in
        /// category), is not view-specific, and has a category name that is non-empty and does not
        /// start with Messages.we(). It must also be a family instance, a host object or have a
        /// location.
        /// </summary>
        private static bool IsCountableElement(Element e)
        {
            return e.Category != null
                && e.Category.CategoryType == CategoryType.Model
                && e.Category.Id.Value < 0L
                && !e.ViewSpecific
                && e.Category.Name.Length > 0
                && !e.Category.Name.StartsWith(Messages.we())
                && (e is FamilyInstance || e is HostObject || e.Location != null);
        }

        /// <summary>
        /// Keeps every view that is not a template or a sheet, except the undefined, browser and
        /// internal view types. Sheets are counted separately as laminas.
        /// </summary>
        private static bool IsPrintableView(View v)
        {
            if (v.IsTemplate || v is ViewSheet)
                return false;

            switch (v.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.ProjectBrowser:
                case ViewType.SystemBrowser:
                case ViewType.Internal:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Views that are not schedules pass. Schedules pass unless they are titleblock revision
        /// schedules or internal keynote schedules.
        /// </summary>
        private static bool IsNotRevisionScheduleView(View v)
        {
            return !(v is ViewSchedule s) || (!s.IsTitleblockRevisionSchedule && !s.IsInternalKeynoteSchedule);
        }

        /// <summary>
        /// Chooses a scope, passes its ids to MetradoServicio.Calcular, writes the result to the
        /// path from MetradoServicio.RutaPorDefecto, and can open that file. It then summarizes
        /// totals per level, per element and per bar diameter. In selection scope, an empty
        /// selection throws before any calculation.
        /// </summary>
        private static object ExportQuantities(UIDocument uiDoc, JsonElement args)
        {
            Document doc = uiDoc.Document;
            // The scope is lowercased before it is compared with the Messages keys, and a missing
            // scope uses Messages.aHy(). Any value other than the view or selection keys passes
            // null ids to Calcular.
            string alcance = (GetString(args, Messages.aHY()) ?? Messages.aHy()).ToLowerInvariant();

            ICollection<ElementId>? ids;
            if (alcance == Messages.aHS())
            {
                ids = new FilteredElementCollector(doc, uiDoc.ActiveView.Id).WhereElementIsNotElementType().ToElementIds();
            }
            else if (alcance == Messages.abJ() || alcance == Messages.aHZ())
            {
                ICollection<ElementId> seleccion = uiDoc.Selection.GetElementIds();
                if (seleccion == null || seleccion.Count <= 0)
                    throw new ArgumentException(Messages.aHz());
                ids = seleccion;
            }
            else
            {
                ids = null;
            }

            MetradoServicio.Resultado r = MetradoServicio.Calcular(doc, ids);
            string ruta = MetradoServicio.RutaPorDefecto(doc);

            string descripcion;
            if (alcance == Messages.aHS())
                descripcion = Messages.ahA() + uiDoc.ActiveView.Name;
            else if (alcance == Messages.abJ() || alcance == Messages.aHZ())
                descripcion = Messages.aha();
            else
                descripcion = Messages.ahB();

            MetradoServicio.Exportar(r, ruta, doc.Title, descripcion);

            // Opening goes through the shell, so the file opens in its associated program. Any
            // failure there is ignored, since the export has already been written.
            if (GetBool(args, Messages.ahb()) ?? false)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
                }
                catch
                {
                }
            }

            // Level names are ordered by elevation: distinct name-elevation pairs are sorted by
            // Cota, and the second Distinct keeps each name at its lowest elevation. For example,
            // the pairs (L2, 3), (L1, 0), (L2, 3) give L1 then L2.
            List<string> ordenNiveles = r.Concreto.Select(c => (c.Nivel, c.Cota))
                .Concat(r.Acero.Select(a => (a.Nivel, a.Cota)))
                .Distinct()
                .OrderBy(x => x.Item2)
                .Select(x => x.Item1)
                .Distinct()
                .ToList();

            // The steel ratio is given only when the concrete volume is positive; 9,600 kg over
            // 120 m³ gives 80.0, and with no concrete the ratio is null. Per-level sums filter by
            // level name. Diameter groups are ordered by the DiametroMm of each group's first
            // entry.
            return new
            {
                archivo = ruta,
                alcance = descripcion,
                concreto_m3 = System.Math.Round(r.TotalConcreto, 2),
                acero_kg = System.Math.Round(r.TotalAcero, 1),
                encofrado_m2 = System.Math.Round(r.TotalEncofrado, 2),
                ratio_acero_kg_m3 = r.TotalConcreto > 0d ? System.Math.Round(r.TotalAcero / r.TotalConcreto, 1) : (double?)null,
                por_nivel = ordenNiveles.Select(n => new
                {
                    nivel = n,
                    concreto_m3 = System.Math.Round(r.Concreto.Where(c => c.Nivel == n).Sum(c => c.Volumen), 2),
                    acero_kg = System.Math.Round(r.Acero.Where(a => a.Nivel == n).Sum(a => a.Peso), 1),
                }).ToList(),
                por_elemento = r.Concreto
                    .GroupBy(c => c.Elemento)
                    .Select(g => new { elemento = g.Key, concreto_m3 = System.Math.Round(g.Sum(c => c.Volumen), 2) })
                    .ToList(),
                acero_por_diametro = r.Acero
                    .GroupBy(a => a.Diametro)
                    .OrderBy(g => g.First().DiametroMm)
                    .Select(g => new
                    {
                        diametro = g.Key,
                        kg = System.Math.Round(g.Sum(a => a.Peso), 1),
                        metros = System.Math.Round(g.Sum(a => a.Longitud), 1),
                    })
                    .ToList(),
                avisos = r.Avisos,
                nota = Messages.ahC(),
            };
        }

        /// <summary>
        /// Wraps accion in one transaction named Messages.ahc() plus nombre, so each handler's
        /// changes commit or roll back as a unit. If accion or Commit throws, an open transaction
        /// is rolled back and the exception is rethrown unchanged. The result is returned only
        /// after a successful commit.
        /// </summary>
        private static T RunInTransaction<T>(Document doc, string nombre, Func<T> accion)
        {
            using (var trans = new Transaction(doc, Messages.ahc() + nombre))
            {
                FailureHandlingOptions opciones = trans.GetFailureHandlingOptions();
                opciones.SetFailuresPreprocessor(new MelteLor.Comun.SinAvisos());
                trans.SetFailureHandlingOptions(opciones);
                trans.Start();
                try
                {
                    T resultado = accion();
                    TransactionStatus estado = trans.Commit();
                    if (estado != TransactionStatus.Committed)
                        throw new InvalidOperationException(Messages.ahc() + nombre + " " + estado);
                    return resultado;
                }
                catch
                {
                    // The HasEnded check avoids rolling back a transaction that Commit already
                    // ended.
                    if (trans.HasStarted() && !trans.HasEnded())
                        trans.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Sorted ascending by elevation, so index 0 is the lowest level, which ResolveLevel uses
        /// as its default.
        /// </summary>
        private static List<Level> GetLevels(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
        }

        /// <summary>
        /// An absent or null key picks the lowest level, a number must match a level id, and a
        /// string matches a level name ignoring case. A failed match throws and lists the level
        /// names. Any other JSON kind, such as true, makes GetString throw.
        /// </summary>
        private static Level ResolveLevel(Document doc, JsonElement args, string clave)
        {
            List<Level> niveles = GetLevels(doc);
            if (niveles.Count == 0)
                throw new InvalidOperationException(Messages.ahD());

            if (!args.TryGetProperty(clave, out JsonElement v) || v.ValueKind == JsonValueKind.Null)
                return niveles[0];

            if (v.ValueKind == JsonValueKind.Number)
            {
                return niveles.FirstOrDefault(l => l.Id.Value == v.GetInt64())
                    ?? throw new ArgumentException(string.Format(Messages.ahd(), v));
            }

            string nombre = v.GetString() ?? Messages.bu();
            Level? nivel = niveles.FirstOrDefault(l => string.Equals(l.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (nivel == null)
            {
                throw new ArgumentException(Messages.ahE() + nombre + Messages.ahe()
                    + string.Join(Messages.gX(), niveles.Select(l => l.Name)));
            }
            return nivel;
        }

        /// <summary>
        /// An explicit type id must resolve to a FamilySymbol or the call throws. Without an id,
        /// the first symbol of the category in collector order is used, and a category with no
        /// loaded symbols throws.
        /// </summary>
        private static FamilySymbol ResolveSymbol(Document doc, JsonElement args, BuiltInCategory categoria)
        {
            ElementId? id = GetElementId(args, Messages.aHk());
            if (id != null)
            {
                return doc.GetElement(id) as FamilySymbol
                    ?? throw new ArgumentException(string.Format(Messages.ahF(), id.Value));
            }

            return new FilteredElementCollector(doc).OfCategory(categoria).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault()
                ?? throw new InvalidOperationException(Messages.ahf());
        }

        /// <summary>
        /// Reads four required coordinates in meters, two for each end, and builds a bound line at
        /// height z, which is already in feet. Equal ends give a zero-length line, which
        /// Line.CreateBound rejects.
        /// </summary>
        private static Line LineFromJson(JsonElement item, double z)
        {
            return Line.CreateBound(
                new XYZ(MetersToInternal(GetRequiredDouble(item, Messages.ahG())), MetersToInternal(GetRequiredDouble(item, Messages.ahg())), z),
                new XYZ(MetersToInternal(GetRequiredDouble(item, Messages.ahH())), MetersToInternal(GetRequiredDouble(item, Messages.ahh())), z));
        }

        private static double MetersToInternal(double valor) => UnitUtils.ConvertToInternalUnits(valor, UnitTypeId.Meters);

        private static double InternalToMeters(double valor) => UnitUtils.ConvertFromInternalUnits(valor, UnitTypeId.Meters);

        private static double Round3(double valor) => System.Math.Round(valor, 3);

        /// <summary>
        /// Unlike the other getters, this one throws instead of returning null, so every caller
        /// treats its array as required. The items are copied into a list before being returned.
        /// </summary>
        private static IEnumerable<JsonElement> GetArray(JsonElement json, string clave)
        {
            if (json.ValueKind != JsonValueKind.Object
                || !json.TryGetProperty(clave, out JsonElement arr)
                || arr.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException(Messages.ahI() + clave + Messages.rY());
            }
            return arr.EnumerateArray().ToList();
        }

        /// <summary>
        /// Returns null both for a missing key and for a value of another kind, so a number where a
        /// name is expected behaves as if the name had been left out.
        /// </summary>
        private static string? GetString(JsonElement json, string clave)
        {
            if (json.ValueKind != JsonValueKind.Object
                || !json.TryGetProperty(clave, out JsonElement arr)
                || arr.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return arr.GetString();
        }

        /// <summary>
        /// Turns a missing or non-numeric value into an exception that names the key.
        /// </summary>
        private static double GetRequiredDouble(JsonElement json, string clave)
        {
            double? valor = GetDouble(json, clave);
            if (!valor.HasValue)
                throw new ArgumentException(Messages.ahi() + clave + Messages.rY());
            return valor.Value;
        }

        private static double? GetDouble(JsonElement json, string clave)
        {
            if (json.ValueKind != JsonValueKind.Object
                || !json.TryGetProperty(clave, out JsonElement arr)
                || arr.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            return arr.GetDouble();
        }

        /// <summary>
        /// Reads the number as a double and truncates toward zero, so 2.9 becomes 2 and -1.5
        /// becomes -1.
        /// </summary>
        private static int? GetInt(JsonElement json, string clave)
        {
            if (json.ValueKind != JsonValueKind.Object
                || !json.TryGetProperty(clave, out JsonElement arr)
                || arr.ValueKind != JsonValueKind.Number)
            {
                return null;
            }

            return (int)arr.GetDouble();
        }

        /// <summary>
        /// Only JSON true and false count; a string such as "true" gives null, so the caller's
        /// default applies.
        /// </summary>
        private static bool? GetBool(JsonElement json, string clave)
        {
            if (json.ValueKind != JsonValueKind.Object
                || !json.TryGetProperty(clave, out JsonElement arr)
                || (arr.ValueKind != JsonValueKind.True && arr.ValueKind != JsonValueKind.False))
            {
                return null;
            }

            return arr.GetBoolean();
        }

        /// <summary>
        /// GetInt64 throws for a number with a fraction, so 12.5 as an id fails rather than being
        /// rounded.
        /// </summary>
        private static ElementId? GetElementId(JsonElement json, string clave)
        {
            if (json.ValueKind != JsonValueKind.Object
                || !json.TryGetProperty(clave, out JsonElement arr)
                || arr.ValueKind != JsonValueKind.Number)
            {
                return null;
            }

            return new ElementId(arr.GetInt64());
        }

        /// <summary>
        /// Maps request category keys to built-in categories and is shared by GetModelInfo,
        /// GetAvailableTypes and ListElements. Callers lowercase the input before looking it up, so
        /// a request matches only entries whose key is stored in lowercase.
        /// </summary>
        private static readonly Dictionary<string, BuiltInCategory> Categorias = new Dictionary<string, BuiltInCategory>
        {
            [Messages.aHf()] = BuiltInCategory.OST_Walls,
            [Messages.adu()] = BuiltInCategory.OST_Floors,
            [Messages.ahJ()] = BuiltInCategory.OST_StructuralColumns,
            [Messages.JX()] = BuiltInCategory.OST_StructuralFraming,
            [Messages.Jv()] = BuiltInCategory.OST_StructuralFoundation,
            [Messages.JV()] = BuiltInCategory.OST_Columns,
            [Messages.ahj()] = BuiltInCategory.OST_Doors,
            [Messages.ahK()] = BuiltInCategory.OST_Windows,
            [Messages.ahk()] = BuiltInCategory.OST_Roofs,
            [Messages.ahL()] = BuiltInCategory.OST_Grids,
            [Messages.Ju()] = BuiltInCategory.OST_Rebar,
        };

        /// <summary>
        /// Runs when a transaction from RunInTransaction commits. It deletes every warning-level
        /// failure and returns Continue, so warnings raised by a handler's changes are dropped.
        /// Errors are left in place for Revit's normal failure handling.
        /// </summary>
        private sealed class FailureWarningRemover : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor mensaje in fa.GetFailureMessages())
                {
                    if (mensaje.GetSeverity() == FailureSeverity.Warning)
                        fa.DeleteWarning(mensaje);
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
