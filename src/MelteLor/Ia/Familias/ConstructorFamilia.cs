/*
 * Turns a JSON recipe into a saved Revit family file and reports what was built in a Resultado.
 * Construir first reads the parameter defaults and the recipe types, and drops any type whose
 * values would flatten or invert a solid. It then opens the category template and, inside one main
 * transaction, creates the length and material parameters, helper reference planes with dimension
 * parameters, Z offset parameters and the solid and void forms. Each form is either a parametric
 * extrusion, blend or revolution, or a free-form solid baked for each type. Later transactions cut
 * voids into their bodies, attach the helper formulas, create each type and make the first one
 * current again. FormulaEvaluator supplies every number, FailureCollector turns Revit failures
 * into warning text, and the file is saved before two isometric PNG previews are exported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using MelteLor.Ia.Nube;

namespace MelteLor.Ia.Familias
{
    /// <summary>
    /// Construye una familia Revit desde una receta JSON: abre la plantilla de la categoría, crea los
    /// parámetros, los sólidos y los tipos, y la guarda como archivo con dos vistas de previsualización.
    /// </summary>
    public static class ConstructorFamilia
    {
        // Factor mm → pies internos.
        private const double MM = 0.0032808398950131233;

        /// <summary>Categorías de familia disponibles.</summary>
        public static IReadOnlyList<string> Categorias => Plantillas.Keys.ToList();

        /// <summary>Resultado de una construcción de familia.</summary>
        public sealed class Resultado
        {
            /// <summary>Sólidos colocados en la plantilla.</summary>
            public int Solidos { get; set; }
            /// <summary>Sólidos pedidos en la receta.</summary>
            public int SolidosPedidos { get; set; }
            /// <summary>Bounding box de los sólidos (ancho ×fondo ×alto) en mm; null si no se pudo calcular.</summary>
            public double[]? Envolvente { get; set; }
            /// <summary>Tipos pedidos en la receta.</summary>
            public int TiposPedidos { get; set; }
            /// <summary>Sólidos generados con una variante por tipo.</summary>
            public int PiezasPorTipo { get; set; }
            /// <summary>Vista 3D sombreada de la familia.</summary>
            public Adjunto? Vista { get; set; }
            /// <summary>Segunda vista 3D, semitransparente.</summary>
            public Adjunto? Vista2 { get; set; }
            /// <summary>Archivo guardado.</summary>
            public string Ruta { get; set; } = Resources.Messages.bu();
            /// <summary>Avisos que no impiden guardar el archivo.</summary>
            public List<string> Avisos { get; } = new();
            /// <summary>Sólidos separados del resto.</summary>
            public List<string> Sueltas { get; } = new();
            /// <summary>Tipos que no se generaron por fallar su composición.</summary>
            public List<string> TiposOmitidos { get; } = new();
        }

        /// <summary>Construye la familia de la receta y la guarda en la carpeta indicada.</summary>
        public static Resultado Construir(Autodesk.Revit.ApplicationServices.Application app, JsonObject receta, string carpeta)
        {
            // The result object is created before any document exists because Plantilla may
            // already add a warning about the category, and every later step appends to the same
            // Avisos list.
            Resultado res = new();
            // The family name is stripped of characters that are invalid in file names because it
            // becomes the saved file's base name and is also embedded, escaped, in the regex that
            // deletes earlier previews.
            string nombre = SanitizeFileName(receta[Resources.Messages.iI()]?.GetValue<string>() ?? Resources.Messages.ajr());
            string categoria = receta[Resources.Messages.aHE()]?.GetValue<string>() ?? Resources.Messages.ajS();
            // An unknown category does not stop construction here, because Plantilla falls back to
            // the default category's templates with a warning. Only when no template file can be
            // found at all does this throw and abort before any document is opened.
            string plantilla = Plantilla(app, categoria, res.Avisos)
                ?? throw new InvalidOperationException(Resources.Messages.ajs() + categoria + Resources.Messages.ajT());

            // Parameter entries come from a JSON array. A missing key or a value that is not an
            // array yields an empty list, and entries that are not objects are silently skipped by
            // OfType.
            List<JsonObject> paramList = (receta[Resources.Messages.ajt()] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();

            // Ordinal keys make parameter names case-sensitive, which matches the ordinal Contains
            // test in UsaInstancia and the ordinal string.Replace used by FormulaEvaluator when it
            // substitutes names.
            Dictionary<string, double> defaults = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (JsonObject p0 in paramList)
            {
                string pname = p0[Resources.Messages.iI()]?.GetValue<string>() ?? Resources.Messages.bu();
                // Unnamed entries are ignored, and a later entry with the same name overwrites the
                // earlier default. Numero returns 0 for a missing or non-numeric value, so a
                // parameter without a default starts at 0 mm.
                if (pname.Length > 0)
                {
                    defaults[pname] = Numero(p0, Resources.Messages.ajU());
                }
            }

            // Cada tipo parte de los valores por defecto de los parámetros y les pisa los suyos.
            List<JsonObject> solidos = (receta[Resources.Messages.aju()] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();

            // Each recipe type becomes a name plus a full copy of the parameter defaults with its
            // own overrides applied. Values stay in millimetres here and are only converted to
            // feet when they are written to the family.
            List<(string Nombre, Dictionary<string, double> Valores)> tiposReceta = new();
            foreach (JsonObject tip in (receta[Resources.Messages.ajV()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                string tn = (tip[Resources.Messages.iI()]?.GetValue<string>() ?? Resources.Messages.bu()).Trim();
                // A blank type name is replaced by a resource prefix plus its 1-based position
                // among the types kept so far. For example, after two named types have been kept,
                // a third unnamed type gets the suffix 3.
                if (tn.Length == 0)
                {
                    tn = Resources.Messages.ajv() + (tiposReceta.Count + 1).ToString();
                }
                // Duplicate names are skipped entirely, so the first entry with a given name wins
                // and a later duplicate contributes nothing, not even its overrides.
                if (tiposReceta.Any(x => x.Nombre == tn)) continue;
                // The copy starts from defaults, so only parameters declared in the parameter list
                // can be overridden. The ContainsKey checks below drop unknown names without a
                // warning.
                Dictionary<string, double> vals = new Dictionary<string, double>(defaults, StringComparer.Ordinal);
                foreach (JsonObject pv in (tip[Resources.Messages.abi()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                {
                    string pn = pv[Resources.Messages.aHP()]?.ToString() ?? Resources.Messages.bu();
                    // List-form overrides name a parameter and carry a value read with Numero. A
                    // value that is not a number therefore sets the parameter to 0 instead of
                    // keeping its default.
                    if (vals.ContainsKey(pn)) vals[pn] = Numero(pv, Resources.Messages.ajU());
                }
                // Object-form overrides map names to numbers directly. Unlike the list form, a
                // non-numeric value leaves the default untouched. When both forms name the same
                // parameter, this form is applied last and wins.
                if (tip[Resources.Messages.ajW()] is JsonObject vs)
                {
                    foreach (var par in vs)
                    {
                        if (!vals.ContainsKey(par.Key)) continue;
                        if (par.Value is JsonValue jv && jv.TryGetValue(out double v)) vals[par.Key] = v;
                    }
                }
                tiposReceta.Add((tn, vals));
            }
            // TiposPedidos counts the unique types before validation, so it can be larger than the
            // number of types that are finally created in the family.
            res.TiposPedidos = tiposReceta.Count;

            // tipos keeps only the types that pass validation, each with its own evaluator. Index
            // 0 becomes the family's first type, and the indices also number the per-type
            // visibility parameters and the selector values.
            List<(string Nombre, Dictionary<string, double> Valores, FormulaEvaluator Ev)> tipos = new();

            // Sólidos que fallan en todos los tipos: no cuentan para descartar tipos.
            bool AllTypesFail(int i) => tiposReceta.Count > 0 && tiposReceta.All(x =>
            {
                // Each type's values feed both the base and the type evaluator, so Fallo compares
                // the type only with itself. A solid lands in rotas only when this check reports a
                // failure for every recipe type.
                FormulaEvaluator e = new FormulaEvaluator(x.Valores);
                return Fallo(solidos[i], e, e) != null;
            });

            // rotas holds the indices of solids that fail under every type; it is empty when the
            // recipe has no types. Excluding them from type validation stops one broken solid from
            // discarding every type. They are still attempted in the main loop and there produce
            // their own warning.
            HashSet<int> rotas = new HashSet<int>(Enumerable.Range(0, solidos.Count).Where(AllTypesFail));

            // A type is valid when, compared with itself, no solid outside rotas collapses,
            // inverts or fails to evaluate.
            bool TipoValido((string Nombre, Dictionary<string, double> Valores) x) =>
                PrimerFallo(new FormulaEvaluator(x.Valores), new FormulaEvaluator(x.Valores), solidos, rotas) == null;

            // The first valid type in recipe order becomes the base. Every type, including the
            // base itself, is checked against it, and the base's values later replace the defaults
            // used to build the geometry.
            int iBase = tiposReceta.FindIndex(TipoValido);
            if (iBase >= 0)
            {
                FormulaEvaluator evBase = new FormulaEvaluator(tiposReceta[iBase].Valores);
                foreach (var (tnombre, valores) in tiposReceta)
                {
                    FormulaEvaluator evTipo = new FormulaEvaluator(valores);
                    // Comparing with the base also rejects a type in which a box coordinate that
                    // is non-zero in the base flips sign or comes within 0.5 mm of zero. For
                    // example, base x start -200 and type x start 100 gives 100 × -1 = -100, which
                    // is below 0.5, so the type is dropped. The helper plane formulas keep the
                    // sign that the base values had.
                    string? motivo = PrimerFallo(evBase, evTipo, solidos, rotas);
                    if (motivo != null)
                    {
                        res.TiposOmitidos.Add(tnombre);
                        res.Avisos.Add(Resources.Messages.ajw() + tnombre + Resources.Messages.ajX() + motivo);
                    }
                    else
                    {
                        tipos.Add((tnombre, valores, evTipo));
                    }
                }
                foreach (var par in tiposReceta[iBase].Valores)
                {
                    // The base type's values overwrite the defaults, so the parametric geometry is
                    // built with values that are known to close. The evaluator created below reads
                    // these merged values, and so do the length parameters created later.
                    defaults[par.Key] = par.Value;
                }
            }
            else if (tiposReceta.Count > 0)
            {
                res.TiposOmitidos.AddRange(tiposReceta.Select(x => x.Nombre));
                // When types were requested but none is valid, they are all reported as omitted.
                // The family is then built from the plain defaults and keeps only the template's
                // current type, or the one created in the main transaction.
                res.Avisos.Add(Resources.Messages.ajx());
            }
            // evaluator is the one set of values used for parametric forms, helper planes, Z
            // parameters and the initial parameter values. The per-type evaluators are used only
            // for validation, signatures and per-type free-form solids.
            FormulaEvaluator evaluator = new FormulaEvaluator(defaults);

            // The family document is opened from the template file. It is closed without saving
            // at the end, after SaveAs, when the main transaction fails to commit, or in the
            // finally block when anything else throws.
            Document fdoc = app.NewFamilyDocument(plantilla);
            FamilyManager familyManager = fdoc.FamilyManager;
            // ocultos may redirect the application's shared parameter file to a temporary one. The
            // finally block disposes it, so the previous setting is restored even when
            // construction throws.
            SharedParameterScope ocultos = new SharedParameterScope(app, familyManager);
            try
            {
            // Both maps are keyed by recipe names. famParams also feeds UsaInstancia and the
            // per-type value assignment, while matParams is used by Registrar to link materials.
            Dictionary<string, FamilyParameter> famParams = new(StringComparer.Ordinal);
            Dictionary<string, FamilyParameter> matParams = new(StringComparer.Ordinal);

            // The first non-template plan view hosts the helper reference planes, their dimensions
            // and the face alignments. First throws if the template has no such view.
            ViewPlan plano = new FilteredElementCollector(fdoc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .First(v => !v.IsTemplate);
            List<ReferencePlane> prexistentes = new FilteredElementCollector(fdoc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
            // PlanoCentral looks for existing planes through the origin. centroX is the plane with
            // normal X, at x = 0, that x offsets are measured from, and centroY is the one with
            // normal Y for y offsets.
            ReferencePlane? centroX = PlanoCentral(prexistentes, XYZ.BasisX);
            ReferencePlane? centroY = PlanoCentral(prexistentes, XYZ.BasisY);
            // Missing centre planes are created and committed in a transaction of their own,
            // because every helper dimension later references them. A warning records that the
            // template lacked them.
            if (centroX == null || centroY == null)
            {
                using (Transaction tr = new Transaction(fdoc, Resources.Messages.ajY()))
                {
                    tr.Start();
                    if (centroX == null)
                    {
                        // This plane runs along Y at x = 0 and is 20 feet long, so its normal is
                        // X. The plane below runs along X at y = 0, giving a normal along Y.
                        centroX = fdoc.FamilyCreate.NewReferencePlane(new XYZ(0, -10, 0), new XYZ(0, 10, 0), XYZ.BasisZ, plano);
                        centroX.Name = Resources.Messages.ajy();
                    }
                    if (centroY == null)
                    {
                        centroY = fdoc.FamilyCreate.NewReferencePlane(new XYZ(-10, 0, 0), new XYZ(10, 0, 0), XYZ.BasisZ, plano);
                        centroY.Name = Resources.Messages.ajZ();
                    }
                    tr.Commit();
                    res.Avisos.Add(Resources.Messages.ajz());
                }
            }
            // Helper caches are keyed by a normalised expression, so equal offsets share one plane
            // or parameter. Each entry keeps the parameter and the formula that is attached once
            // all the geometry exists.
            Dictionary<string, (ReferencePlane Plano, FamilyParameter? Param, string Expr)> ayudasXY = new();
            Dictionary<string, (FamilyParameter Param, string Expr)> ayudasZ = new();
            // Running number appended to helper plane names, so each plane and its dimension
            // parameter get a unique name.
            int contador = 0;
            // pTipo is the integer type selector and pForma[k] is the yes/no visibility of type
            // k's variant. Both are created lazily, only when some solid needs per-type variants.
            FamilyParameter? pTipo = null;
            FamilyParameter?[] pForma = new FamilyParameter?[tipos.Count];

            // These lists queue voids and parametric bodies for the combine step after the main
            // transaction. Free-form bodies never enter fusionables because their voids were
            // already subtracted from their solids.
            List<(GenericForm Forma, string Nombre)> vaciosFusion = new();
            List<(GenericForm Forma, string Nombre)> fusionables = new();

            // Una cota que depende de un parámetro de instancia se crea como parámetro de instancia.
            bool UsaInstancia(string expr) =>
                famParams.Any(par => par.Value.IsInstance && expr.AsSpan().Contains(par.Key.AsSpan(), StringComparison.Ordinal));

            // Plano de referencia en X o Y para una expresión, acotado desde el plano central.
            ReferencePlane PlanoAyuda(char eje, string expr)
            {
                // The cache key is the axis letter, a separator and the normalised expression. The
                // same offset on one axis therefore reuses its plane, while the same text on the
                // other axis gets its own plane.
                string clave = eje.ToString() + Resources.Messages.wD() + expr.Replace(Resources.Messages.bv(), Resources.Messages.bu());
                if (ayudasXY.TryGetValue(clave, out var ya))
                {
                    return ya.Plano;
                }
                // The offset is evaluated once with the base values and converted to feet. The
                // plane is placed at that distance, and the formula attached later keeps it
                // following the parameters.
                double d = evaluator.Evaluate(expr) * MM;
                // Offsets this close to zero reuse the centre plane itself. The cache entry then
                // has no parameter, so no formula is attached for it and faces at that offset
                // align straight to the centre.
                if (Math.Abs(d) < 0.0033)
                {
                    ReferencePlane centro = eje == 'x' ? centroX! : centroY!;
                    ayudasXY[clave] = (centro, null, Resources.Messages.bu());
                    return centro;
                }
                ReferencePlane nuevo;
                Line linea;
                ReferencePlane origen;
                if (eje == 'x')
                {
                    nuevo = fdoc.FamilyCreate.NewReferencePlane(new XYZ(d, -10, 0), new XYZ(d, 10, 0), XYZ.BasisZ, plano);
                    // The new plane is parallel to the centre plane at x = d. The dimension line
                    // runs at y = 8 feet from the origin to x = d, so it crosses both planes that
                    // it measures between.
                    linea = Line.CreateBound(new XYZ(0, 8, 0), new XYZ(d, 8, 0));
                    origen = centroX!;
                }
                else
                {
                    nuevo = fdoc.FamilyCreate.NewReferencePlane(new XYZ(-10, d, 0), new XYZ(10, d, 0), XYZ.BasisZ, plano);
                    linea = Line.CreateBound(new XYZ(8, 0, 0), new XYZ(8, d, 0));
                    origen = centroY!;
                }
                contador++;
                string nombrePlano = Resources.Messages.adI() + eje.ToString() + contador.ToString();
                nuevo.Name = nombrePlano;
                // The document is regenerated before the references are taken, so the newly
                // created plane is up to date when the dimension is built on it.
                fdoc.Regenerate();
                ReferenceArray refs = new ReferenceArray();
                refs.Append(origen.GetReference());
                refs.Append(nuevo.GetReference());
                Dimension cota = fdoc.FamilyCreate.NewDimension(plano, linea, refs);
                // The dimension parameter is made an instance parameter when its expression
                // mentions an instance parameter, because a type parameter cannot carry a formula
                // that uses instance values.
                FamilyParameter fp = ocultos.AddSharedOrPlainParameter(nombrePlano, GroupTypeId.Constraints, SpecTypeId.Length, UsaInstancia(expr));
                // The stored length is the absolute offset, since a labelled length cannot be
                // negative. The sign is kept in the formula text stored in the cache instead.
                familyManager.Set(fp, Math.Abs(d));
                cota.FamilyLabel = fp;
                // For a negative offset the cached formula is the expression wrapped in two
                // resource strings; for a positive one it is the expression unchanged. Zero never
                // reaches this line because near-zero offsets return the centre plane earlier.
                ayudasXY[clave] = (nuevo, fp, d > 0 ? expr : Resources.Messages.adg() + expr + Resources.Messages.BQo());
                return nuevo;
            }

            // Parámetro de cota Z (desde z = 0) para una expresión.
            FamilyParameter GetOrCreateZParam(string expr)
            {
                // Same normalisation as in PlanoAyuda but without an axis prefix, so every solid
                // that uses the same height expression shares one Z parameter.
                string clave = expr.Replace(Resources.Messages.bv(), Resources.Messages.bu());
                if (ayudasZ.TryGetValue(clave, out var ya))
                {
                    return ya.Param;
                }
                // The parameter name is a resource prefix plus a 1-based counter. It starts with
                // the current evaluation in feet, and its formula is attached only after all the
                // geometry exists.
                FamilyParameter fz = ocultos.AddSharedOrPlainParameter(Resources.Messages.BQP() + (ayudasZ.Count + 1).ToString(), GroupTypeId.Constraints, SpecTypeId.Length, UsaInstancia(expr));
                familyManager.Set(fz, evaluator.Evaluate(expr) * MM);
                ayudasZ[clave] = (fz, expr);
                return fz;
            }

            // Parámetro de visibilidad de la variante de un tipo.
            FamilyParameter GetShapeParam(int k)
            {
                // The selector is created once with value 1, which matches type index 0. The type
                // loop later sets it to k + 1 for each type k.
                if (pTipo == null)
                {
                    pTipo = ocultos.AddSharedOrPlainParameter(Resources.Messages.BQp(), GroupTypeId.Visibility, SpecTypeId.Int.Integer, false);
                    familyManager.Set(pTipo, 1);
                }
                if (pForma[k] == null)
                {
                    FamilyParameter fv = ocultos.AddSharedOrPlainParameter(Resources.Messages.BQQ() + (k + 1).ToString(), GroupTypeId.Visibility, SpecTypeId.Boolean.YesNo, false);
                    // Variant k starts visible only for k = 0, so with the base values the first
                    // type's variant shows. Its formula, attached later, is a resource prefix
                    // followed by k + 1.
                    familyManager.Set(fv, k == 0 ? 1 : 0);
                    pForma[k] = fv;
                }
                return pForma[k]!;
            }

            // Prueba a combinar las formas y deshace la prueba.
            bool TryCombineForms(GenericForm cuerpo, List<GenericForm> huecos)
            {
                // The trial runs inside a transaction group that is always rolled back, so the
                // document is unchanged whatever the outcome and only the success flag is kept.
                using (TransactionGroup grupo = new TransactionGroup(fdoc, Resources.Messages.BQq()))
                {
                    grupo.Start();
                    bool ok;
                    using (Transaction prueba = new Transaction(fdoc, Resources.Messages.BQq()))
                    {
                        prueba.Start();
                        // Errores makes Revit failures roll back the commit instead of opening a
                        // dialog, so a join that fails shows up as a status other than Committed.
                        Errores(prueba);
                        try
                        {
                            CombinableElementArray arr = new CombinableElementArray();
                            arr.Append(cuerpo);
                            foreach (GenericForm hf in huecos)
                            {
                                arr.Append(hf);
                            }
                            fdoc.CombineElements(arr);
                            ok = prueba.Commit() == TransactionStatus.Committed;
                        }
                        catch
                        {
                            // An exception leaves the inner transaction open, so it is rolled back
                            // here before the group is rolled back.
                            prueba.RollBack();
                            ok = false;
                        }
                    }
                    grupo.RollBack();
                    return ok;
                }
            }

            // All parameters and geometry are created in this single transaction. If Revit rolls
            // it back on commit, the document is closed and the first failure texts go into the
            // exception message.
            using (Transaction tr = new Transaction(fdoc, Resources.Messages.aKA()))
            {
                tr.Start();
                FailureCollector handling = Errores(tr);
                // FamilyManager.Set needs a current type, and some templates have none, so a
                // default type is created first. The type loop later renames it to the first valid
                // type.
                if (familyManager.CurrentType == null) familyManager.NewType(Resources.Messages.aKa());
                foreach (JsonObject p in paramList)
                {
                    string pname = p[Resources.Messages.iI()]?.GetValue<string>() ?? Resources.Messages.bu();
                    // Unnamed entries and repeated names are skipped, so each name becomes exactly
                    // one family parameter, defined by its first entry.
                    if (pname.Length == 0 || famParams.ContainsKey(pname)) continue;
                    // Parameters are type parameters unless the flag is present and false. The
                    // flag is inverted to get the instance argument of AddParameter.
                    bool deTipo = p[Resources.Messages.Xp()]?.GetValue<bool>() ?? true;
                    FamilyParameter fp = familyManager.AddParameter(pname, GroupTypeId.Geometry, SpecTypeId.Length, !deTipo);
                    // defaults[pname] always exists because the first loop added every named
                    // entry. Values are stored in mm and written in feet, for example 600 mm
                    // becomes about 1.97 feet.
                    familyManager.Set(fp, defaults[pname] * MM);
                    famParams[pname] = fp;
                }

                // Cada rol de material es un parámetro de tipo con su material (existente o nuevo).
                foreach (JsonObject m in (receta[Resources.Messages.aKB()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                {
                    string rol = m[Resources.Messages.aHP()]?.GetValue<string>() ?? Resources.Messages.acF();
                    // A missing role key falls back to a resource default. A role seen before is
                    // skipped, so the first entry for a role decides its material.
                    if (matParams.ContainsKey(rol)) continue;
                    FamilyParameter fpm = familyManager.AddParameter(rol, GroupTypeId.Materials, SpecTypeId.Reference.Material, false);
                    string cand = m[Resources.Messages.iI()]?.GetValue<string>() ?? rol;
                    // A material whose name equals the entry's name, or the role when no name is
                    // given, is reused; otherwise a new material is created under that name.
                    ElementId matId = new FilteredElementCollector(fdoc).OfClass(typeof(Material)).FirstOrDefault(e => e.Name == cand)?.Id
                        ?? Material.Create(fdoc, cand);
                    if (fdoc.GetElement(matId) is Material mat)
                    {
                        // The colour changes only for a valid six-digit hex string. Otherwise the
                        // material keeps its current colour, because the grey fallback of
                        // TryParseColor is not assigned.
                        if (TryParseColor(m[Resources.Messages.aKb()]?.GetValue<string>(), out Color col))
                        {
                            mat.Color = col;
                        }
                        try
                        {
                            // Transparency is clamped to 0–100. A missing value gives 0, so a
                            // reused material is made opaque whenever the recipe does not mention
                            // transparency.
                            mat.Transparency = (int)Math.Max(0, Math.Min(100, Numero(m, Resources.Messages.aKC())));
                            // Shininess and smoothness share one clamped value and are changed
                            // only when the key exists. Property errors are swallowed so the
                            // material is still assigned below.
                            if (m[Resources.Messages.aKc()] != null)
                            {
                                int b = (int)Math.Max(0, Math.Min(100, Numero(m, Resources.Messages.aKc())));
                                mat.Shininess = b;
                                mat.Smoothness = b;
                            }
                        }
                        catch { }
                    }
                    // The material parameter is a type parameter holding the element id, so every
                    // type gets the same material unless a type changes it.
                    familyManager.Set(fpm, matId);
                    matParams[rol] = fpm;
                }

                // One horizontal sketch plane at z = 0 is shared by the box, vertical cylinder,
                // ellipse and blend profiles. Their heights come from the start and end offsets
                // instead of from the plane.
                SketchPlane sk = SketchPlane.Create(fdoc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                // SolidosPedidos counts every recipe entry, including voids and entries that later
                // fail.
                res.SolidosPedidos = solidos.Count;
                // These lists run in parallel: index i of cuerposSolidos, nombresSolidos,
                // tipoSolido and libres describes the same body. tipoSolido is -1 for shared
                // bodies and the type index for per-type variants.
                List<GenericForm> cuerposSolidos = new();
                List<string> nombresSolidos = new();
                List<int> tipoSolido = new();
                List<bool> libres = new();
                List<GenericForm> vacios = new();
                List<string> nombresVacios = new();
                // Each shape keyword is trimmed and lowered. A missing key defaults to the keyword
                // of the rectangular extrusion branch, so entries without a shape are built as
                // boxes.
                List<string> formaS = solidos.Select(x => (x[Resources.Messages.ake()]?.GetValue<string>() ?? Resources.Messages.aKT()).Trim().ToLowerInvariant()).ToList();
                List<bool> vacioS = solidos.Select(EsVacio).ToList();

                // Crea el sólido o vaciado paramétrico de la receta, asociado a las cotas de la familia.
                GenericForm CreateGeometry(JsonObject solido, string forma, bool vacio, FormulaEvaluator ev, bool sinAlinear)
                {
                    GenericForm resultado;
                    // Rotation is an optional expression in degrees that is applied at the end. A
                    // missing or blank value means no rotation, and anything at or below 1e-6 in
                    // magnitude counts as none.
                    double rot = solido[Resources.Messages.aKs()] != null && solido[Resources.Messages.aKs()]!.ToString().Trim().Length > 0 ? ev.Evaluate(solido[Resources.Messages.aKs()]!.ToString()) : 0;
                    bool gira = Math.Abs(rot) > 1e-6;
                    if (forma == Resources.Messages.aKT())
                    {
                        // Each axis needs a two-element array of start and end expressions. Par
                        // throws otherwise, and the throw becomes a warning for this solid in the
                        // main loop.
                        string[] ejeX = Par(solido, Resources.Messages.JR());
                        string[] ejeY = Par(solido, Resources.Messages.uk());
                        string[] ejeZ = Par(solido, Resources.Messages.Xj());
                        double xi = ev.Evaluate(ejeX[0]) * MM, xf = ev.Evaluate(ejeX[1]) * MM;
                        double yi = ev.Evaluate(ejeY[0]) * MM, yf = ev.Evaluate(ejeY[1]) * MM;
                        double zi = ev.Evaluate(ejeZ[0]) * MM, zf = ev.Evaluate(ejeZ[1]) * MM;
                        // Any extent that is reversed or tiny, measured in feet after conversion,
                        // aborts the solid with an exception.
                        if (xf - xi < 0.0001 || yf - yi < 0.0001 || zf - zi < 0.0001)
                        {
                            throw new InvalidOperationException(Resources.Messages.aKW());
                        }
                        double esq = solido[Resources.Messages.aKw()] != null && solido[Resources.Messages.aKw()]!.ToString().Trim().Length > 0 ? ev.Evaluate(solido[Resources.Messages.aKw()]!.ToString()) * MM : 0;
                        // The corner radius is capped just below half the shorter side. For
                        // example, a 100 × 60 mm box allows a radius just under 30 mm whatever the
                        // recipe asks for.
                        esq = Math.Min(esq, Math.Min(xf - xi, yf - yi) / 2 - 0.0001);
                        CurveArrArray perfil = new CurveArrArray();
                        // Corners are rounded only when the capped radius is above a small
                        // tolerance; otherwise a plain four-line rectangle is used as the profile.
                        perfil.Append(esq > 0.0001 ? RectanguloRedondeado(xi, yi, xf, yf, esq) : Rectangulo(xi, yi, xf, yf));
                        // The extrusion is created with depth zf - zi, and then its start and end
                        // are set to zi and zf explicitly, because the profile lies on the sketch
                        // plane at z = 0.
                        Extrusion ext = fdoc.FamilyCreate.NewExtrusion(!vacio, perfil, sk, zf - zi);
                        ext.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM).Set(zi);
                        ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).Set(zf);
                        // The document is regenerated so the new extrusion reflects the offsets
                        // that were set before they are tied to family parameters.
                        fdoc.Regenerate();
                        // A start expression equal to the resource value compared here keeps its
                        // fixed start and gets no Z parameter. The end offset is always linked.
                        if (ejeZ[0].Trim() != Resources.Messages.Hp())
                        {
                            familyManager.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM), GetOrCreateZParam(ejeZ[0]));
                        }
                        familyManager.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), GetOrCreateZParam(ejeZ[1]));

                        // Con esquinas redondeadas que se comen el lado recto no hay cara que alinear.
                        double menor = Math.Min(xf - xi, yf - yi);
                        // radio repeats the clamping done by RectanguloRedondeado. A side whose
                        // straight part is within tolerance of zero has no flat face to align. For
                        // example, a box 60 mm deep with the radius clamped to 30 mm has no x
                        // faces.
                        double radio = esq < 0.003 ? 0 : esq > menor / 2 - 0.003 ? menor / 2 : esq;
                        bool sinCaraX = radio > 0 && yf - yi - 2 * radio <= 0.003;
                        bool sinCaraY = radio > 0 && xf - xi - 2 * radio <= 0.003;
                        (char Eje, int Lado, XYZ Normal)[] caras = gira || vacio || sinAlinear
                            ? Array.Empty<(char, int, XYZ)>()
                            : new (char, int, XYZ)[] { ('x', 0, XYZ.BasisX.Negate()), ('x', 1, XYZ.BasisX), ('y', 0, XYZ.BasisY.Negate()), ('y', 1, XYZ.BasisY) };
                        // Rotated solids, voids and calls with sinAlinear get no alignments. For
                        // the other boxes, each side face is locked to a helper plane at its start
                        // or end expression.
                        foreach ((char eje, int lado, XYZ normal) in caras)
                        {
                            if ((eje == 'x' && sinCaraX) || (eje == 'y' && sinCaraY)) continue;
                            // Side 0 aligns the negative-facing face with the start expression,
                            // and side 1 aligns the positive-facing face with the end expression.
                            ReferencePlane rp = PlanoAyuda(eje, eje == 'x' ? ejeX[lado] : ejeY[lado]);
                            PlanarFace? cara = CaraPlana(ext, normal, plano);
                            if (cara == null)
                            {
                                // When no flat face with that normal and a reference is found,
                                // that side stays unconstrained and a formatted warning names the
                                // solid, the axis and the side.
                                res.Avisos.Add(string.Format(Resources.Messages.BQR(), solido[Resources.Messages.iI()], eje, lado));
                            }
                            else
                            {
                                fdoc.FamilyCreate.NewAlignment(plano, rp.GetReference(), cara.Reference);
                            }
                        }
                        resultado = ext;
                    }
                    else if (forma == Resources.Messages.aKt() || forma == Resources.Messages.aKU())
                    {
                        // The axis keyword defaults to the same key that names the Z axis in Par,
                        // which gives a vertical cylinder. The keys of the x and y axes select
                        // horizontal cylinders.
                        string lado = (solido[Resources.Messages.aKX()]?.GetValue<string>() ?? Resources.Messages.Xj()).Trim().ToLowerInvariant();
                        string[] pos = Par(solido, Resources.Messages.Ha());
                        double p1 = ev.Evaluate(pos[0]) * MM, p2 = ev.Evaluate(pos[1]) * MM;
                        double rad = ev.Evaluate(Requerido(solido, Resources.Messages.aKx())) * MM;
                        // pos gives the circle centre in the two coordinates across the axis, and
                        // c0 and c1 are the start and end along it. intr is the inner radius for
                        // the hollow variant and 0 otherwise.
                        double intr = forma == Resources.Messages.aKU() ? ev.Evaluate(Requerido(solido, Resources.Messages.aKY())) * MM : 0;
                        double c0 = ev.Evaluate(Requerido(solido, Resources.Messages.HA())) * MM, c1 = ev.Evaluate(Requerido(solido, Resources.Messages.HB())) * MM;
                        // This rejects a missing radius, a zero length, or an inner radius not
                        // clearly smaller than the outer one, for example outer 50 mm with inner
                        // 50 mm.
                        if (rad < 0.0001 || c1 - c0 < 0.0001 || intr < 0 || (forma == Resources.Messages.aKU() && intr >= rad - 0.0001))
                        {
                            throw new InvalidOperationException(Resources.Messages.aKW());
                        }
                        XYZ eje1, eje2, centro;
                        // For the x axis the profile plane is spanned by Y and Z with centre (0,
                        // p1, p2). For y it is spanned by Z and X with centre (p1, 0, p2).
                        // Otherwise it is the XY plane with centre (p1, p2, 0).
                        if (lado == Resources.Messages.JR()) { eje1 = XYZ.BasisY; eje2 = XYZ.BasisZ; centro = new XYZ(0, p1, p2); }
                        else if (lado == Resources.Messages.uk()) { eje1 = XYZ.BasisZ; eje2 = XYZ.BasisX; centro = new XYZ(p1, 0, p2); }
                        else { eje1 = XYZ.BasisX; eje2 = XYZ.BasisY; centro = new XYZ(p1, p2, 0); }
                        bool lateral = lado == Resources.Messages.JR() || lado == Resources.Messages.uk();
                        // A horizontal cylinder gets its own sketch plane through the origin. Its
                        // normal, Y × Z = X or Z × X = Y, is the direction in which the extrusion
                        // runs from c0 to c1.
                        SketchPlane skc = lateral ? SketchPlane.Create(fdoc, Plane.CreateByOriginAndBasis(XYZ.Zero, eje1, eje2)) : sk;
                        CurveArrArray perfil = new CurveArrArray();
                        perfil.Append(Circulo(centro, rad, eje1, eje2));
                        // A second closed loop inside the first turns the extrusion into a tube.
                        if (intr > 0.0001)
                        {
                            perfil.Append(Circulo(centro, intr, eje1, eje2));
                        }
                        Extrusion ext = fdoc.FamilyCreate.NewExtrusion(!vacio, perfil, skc, c1 - c0);
                        ext.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM).Set(c0);
                        ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).Set(c1);
                        fdoc.Regenerate();
                        string z0 = Requerido(solido, Resources.Messages.HA());
                        string z1 = Requerido(solido, Resources.Messages.HB());
                        if (z0.Trim() != Resources.Messages.Hp())
                        {
                            familyManager.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM), GetOrCreateZParam(z0));
                        }
                        // The start and end offsets are linked to Z parameters in the same way as
                        // in the box branch, with the same resource value exempting the start.
                        familyManager.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), GetOrCreateZParam(z1));
                        resultado = ext;
                    }
                    else if (forma == Resources.Messages.aKu())
                    {
                        string[] pos = Par(solido, Resources.Messages.Ha());
                        double ecx = ev.Evaluate(pos[0]) * MM, ecy = ev.Evaluate(pos[1]) * MM;
                        double rx = ev.Evaluate(Requerido(solido, Resources.Messages.aKx())) * MM, ry = ev.Evaluate(Requerido(solido, Resources.Messages.aKy())) * MM;
                        double d0 = ev.Evaluate(Requerido(solido, Resources.Messages.HA())) * MM, d1 = ev.Evaluate(Requerido(solido, Resources.Messages.HB())) * MM;
                        if (rx < 0.0001 || ry < 0.0001 || d1 - d0 < 0.0001)
                        {
                            throw new InvalidOperationException(Resources.Messages.aKW());
                        }
                        CurveArray ca2 = new CurveArray();
                        XYZ c = new XYZ(ecx, ecy, 0);
                        // The ellipse is built from two half curves, which together form one
                        // closed profile loop.
                        ca2.Append(Ellipse.CreateCurve(c, rx, ry, XYZ.BasisX, XYZ.BasisY, 0, Math.PI));
                        ca2.Append(Ellipse.CreateCurve(c, rx, ry, XYZ.BasisX, XYZ.BasisY, Math.PI, 2 * Math.PI));
                        CurveArrArray perfil = new CurveArrArray();
                        perfil.Append(ca2);
                        Extrusion ext = fdoc.FamilyCreate.NewExtrusion(!vacio, perfil, sk, d1 - d0);
                        ext.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM).Set(d0);
                        ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).Set(d1);
                        fdoc.Regenerate();
                        string z0 = Requerido(solido, Resources.Messages.HA());
                        string z1 = Requerido(solido, Resources.Messages.HB());
                        if (z0.Trim() != Resources.Messages.Hp())
                        {
                            familyManager.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM), GetOrCreateZParam(z0));
                        }
                        familyManager.AssociateElementParameterToFamilyParameter(ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), GetOrCreateZParam(z1));
                        resultado = ext;
                    }
                    else if (forma == Resources.Messages.aKv())
                    {
                        string[] ctr = Par(solido, Resources.Messages.Ha());
                        double cx = ev.Evaluate(ctr[0]) * MM, cy = ev.Evaluate(ctr[1]) * MM;

                        // Punto del perfil: radio (mínimo 0,5 mm) desde el eje y altura.
                        XYZ Punto(string r, string z)
                        {
                            // Profile points lie at radius r from the axis along X and at height
                            // z. Negative radii are rejected, and radii below 0.5 mm are raised to
                            // 0.5 mm.
                            double rr = ev.Evaluate(r) * MM;
                            if (rr < -1e-9)
                            {
                                throw new InvalidOperationException(Resources.Messages.BQO());
                            }
                            return new XYZ(cx + Math.Max(0.5 * MM, rr), cy, ev.Evaluate(z) * MM);
                        }

                        List<JsonObject> lista = (solido[Resources.Messages.akA()] as JsonArray)?.OfType<JsonObject>().ToList()
                            ?? throw new InvalidOperationException(Resources.Messages.aka());
                        // A revolution profile needs at least three points; with fewer the solid
                        // fails with an exception.
                        if (lista.Count < 3)
                        {
                            throw new InvalidOperationException(Resources.Messages.akB());
                        }
                        List<XYZ> puntos = lista.Select(pt => Punto(Requerido(pt, Resources.Messages.JJ()), Requerido(pt, Resources.Messages.Xj()))).ToList();
                        CurveArray tramos = new CurveArray();
                        // Each point is joined to the next, and the last point to the first, while
                        // nearly coincident pairs are skipped. A point whose arc key holds [r, z]
                        // makes the segment ending at it an arc through that point, except the
                        // closing segment, which is always a line.
                        for (int n = 1; n <= puntos.Count; n++)
                        {
                            XYZ a1 = puntos[n - 1], a2 = puntos[n % puntos.Count];
                            if (a1.DistanceTo(a2) < 1e-5) continue;
                            if (n < puntos.Count && lista[n][Resources.Messages.uA()] is JsonArray arco && arco.Count == 2)
                            {
                                tramos.Append(Arc.Create(a1, a2, Punto(arco[0]!.ToString(), arco[1]!.ToString())));
                                continue;
                            }
                            tramos.Append(Line.CreateBound(a1, a2));
                        }
                        CurveArrArray perfil = new CurveArrArray();
                        perfil.Append(tramos);
                        // Se valida el perfil con la API de geometría para dar un error legible.
                        try
                        {
                            List<Curve> curvas = new List<Curve>();
                            foreach (Curve cur in tramos)
                            {
                                curvas.Add(cur);
                            }
                            // The trial revolved solid throws on a loop the geometry API cannot
                            // use. Its message is wrapped in a readable exception, and
                            // cancellation passes through unchanged.
                            GeometryCreationUtilities.CreateRevolvedGeometry(
                                new Frame(new XYZ(cx, cy, 0), XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ),
                                new List<CurveLoop> { CurveLoop.Create(curvas) }, 0, 2 * Math.PI);
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            throw new InvalidOperationException(Resources.Messages.BQr() + ex.Message + Resources.Messages.GS());
                        }
                        // The profile lies on the vertical plane y = cy spanned by X and Z, and
                        // the axis is the vertical line through (cx, cy).
                        SketchPlane skr = SketchPlane.Create(fdoc, Plane.CreateByOriginAndBasis(new XYZ(0, cy, 0), XYZ.BasisX, XYZ.BasisZ));
                        Line ejeGiro = Line.CreateBound(new XYZ(cx, cy, 0), new XYZ(cx, cy, 1));
                        // The profile turns a full 2π around the axis. Voids pass false to get a
                        // void revolution instead of a solid.
                        resultado = fdoc.FamilyCreate.NewRevolution(!vacio, perfil, skr, ejeGiro, 0, 2 * Math.PI);
                    }
                    else if (forma == Resources.Messages.aKV())
                    {
                        string[] pos = Par(solido, Resources.Messages.Ha());
                        double pg0 = ev.Evaluate(pos[0]) * MM, pg1 = ev.Evaluate(pos[1]) * MM;
                        double ra = ev.Evaluate(Requerido(solido, Resources.Messages.aKx())) * MM, rb = ev.Evaluate(Requerido(solido, Resources.Messages.aKy())) * MM;
                        double d0 = ev.Evaluate(Requerido(solido, Resources.Messages.HA())) * MM, d1 = ev.Evaluate(Requerido(solido, Resources.Messages.HB())) * MM;
                        JsonArray? corner = solido[Resources.Messages.aKZ()] as JsonArray;
                        if (corner == null || corner.Count != 4) throw new InvalidOperationException(Resources.Messages.aKz());
                        // corner holds [x, y, rx, ry] of the top ellipse, and the base ellipse
                        // uses pos and the two radii. The top profile sits d1 - d0 above the
                        // sketch, and start and end then place the blend between d0 and d1.
                        double t = ev.Evaluate(corner[0]!.ToString()) * MM, u = ev.Evaluate(corner[1]!.ToString()) * MM;
                        double rt = ev.Evaluate(corner[2]!.ToString()) * MM, ru = ev.Evaluate(corner[3]!.ToString()) * MM;
                        // Blends use a larger minimum, in feet, for every radius and for the
                        // height than the other shapes do.
                        if (ra < 0.001 || rb < 0.001 || rt < 0.001 || ru < 0.001 || d1 - d0 < 0.001) throw new InvalidOperationException(Resources.Messages.aKW());
                        Blend blend = fdoc.FamilyCreate.NewBlend(!vacio, Elipse(t, u, d1 - d0, rt, ru), Elipse(pg0, pg1, 0, ra, rb), sk);
                        blend.get_Parameter(BuiltInParameter.BLEND_START_PARAM).Set(d0);
                        blend.get_Parameter(BuiltInParameter.BLEND_END_PARAM).Set(d1);
                        fdoc.Regenerate();
                        string z0 = Requerido(solido, Resources.Messages.HA());
                        string z1 = Requerido(solido, Resources.Messages.HB());
                        if (z0.Trim() != Resources.Messages.Hp())
                        {
                            familyManager.AssociateElementParameterToFamilyParameter(blend.get_Parameter(BuiltInParameter.BLEND_START_PARAM), GetOrCreateZParam(z0));
                        }
                        familyManager.AssociateElementParameterToFamilyParameter(blend.get_Parameter(BuiltInParameter.BLEND_END_PARAM), GetOrCreateZParam(z1));
                        resultado = blend;
                    }
                    else
                    {
                        // An unknown shape keyword throws, which the main loop records as a
                        // warning for that solid.
                        throw new InvalidOperationException(Resources.Messages.akb() + forma + Resources.Messages.ajT());
                    }
                    if (gira)
                    {
                        // The rotation turns the finished form about the vertical axis through the
                        // origin, not through the form's own centre, by rot degrees converted to
                        // radians.
                        ElementTransformUtils.RotateElement(fdoc, resultado.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), rot * Math.PI / 180);
                    }
                    return resultado;
                }

                // Registra la forma creada y le asigna el material de su rol.
                void Registrar(GenericForm formaCreada, JsonObject solido, string nombreSolido, bool esVacio, int tipo, bool libre = false)
                {
                    // Voids go only to the combine list. They get no material and stay out of the
                    // body lists used for the envelope and loose-piece checks.
                    if (esVacio)
                    {
                        vacios.Add(formaCreada);
                        nombresVacios.Add(nombreSolido);
                        return;
                    }
                    cuerposSolidos.Add(formaCreada);
                    nombresSolidos.Add(nombreSolido);
                    tipoSolido.Add(tipo);
                    libres.Add(libre);
                    string? rol = solido[Resources.Messages.wW()]?.GetValue<string>();
                    // The form's material is linked to its role parameter. A missing or unknown
                    // role leaves the form's own material without a warning.
                    if (rol != null && matParams.TryGetValue(rol, out FamilyParameter? fpm))
                    {
                        familyManager.AssociateElementParameterToFamilyParameter(formaCreada.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM), fpm);
                    }
                }

                // Con varios tipos, un sólido que no es una caja simple no se puede mover con parámetros.
                bool IsShapeFree(JsonObject solido, int indice) =>
                    tipos.Count > 1 && !vacioS[indice] && !EsCajaSimple(solido, formaS[indice], evaluator);

                {
                    // libreForma marks bodies that must become free-form solids; this is only ever
                    // true when there is more than one valid type.
                    List<bool> libreForma = solidos.Select(IsShapeFree).ToList();
                    // variaTipo marks solids whose rounded signature differs between at least two
                    // valid types. A signature that fails to evaluate falls back to one fixed
                    // string, so those types look alike.
                    List<bool> variaTipo = solidos.Select(x => tipos.Count > 1 && tipos.Select(tp => Firma(x, tp.Ev)).Distinct().Count() > 1).ToList();
                    // huecosTipo[k] holds the void solids evaluated with type k's values, or with
                    // evaluator when there are no types, which is why at least one list is built.
                    // Voids that fail to build are dropped.
                    List<List<Solid>> huecosTipo = Enumerable.Range(0, Math.Max(1, tipos.Count)).Select(k => Enumerable.Range(0, solidos.Count)
                        .Where(i => vacioS[i])
                        .Select(i => { try { return (Solid?)Sol(solidos[i], formaS[i], tipos.Count > 0 ? tipos[k].Ev : evaluator); } catch { return null; } })
                        .Where(s => s != null).Select(s => s!).ToList()).ToList();

                    // Un sólido se genera por tipo si su forma no se puede parametrizar y cambia, o si
                    // lo toca un vaciado que cambia entre tipos.
                    bool[] porTipo = new bool[solidos.Count];
                    for (int i = 0; i < solidos.Count; i++)
                    {
                        if (vacioS[i]) continue;
                        // A body also needs per-type copies if, for some type, it overlaps a void
                        // that changes between types. The search stops at the first type for which
                        // the body itself cannot be built.
                        porTipo[i] = libreForma[i] && variaTipo[i];
                        for (int m = 0; m < tipos.Count && !porTipo[i]; m++)
                        {
                            Solid? cuerpo = null;
                            try { cuerpo = Sol(solidos[i], formaS[i], tipos[m].Ev); } catch { }
                            if (cuerpo == null) break;
                            for (int j = 0; j < solidos.Count && !porTipo[i]; j++)
                            {
                                if (!vacioS[j] || !variaTipo[j]) continue;
                                Solid? hueco = null;
                                try { hueco = Sol(solidos[j], formaS[j], tipos[m].Ev); } catch { }
                                if (hueco != null && Solapan(cuerpo, hueco)) porTipo[i] = true;
                            }
                        }
                    }
                    for (int i = 0; i < solidos.Count; i++)
                    {
                        JsonObject s = solidos[i];
                        string sname = s[Resources.Messages.iI()]?.GetValue<string>() ?? Resources.Messages.aKD();
                        try
                        {
                            string f = formaS[i];
                            bool esVacio = vacioS[i];
                            // A void that changes between types is not placed as a form. It is
                            // only built as a check and counted, and it takes effect by being
                            // subtracted inside the per-type free-form bodies.
                            if (esVacio && variaTipo[i]) { Sol(s, f, evaluator); res.Solidos++; continue; }
                            // A free body that is the same in every type becomes one free-form
                            // solid with type 0's voids subtracted, because its shape cannot
                            // follow the parameters.
                            if (!porTipo[i] && libreForma[i]) { Registrar(Prep(fdoc, s, f, evaluator, huecosTipo[0], res.Avisos), s, sname, false, -1, true); res.Solidos++; continue; }
                            // Every other solid that is not per type becomes a parametric form
                            // built with the base values, with its face alignments if it is an
                            // unrotated box.
                            if (!porTipo[i]) { Registrar(CreateGeometry(s, f, esVacio, evaluator, false), s, sname, esVacio, -1, false); res.Solidos++; continue; }
                            int hechos = 0;
                            // Per-type variants are free-form copies built with each type's values
                            // and voids, each visible only through that type's yes/no parameter. A
                            // failing type only adds a warning.
                            for (int m = 0; m < tipos.Count; m++)
                            {
                                try
                                {
                                    GenericForm perfil = Prep(fdoc, s, f, tipos[m].Ev, huecosTipo[m], res.Avisos);
                                    familyManager.AssociateElementParameterToFamilyParameter(perfil.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), GetShapeParam(m));
                                    Registrar(perfil, s, sname, false, m, true);
                                    hechos++;
                                }
                                catch (Exception ex)
                                {
                                    res.Avisos.Add(sname + Resources.Messages.aKd() + tipos[m].Nombre + Resources.Messages.aKE() + ex.Message);
                                }
                            }
                            // A per-type solid is counted once if at least one of its variants was
                            // built, and it also counts towards PiezasPorTipo.
                            if (hechos > 0) { res.Solidos++; res.PiezasPorTipo++; }
                        }
                        catch (Exception ex) { res.Avisos.Add(sname + Resources.Messages.gH() + ex.Message); }
                    }
                    // Envolvente: bounding box de los cuerpos comunes a todos los tipos.
                    try
                    {
                        fdoc.Regenerate();
                        XYZ? amn = null, amx = null;
                        for (int i = 0; i < cuerposSolidos.Count; i++)
                        {
                            // Only shared bodies (-1) and type 0's variants count; variants of
                            // later types are skipped, so the size describes the first type.
                            if (tipoSolido[i] > 0) continue;
                            BoundingBoxXYZ? bb = cuerposSolidos[i].get_BoundingBox(null);
                            if (bb == null) continue;
                            amn = amn == null ? bb.Min : new XYZ(Math.Min(amn.X, bb.Min.X), Math.Min(amn.Y, bb.Min.Y), Math.Min(amn.Z, bb.Min.Z));
                            amx = amx == null ? bb.Max : new XYZ(Math.Max(amx.X, bb.Max.X), Math.Max(amx.Y, bb.Max.Y), Math.Max(amx.Z, bb.Max.Z));
                        }
                        if (amn != null && amx != null)
                        {
                            // Dividing by MM converts feet back to millimetres. For example, a
                            // span of 1 foot is reported as about 304.8.
                            res.Envolvente = new[] { (amx.X - amn.X) / MM, (amx.Y - amn.Y) / MM, (amx.Z - amn.Z) / MM };
                        }
                    }
                    catch (Exception) { }
                    // Pieza suelta: un cuerpo a más de 1,5 mm (distancia entre cajas) de todos los demás.
                    if (cuerposSolidos.Count > 1)
                    {
                        try
                        {
                            fdoc.Regenerate();
                            // The same inclusion rule as for the envelope applies. Variants of
                            // later types become null and are skipped on both sides of the
                            // comparison.
                            List<BoundingBoxXYZ?> cajas = cuerposSolidos.Select((e, i) => tipoSolido[i] <= 0 ? e.get_BoundingBox(null) : null).ToList();
                            const double holguraSueltos = 0.004921259842519685;
                            for (int i = 0; i < cajas.Count; i++)
                            {
                                BoundingBoxXYZ? bi = cajas[i];
                                if (bi == null) continue;
                                bool toca = false;
                                double menor = double.MaxValue;
                                for (int j = 0; j < cajas.Count && !toca; j++)
                                {
                                    if (j == i || cajas[j] == null) continue;
                                    BoundingBoxXYZ bj = cajas[j]!;
                                    // Per axis, the gap is the positive distance between the
                                    // boxes, or 0 where they overlap. For example, boxes 2 mm
                                    // apart in X that overlap in Y and Z give d equal to 2 mm in
                                    // feet.
                                    double dx = Math.Max(0, Math.Max(bi.Min.X - bj.Max.X, bj.Min.X - bi.Max.X));
                                    double dy = Math.Max(0, Math.Max(bi.Min.Y - bj.Max.Y, bj.Min.Y - bi.Max.Y));
                                    double dz = Math.Max(0, Math.Max(bi.Min.Z - bj.Max.Z, bj.Min.Z - bi.Max.Z));
                                    double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                                    if (d <= holguraSueltos) toca = true; else menor = Math.Min(menor, d);
                                }
                                // menor below MaxValue means at least one other box was compared.
                                // The warning reports the nearest gap in millimetres.
                                if (!toca && menor < double.MaxValue)
                                {
                                    res.Sueltas.Add(string.Format(Resources.Messages.aKe(), nombresSolidos[i], menor / MM));
                                }
                            }
                        }
                        catch { }
                    }
                    for (int i = 0; i < vacios.Count; i++) { vaciosFusion.Add((vacios[i], nombresVacios[i])); }
                    // Every void is queued, but only parametric bodies can receive one, because
                    // free-form bodies already have their voids subtracted.
                    for (int i = 0; i < cuerposSolidos.Count; i++) { if (!libres[i]) fusionables.Add((cuerposSolidos[i], nombresSolidos[i])); }
                    // Dimensions in the form sketches that are neither locked nor labelled are
                    // deleted before commit.
                    QuitarCotasSueltas(fdoc);
                    // Identity data are copied only when the recipe value is not blank and the
                    // built-in parameter exists and holds text.
                    Aplicar(familyManager, BuiltInParameter.ALL_MODEL_DESCRIPTION, receta[Resources.Messages.aKF()]?.GetValue<string>());
                    Aplicar(familyManager, BuiltInParameter.KEYNOTE_PARAM, receta[Resources.Messages.abh()]?.GetValue<string>());
                    Aplicar(familyManager, BuiltInParameter.ALL_MODEL_MANUFACTURER, receta[Resources.Messages.aKf()]?.GetValue<string>());
                    Aplicar(familyManager, BuiltInParameter.ALL_MODEL_MODEL, receta[Resources.Messages.aKG()]?.GetValue<string>());
                    // A rollback caused by a Revit error closes the unsaved document and throws
                    // with the first distinct failure texts.
                    if (tr.Commit() != TransactionStatus.Committed)
                    {
                        fdoc.Close(false);
                        throw new InvalidOperationException(Resources.Messages.aKg() + handling.Resumen);
                    }
                }
            }

            // Cada vaciado se combina con el cuerpo con el que más solapa su caja, si la combinación cierra.
            if (vaciosFusion.Count > 0 && fusionables.Count > 0)
            {
                // Each void is grouped under the body whose bounding box it overlaps most by
                // volume. For example, a void overlapping body A by 2 cubic feet and body B by 5
                // goes to B.
                Dictionary<int, List<(GenericForm Forma, string Nombre)>> porCuerpo = new();
                foreach (var hueco in vaciosFusion)
                {
                    BoundingBoxXYZ? bb = hueco.Forma.get_BoundingBox(null);
                    if (bb == null) continue;
                    int mejor = -1; double mv = 0;
                    for (int c = 0; c < fusionables.Count; c++)
                    {
                        BoundingBoxXYZ? cb = fusionables[c].Forma.get_BoundingBox(null);
                        if (cb == null) continue;
                        double dx = Math.Min(bb.Max.X, cb.Max.X) - Math.Max(bb.Min.X, cb.Min.X);
                        double dy = Math.Min(bb.Max.Y, cb.Max.Y) - Math.Max(bb.Min.Y, cb.Min.Y);
                        double dz = Math.Min(bb.Max.Z, cb.Max.Z) - Math.Max(bb.Min.Z, cb.Min.Z);
                        // Boxes that only touch or lie apart have no positive overlap and are
                        // ignored. A void with no overlapping body is never combined.
                        if (dx <= 0 || dy <= 0 || dz <= 0) continue;
                        double vol = dx * dy * dz;
                        if (vol > mv) { mv = vol; mejor = c; }
                    }
                    if (mejor < 0) continue;
                    if (!porCuerpo.TryGetValue(mejor, out List<(GenericForm Forma, string Nombre)>? lh)) porCuerpo[mejor] = lh = new List<(GenericForm Forma, string Nombre)>();
                    lh.Add(hueco);
                }
                foreach (KeyValuePair<int, List<(GenericForm Forma, string Nombre)>> kv in porCuerpo)
                {
                    int ci = kv.Key;
                    List<(GenericForm Forma, string Nombre)> lotes = kv.Value;
                    GenericForm cuerpo = fusionables[ci].Forma;
                    List<GenericForm> aux = new();
                    foreach (var hueco in lotes)
                    {
                        // Voids are tried one at a time, and each is kept only if the body plus
                        // all voids kept so far still combine in a trial. One bad void therefore
                        // does not block the others.
                        if (TryCombineForms(cuerpo, aux.Append(hueco.Forma).ToList())) { aux.Add(hueco.Forma); continue; }
                        res.Avisos.Add(Resources.Messages.aKH() + hueco.Nombre + Resources.Messages.aKh() + fusionables[ci].Nombre + Resources.Messages.ajT());
                    }
                    if (aux.Count == 0) continue;
                    // The voids that passed the trials are combined for real in one transaction. A
                    // failure still becomes a warning instead of an exception.
                    using (Transaction tg = new Transaction(fdoc, Resources.Messages.aKI()))
                    {
                        tg.Start();
                        FailureCollector fallos = Errores(tg);
                        try
                        {
                            CombinableElementArray gr = new CombinableElementArray();
                            gr.Append(cuerpo);
                            foreach (GenericForm hf in aux) { gr.Append(hf); }
                            fdoc.CombineElements(gr);
                        }
                        catch (Exception ex)
                        {
                            res.Avisos.Add(Resources.Messages.aKi() + fusionables[ci].Nombre + Resources.Messages.Sh() + ex.Message);
                            tg.RollBack();
                            continue;
                        }
                        if (tg.Commit() != TransactionStatus.Committed)
                        {
                            res.Avisos.Add(Resources.Messages.aKi() + fusionables[ci].Nombre + Resources.Messages.aKJ() + fallos.Resumen + Resources.Messages.GS());
                        }
                    }
                }
            }

            // Fórmulas de las cotas auxiliares y de la visibilidad por tipo; las que fallan se omiten con aviso.
            foreach ((FamilyParameter fp, string expr) in ayudasXY.Values.Where(a => a.Param != null).Select(a => (a.Param!, a.Expr))
                .Concat(ayudasZ.Values.Select(a => (a.Param, a.Expr)))
                .Concat(pForma.Select((a, i) => (a!, Resources.Messages.BQn() + (i + 1).ToString())).Where(a => a.Item1 != null)).ToList())
            {
                // Each formula gets its own transaction, so a rejected formula is rolled back and
                // reported without losing the ones already attached.
                using (Transaction tf = new Transaction(fdoc, Resources.Messages.aKj()))
                {
                    tf.Start();
                    FailureCollector ferr = Errores(tf);
                    try
                    {
                        familyManager.SetFormula(fp, expr);
                    }
                    catch (Exception ex)
                    {
                        res.Avisos.Add(Resources.Messages.aKK() + expr + Resources.Messages.Sh() + ex.Message);
                        tf.RollBack();
                        continue;
                    }
                    if (tf.Commit() != TransactionStatus.Committed)
                    {
                        res.Avisos.Add(Resources.Messages.aKK() + expr + Resources.Messages.aKk() + ferr.Resumen);
                    }
                }
            }
            for (int k = 0; k < tipos.Count; k++)
            {
                (string tn, Dictionary<string, double> pk, _) = tipos[k];
                using (Transaction trTipo = new Transaction(fdoc, Resources.Messages.aKL()))
                {
                    trTipo.Start();
                    FailureCollector errores = Errores(trTipo);
                    try
                    {
                        // The first valid type reuses the current type and renames it if needed,
                        // so the template's or the default type does not remain as an extra type.
                        if (k == 0)
                        {
                            if (familyManager.CurrentType.Name != tn) familyManager.RenameCurrentType(tn);
                        }
                        else
                        {
                            FamilyType? ya = familyManager.Types.Cast<FamilyType>().FirstOrDefault(x => x.Name == tn);
                            // A template type with the same name is reused. Otherwise a new type
                            // is created and made current, carrying over the current values until
                            // they are set below.
                            if (ya != null) familyManager.CurrentType = ya; else familyManager.NewType(tn);
                        }
                        QuitarCotasSueltas(fdoc);
                        foreach (var par in famParams)
                        {
                            // Only recipe parameters are set here, in feet. Helper dimension and Z
                            // parameters follow through their formulas.
                            if (pk.TryGetValue(par.Key, out double dv)) familyManager.Set(par.Value, dv * MM);
                        }
                        // Setting the selector to k + 1 is meant to make type k's variant visible
                        // through its formula.
                        if (pTipo != null) familyManager.Set(pTipo, k + 1);
                        // Regenerating inside the transaction surfaces geometry failures caused by
                        // these values, which then roll back only this type.
                        fdoc.Regenerate();
                    }
                    catch (Exception ex)
                    {
                        res.Avisos.Add(Resources.Messages.ajw() + tn + Resources.Messages.Sh() + ex.Message);
                        res.TiposOmitidos.Add(tn);
                        trTipo.RollBack();
                        continue;
                    }
                    if (trTipo.Commit() != TransactionStatus.Committed)
                    {
                        res.TiposOmitidos.Add(tn);
                        // A type whose commit is rolled back is listed as omitted, with up to two
                        // distinct failure texts in its warning.
                        res.Avisos.Add(Resources.Messages.ajw() + tn + Resources.Messages.aKl() + errores.Resumen + Resources.Messages.GS());
                    }
                }
            }
            // With several types, the first one is made current again so the saved file opens with
            // it and the previews show its variant.
            if (tipos.Count > 1)
            {
                using Transaction tt = new Transaction(fdoc, Resources.Messages.aKM());
                tt.Start();
                Errores(tt);
                FamilyType? primero = familyManager.Types.Cast<FamilyType>().FirstOrDefault(t => t.Name == tipos[0].Nombre);
                if (primero != null) familyManager.CurrentType = primero;
                tt.Commit();
            }

            Directory.CreateDirectory(carpeta);
            res.Ruta = Path.Combine(carpeta, nombre + Resources.Messages.abU());
            // Any existing file at the same path is overwritten. The name comes from the sanitized
            // family name plus a resource extension.
            fdoc.SaveAs(res.Ruta, new SaveAsOptions { OverwriteExistingFile = true });

            // Vistas de un guardado anterior con el mismo nombre.
            Regex vistasN = new Regex(Resources.Messages.s() + Regex.Escape(nombre) + Resources.Messages.aKm(), RegexOptions.IgnoreCase);
            // Preview files in the folder whose names match the pattern built around the escaped
            // family name are deleted, and files that cannot be deleted are skipped.
            foreach (string v in Directory.GetFiles(carpeta, Resources.Messages.aKN()))
            {
                if (vistasN.IsMatch(Path.GetFileName(v)))
                {
                    try { File.Delete(v); } catch { }
                }
            }
            try
            {
                // First preview: shaded, seen from (-8, -12, 6), without transparency, with the
                // view's scale left as it is. A failure only adds a warning.
                res.Vista = Capturar(fdoc, new XYZ(-8, -12, 6), DisplayStyle.Shading, 0, 0, Resources.Messages.aKn());
            }
            catch (Exception ex)
            {
                res.Avisos.Add(Resources.Messages.aKO() + ex.Message);
            }
            try
            {
                // Second preview: shaded with edges from the opposite side and higher up,
                // transparency 55, with a scale derived from the model size. A failure is ignored
                // without a warning.
                res.Vista2 = Capturar(fdoc, new XYZ(8, 12, 9), DisplayStyle.ShadingWithEdges, 55, -1, Resources.Messages.aKo());
            }
            catch { }
            // The document is closed without saving, so the deletions and views made for the
            // previews never reach the saved file.
            fdoc.Close(false);
            return res;
            }
            finally
            {
                if (ocultos != null) ocultos.Dispose();
                if (fdoc.IsValidObject) fdoc.Close(false);
            }
        }

        /// <summary>
        /// Returns a template path, trying the category's candidates first and then the default
        /// category's, with a warning for each fallback. It returns null only when neither list
        /// yields a file.
        /// </summary>
        private static string? Plantilla(Autodesk.Revit.ApplicationServices.Application app, string categoria, List<string> avisos)
        {
            if (!Plantillas.TryGetValue(categoria, out string[]? rutas))
            {
                avisos.Add(Resources.Messages.aKP() + categoria + Resources.Messages.aKp());
                rutas = Plantillas[Resources.Messages.ajS()];
            }
            string? r = global::Geometry.BuscadorArchivos.BuscarArchivo(app, rutas);
            if (r != null) return r;
            r = global::Geometry.BuscadorArchivos.BuscarArchivo(app, Plantillas[Resources.Messages.ajS()]);
            if (r != null) avisos.Add(Resources.Messages.aKQ() + categoria + Resources.Messages.aKq());
            return r;
        }

        /// <summary>
        /// Returns the raw JSON text of a required key, so numbers and strings both pass. A missing
        /// or empty value throws with the key's name.
        /// </summary>
        private static string Requerido(JsonObject objeto, string clave)
        {
            string? valor = objeto[clave]?.ToString();
            if (valor == null || valor.Length <= 0)
            {
                throw new InvalidOperationException(Resources.Messages.aKR() + clave + Resources.Messages.ajT());
            }
            return valor;
        }

        /// <summary>
        /// Closed counter-clockwise loop of four lines at z = 0 from corner (xi, yi) to corner (xf,
        /// yf). Callers check beforehand that xi &lt; xf and yi &lt; yf.
        /// </summary>
        private static CurveArray Rectangulo(double xi, double yi, double xf, double yf)
        {
            XYZ[] esquinas = new[] { new XYZ(xi, yi, 0), new XYZ(xf, yi, 0), new XYZ(xf, yf, 0), new XYZ(xi, yf, 0) };
            CurveArray ca = new CurveArray();
            for (int i = 0; i < 4; i++)
            {
                ca.Append(Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4]));
            }
            return ca;
        }

        /// <summary>
        /// The same rectangle with a quarter arc of radius radio at each corner. radio is clamped to half
        /// the shorter side, and below a small tolerance a plain rectangle is returned.
        /// </summary>
        private static CurveArray RectanguloRedondeado(double xi, double yi, double xf, double yf, double radio)
        {
            double menor = Math.Min(xf - xi, yf - yi);
            if (radio > (menor / 2) - 0.003)
            {
                radio = menor / 2;
            }
            if (radio < 0.003)
            {
                return Rectangulo(xi, yi, xf, yf);
            }
            CurveArray ca = new CurveArray();

            void Tramo(XYZ a, XYZ b)
            {
                // Straight pieces shorter than the tolerance are left out, so when the radius
                // equals half a side the arcs meet directly.
                if (a.DistanceTo(b) > 0.003)
                {
                    ca.Append(Line.CreateBound(a, b));
                }
            }

            XYZ ejeX = XYZ.BasisX, ejeY = XYZ.BasisY;
            Tramo(new XYZ(xi + radio, yi, 0), new XYZ(xf - radio, yi, 0));
            // The arcs run counter-clockwise: bottom-right from 270° to 360°, then top-right,
            // top-left and bottom-left, each starting where the previous piece ends.
            ca.Append(Arc.Create(new XYZ(xf - radio, yi + radio, 0), radio, 1.5 * Math.PI, 2 * Math.PI, ejeX, ejeY));
            Tramo(new XYZ(xf, yi + radio, 0), new XYZ(xf, yf - radio, 0));
            ca.Append(Arc.Create(new XYZ(xf - radio, yf - radio, 0), radio, 0, Math.PI / 2, ejeX, ejeY));
            Tramo(new XYZ(xf - radio, yf, 0), new XYZ(xi + radio, yf, 0));
            ca.Append(Arc.Create(new XYZ(xi + radio, yf - radio, 0), radio, Math.PI / 2, Math.PI, ejeX, ejeY));
            Tramo(new XYZ(xi, yf - radio, 0), new XYZ(xi, yi + radio, 0));
            ca.Append(Arc.Create(new XYZ(xi + radio, yi + radio, 0), radio, Math.PI, 1.5 * Math.PI, ejeX, ejeY));
            return ca;
        }

        // Resta el vaciado del cuerpo; si la operación falla o no deja volumen, se reintenta con el
        // vaciado levemente escalado sobre su centroide.
        private static readonly double[] EscalasToca = { 1.0, 1.0008, 0.9992, 1.003 };

        /// <summary>
        /// Tries the exact difference first, then slightly enlarged, slightly shrunk and more
        /// enlarged copies of the void. The first result with volume wins, and null means every
        /// attempt failed.
        /// </summary>
        private static Solid? Recortar(Solid cuerpo, Solid hueco)
        {
            foreach (double e in EscalasToca)
            {
                try
                {
                    Solid hc = hueco;
                    if (e != 1.0)
                    {
                        XYZ cc = hueco.ComputeCentroid();
                        Transform tE = Transform.Identity.ScaleBasis(e);
                        // The origin cc - cc·e makes the scaling act about the centroid: a point p
                        // maps to e·p + cc(1 - e), so cc itself does not move.
                        tE.Origin = cc - (cc * e);
                        hc = SolidUtils.CreateTransformed(hueco, tE);
                    }
                    Solid r = BooleanOperationsUtils.ExecuteBooleanOperation(cuerpo, hc, BooleanOperationsType.Difference);
                    if (r != null && r.Volume > 1e-9) return r;
                }
                catch (Exception) { }
            }
            return null;
        }

        // Sólido libre: el cuerpo con los vaciados que lo tocan ya restados.
        private static GenericForm Prep(Document d, JsonObject solido, string forma, FormulaEvaluator ev, IEnumerable<Solid> huecos, List<string> avisos)
        {
            // The body is built as standalone geometry, and each overlapping void is subtracted in
            // turn. A void that cannot be cut leaves the body as it was and adds a warning.
            Solid cuerpo = Sol(solido, forma, ev);
            foreach (Solid s in huecos)
            {
                if (!Solapan(cuerpo, s)) continue;
                Solid? r = Recortar(cuerpo, s);
                if (r != null)
                {
                    cuerpo = r;
                }
                else
                {
                    avisos.Add((solido[Resources.Messages.iI()]?.ToString() ?? Resources.Messages.aKr()) + Resources.Messages.aKS());
                }
            }
            // The result is a free-form element with fixed geometry, so it is not tied to the
            // family's dimensions or parameters.
            return FreeFormElement.Create(d, cuerpo);
        }

        /// <summary>
        /// Builds the same shapes as CreateGeometry as standalone solids in feet without changing
        /// the document. These solids are used for overlap tests, void solids and free-form bodies.
        /// </summary>
        private static Solid Sol(JsonObject solido, string forma, FormulaEvaluator ev)
        {
            double V(string expr) => ev.Evaluate(expr) * MM;

            double rot = solido[Resources.Messages.aKs()] != null && solido[Resources.Messages.aKs()]!.ToString().Trim().Length > 0 ? ev.Evaluate(solido[Resources.Messages.aKs()]!.ToString()) : 0;
            Solid sol;
            if (forma == Resources.Messages.aKT())
            {
                string[] ejX = Par(solido, Resources.Messages.JR());
                string[] ejY = Par(solido, Resources.Messages.uk());
                string[] ejZ = Par(solido, Resources.Messages.Xj());
                double xi = V(ejX[0]), xf = V(ejX[1]);
                double yi = V(ejY[0]), yf = V(ejY[1]);
                double zi = V(ejZ[0]), zf = V(ejZ[1]);
                if (xf - xi < 0.0001 || yf - yi < 0.0001 || zf - zi < 0.0001)
                {
                    throw new InvalidOperationException(Resources.Messages.aKW());
                }
                double esq = solido[Resources.Messages.aKw()] != null && solido[Resources.Messages.aKw()]!.ToString().Trim().Length > 0 ? V(solido[Resources.Messages.aKw()]!.ToString()) : 0;
                esq = Math.Min(esq, Math.Min(xf - xi, yf - yi) / 2 - 0.0001);
                CurveArray ca = esq > 0.0001 ? RectanguloRedondeado(xi, yi, xf, yf, esq) : Rectangulo(xi, yi, xf, yf);
                // ALazo moves the profile up to zi before it is extruded along Z by the box
                // height.
                sol = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { ALazo(ca, new XYZ(0, 0, zi)) }, XYZ.BasisZ, zf - zi);
            }
            else if (forma == Resources.Messages.aKt() || forma == Resources.Messages.aKU())
            {
                string lado = (solido[Resources.Messages.aKX()]?.GetValue<string>() ?? Resources.Messages.Xj()).Trim().ToLowerInvariant();
                string[] pos = Par(solido, Resources.Messages.Ha());
                double p1 = V(pos[0]), p2 = V(pos[1]);
                double rad = V(Requerido(solido, Resources.Messages.aKx()));
                double intr = forma == Resources.Messages.aKU() ? V(Requerido(solido, Resources.Messages.aKY())) : 0;
                double c0 = V(Requerido(solido, Resources.Messages.HA())), c1 = V(Requerido(solido, Resources.Messages.HB()));
                if (rad < 0.0001 || c1 - c0 < 0.0001 || intr < 0 || (forma == Resources.Messages.aKU() && intr >= rad - 0.0001))
                {
                    throw new InvalidOperationException(Resources.Messages.aKW());
                }
                XYZ eje1, eje2, centro, dir;
                // Unlike CreateGeometry, the centre already includes the start c0 along the axis,
                // because this solid is extruded directly from the profile's own plane.
                if (lado == Resources.Messages.JR()) { eje1 = XYZ.BasisY; eje2 = XYZ.BasisZ; centro = new XYZ(c0, p1, p2); dir = XYZ.BasisX; }
                else if (lado == Resources.Messages.uk()) { eje1 = XYZ.BasisZ; eje2 = XYZ.BasisX; centro = new XYZ(p1, c0, p2); dir = XYZ.BasisY; }
                else { eje1 = XYZ.BasisX; eje2 = XYZ.BasisY; centro = new XYZ(p1, p2, c0); dir = XYZ.BasisZ; }
                List<CurveLoop> cl = new List<CurveLoop> { ALazo(Circulo(centro, rad, eje1, eje2), XYZ.Zero) };
                if (intr > 0.0001)
                {
                    CurveLoop hueco = ALazo(Circulo(centro, intr, eje1, eje2), XYZ.Zero);
                    // The inner loop is flipped so it runs opposite to the outer loop, which the
                    // geometry API requires for a hole.
                    hueco.Flip();
                    cl.Add(hueco);
                }
                sol = GeometryCreationUtilities.CreateExtrusionGeometry(cl, dir, c1 - c0);
            }
            else if (forma == Resources.Messages.aKu())
            {
                string[] pos = Par(solido, Resources.Messages.Ha());
                double rx = V(Requerido(solido, Resources.Messages.aKx())), ry = V(Requerido(solido, Resources.Messages.aKy()));
                double d0 = V(Requerido(solido, Resources.Messages.HA())), d1 = V(Requerido(solido, Resources.Messages.HB()));
                if (rx < 0.0001 || ry < 0.0001 || d1 - d0 < 0.0001)
                {
                    throw new InvalidOperationException(Resources.Messages.aKW());
                }
                sol = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { ALazo(Elipse(V(pos[0]), V(pos[1]), d0, rx, ry), XYZ.Zero) }, XYZ.BasisZ, d1 - d0);
            }
            else if (forma == Resources.Messages.aKV())
            {
                string[] pos = Par(solido, Resources.Messages.Ha());
                double ra = V(Requerido(solido, Resources.Messages.aKx())), rb = V(Requerido(solido, Resources.Messages.aKy()));
                double d0 = V(Requerido(solido, Resources.Messages.HA())), d1 = V(Requerido(solido, Resources.Messages.HB()));
                JsonArray? corner = solido[Resources.Messages.aKZ()] as JsonArray;
                if (corner == null || corner.Count != 4) throw new InvalidOperationException(Resources.Messages.aKz());
                double rt = V(corner[2]!.ToString()), ru = V(corner[3]!.ToString());
                if (ra < 0.001 || rb < 0.001 || rt < 0.001 || ru < 0.001 || d1 - d0 < 0.001) throw new InvalidOperationException(Resources.Messages.aKW());
                CurveLoop c0 = ALazo(Elipse(V(pos[0]), V(pos[1]), d0, ra, rb), XYZ.Zero);
                CurveLoop c1 = ALazo(Elipse(V(corner[0]!.ToString()), V(corner[1]!.ToString()), d1, rt, ru), XYZ.Zero);
                // The blend runs from the base ellipse at d0 to the top ellipse at d1, pairing
                // vertices 0 with 0 and 1 with 1, where the two half curves of each ellipse meet.
                sol = GeometryCreationUtilities.CreateBlendGeometry(c0, c1, new List<VertexPair> { new VertexPair(0, 0), new VertexPair(1, 1) });
            }
            else if (forma == Resources.Messages.aKv())
            {
                // Figura de revolución alrededor del eje Z que pasa por su centro.
                string[] ctr = Par(solido, Resources.Messages.Ha());
                double cx = V(ctr[0]), cy = V(ctr[1]);

                XYZ Punto(string r, string z)
                {
                    double d = V(r);
                    if (d < -1e-9)
                    {
                        throw new InvalidOperationException(Resources.Messages.BQO());
                    }
                    return new XYZ(cx + Math.Max(0.5 * MM, d), cy, V(z));
                }

                List<JsonObject> lista = (solido[Resources.Messages.akA()] as JsonArray)?.OfType<JsonObject>().ToList()
                    ?? throw new InvalidOperationException(Resources.Messages.aka());
                if (lista.Count < 3)
                {
                    throw new InvalidOperationException(Resources.Messages.akB());
                }
                List<XYZ> puntos = lista.Select(pt => Punto(Requerido(pt, Resources.Messages.JJ()), Requerido(pt, Resources.Messages.Xj()))).ToList();
                List<Curve> ab = new List<Curve>();
                for (int i = 1; i <= puntos.Count; i++)
                {
                    XYZ p1 = puntos[i - 1], p2 = puntos[i % puntos.Count];
                    if (p1.DistanceTo(p2) < 1e-5) continue;
                    if (i < puntos.Count && lista[i][Resources.Messages.uA()] is JsonArray c && c.Count == 2)
                    {
                        ab.Add(Arc.Create(p1, p2, Punto(c[0]!.ToString(), c[1]!.ToString())));
                        continue;
                    }
                    ab.Add(Line.CreateBound(p1, p2));
                }
                sol = GeometryCreationUtilities.CreateRevolvedGeometry(
                    new Frame(new XYZ(cx, cy, 0), XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ),
                    new List<CurveLoop> { CurveLoop.Create(ab) }, 0, 2 * Math.PI);
            }
            else
            {
                throw new InvalidOperationException(Resources.Messages.akb() + forma + Resources.Messages.ajT());
            }
            // The rotation is about the vertical axis through the origin, matching the rotation
            // that CreateGeometry applies to parametric forms.
            if (Math.Abs(rot) > 1e-6)
            {
                sol = SolidUtils.CreateTransformed(sol, Transform.CreateRotation(XYZ.BasisZ, rot * Math.PI / 180));
            }
            return sol;
        }

        private static bool EsVacio(JsonObject solido)
        {
            // The void flag is read as text, so both a string and a JSON boolean work. Any of four
            // resource keywords marks the entry as a void.
            string b = (solido[Resources.Messages.akC()]?.ToString() ?? Resources.Messages.bu()).Trim().ToLowerInvariant();
            return b == Resources.Messages.akc() || b == Resources.Messages.WX() || b == Resources.Messages.akD() || b == Resources.Messages.akd();
        }

        // Solape real: las cajas se cruzan y la intersección tiene volumen. Si la prueba falla, se da por solapado.
        private static bool Solapan(Solid s, Solid h)
        {
            // A cheap bounding-box rejection comes first, then a real intersection. Any exception
            // returns true, so the caller treats the pair as overlapping rather than skipping a
            // cut.
            try
            {
                (XYZ smn, XYZ smx) = GetBoundsCorners(s);
                (XYZ hmn, XYZ hmx) = GetBoundsCorners(h);
                if (smn.X > hmx.X || hmn.X > smx.X || smn.Y > hmx.Y || hmn.Y > smx.Y || smn.Z > hmx.Z || hmn.Z > smx.Z)
                {
                    return false;
                }
                Solid? i = BooleanOperationsUtils.ExecuteBooleanOperation(s, h, BooleanOperationsType.Intersect);
                return i != null && i.Volume > 1e-9;
            }
            catch { return true; }
        }

        /// <summary>
        /// Turns a curve array into a CurveLoop, translating each curve by desplazamiento unless it has zero
        /// length.
        /// </summary>
        private static CurveLoop ALazo(CurveArray curvas, XYZ desplazamiento)
        {
            Transform? traslado = desplazamiento.IsZeroLength() ? null : Transform.CreateTranslation(desplazamiento);
            List<Curve> lista = new List<Curve>();
            foreach (Curve c in curvas) { lista.Add(traslado == null ? c : c.CreateTransformed(traslado)); }
            return CurveLoop.Create(lista);
        }

        // Primer sólido (fuera de los que fallan siempre) que no cierra con los valores del tipo.
        private static string? PrimerFallo(FormulaEvaluator evBase, FormulaEvaluator evTipo, List<JsonObject> solidos, ISet<int>? rotas = null)
        {
            // Returns the first failure message in recipe order, skipping the indices in rotas, or
            // null when every checked solid closes.
            for (int i = 0; i < solidos.Count; i++)
            {
                if (rotas != null && rotas.Contains(i)) continue;
                string? motivo = Fallo(solidos[i], evBase, evTipo);
                if (motivo != null) { return motivo; }
            }
            return null;
        }

        // Motivo por el que un sólido queda plano o invertido con los valores del tipo; null si cierra.
        private static string? Fallo(JsonObject s, FormulaEvaluator evBase, FormulaEvaluator evTipo)
        {
            // Values here stay in millimetres because MM is not applied, so every 0.5 threshold
            // below means half a millimetre.
            double Val(string expr) => evTipo.Evaluate(expr);

            string? Opcional(string clave) =>
                s[clave] == null || s[clave]!.ToString().Trim().Length <= 0 ? null : s[clave]!.ToString();

            string nombre = s[Resources.Messages.iI()]?.GetValue<string>() ?? Resources.Messages.akE();
            try
            {
                string forma = (s[Resources.Messages.ake()]?.GetValue<string>() ?? Resources.Messages.aKT()).Trim().ToLowerInvariant();
                string tv = (s[Resources.Messages.akC()]?.ToString() ?? Resources.Messages.bu()).Trim().ToLowerInvariant();
                bool esVacio = tv == Resources.Messages.akc() || tv == Resources.Messages.WX() || tv == Resources.Messages.akD() || tv == Resources.Messages.akd();
                string plano = Resources.Messages.akF() + nombre + Resources.Messages.akf();
                if (forma == Resources.Messages.aKT())
                {
                    string[] ejX = Par(s, Resources.Messages.JR());
                    string[] ejY = Par(s, Resources.Messages.uk());
                    string[] ejZ = Par(s, Resources.Messages.Xj());
                    foreach (string[] par in new[] { ejX, ejY, ejZ })
                    {
                        // An axis shorter than 0.5 mm or reversed returns the flat-solid message,
                        // which is built from resource strings around the solid's name.
                        if (Val(par[1]) - Val(par[0]) < 0.5) { return plano; }
                    }
                    string? giro = Opcional(Resources.Messages.aKs());
                    // Rotated boxes and voids skip the sign check, because they are never aligned
                    // to helper planes.
                    if ((giro != null && Math.Abs(evBase.Evaluate(giro)) > 1e-6) || esVacio) { return null; }
                    foreach (string pn in ejX.Concat(ejY))
                    {
                        double av = evBase.Evaluate(pn);
                        // Each box coordinate that is non-zero in the base must keep its sign and
                        // stay at least 0.5 mm from zero under the type. For example, base 200
                        // with type 0.3 gives 0.3 < 0.5, and the message names that expression.
                        if (Math.Abs(av) > 1e-6 && Val(pn) * Math.Sign(av) < 0.5)
                        {
                            return Resources.Messages.akF() + nombre + Resources.Messages.akG() + pn + Resources.Messages.GS();
                        }
                    }
                    return null;
                }
                else if (forma == Resources.Messages.aKt() || forma == Resources.Messages.aKU())
                {
                    double radio = Val(Requerido(s, Resources.Messages.aKx()));
                    if (radio < 0.5 || Val(Requerido(s, Resources.Messages.HB())) - Val(Requerido(s, Resources.Messages.HA())) < 0.5) { return plano; }
                    // A hollow cylinder's inner radius must be at least 0.5 mm below the outer
                    // one. For example, outer 40 with inner 39.6 fails.
                    if (forma == Resources.Messages.aKU() && Val(Requerido(s, Resources.Messages.aKY())) > radio - 0.5) { return plano; }
                    return null;
                }
                else if (forma == Resources.Messages.aKu())
                {
                    if (Val(Requerido(s, Resources.Messages.aKx())) < 0.5 || Val(Requerido(s, Resources.Messages.aKy())) < 0.5 || Val(Requerido(s, Resources.Messages.HB())) - Val(Requerido(s, Resources.Messages.HA())) < 0.5) { return plano; }
                    return null;
                }
                else if (forma == Resources.Messages.aKV())
                {
                    if (Val(Requerido(s, Resources.Messages.aKx())) < 0.5 || Val(Requerido(s, Resources.Messages.aKy())) < 0.5 || Val(Requerido(s, Resources.Messages.HB())) - Val(Requerido(s, Resources.Messages.HA())) < 0.5) { return plano; }
                    JsonArray? cs = s[Resources.Messages.aKZ()] as JsonArray;
                    // The corner radii of the top ellipse are checked only when the corner array
                    // is well formed. A malformed array is left for CreateGeometry to reject.
                    if (cs != null && cs.Count == 4 && (Val(cs[2]!.ToString()) < 0.5 || Val(cs[3]!.ToString()) < 0.5)) { return plano; }
                    return null;
                }
                else if (forma == Resources.Messages.aKv())
                {
                    foreach (JsonObject lo in (s[Resources.Messages.akA()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                    {
                        // Revolutions are checked only for negative radii; small positive radii
                        // are raised to 0.5 mm later.
                        if (Val(Requerido(lo, Resources.Messages.JJ())) < -1e-6) return plano;
                    }
                }
            }
            catch (Exception ex)
            {
                // Evaluation errors, such as unknown names, missing keys or bad syntax, become a
                // message instead of an exception, so they disqualify the type.
                return Resources.Messages.akg() + nombre + Resources.Messages.aKJ() + ex.Message + Resources.Messages.GS();
            }
            return null;
        }

        // Firma de los valores numéricos de un sólido con un juego de valores; distingue los tipos que lo cambian.
        private static string Firma(JsonObject solido, FormulaEvaluator ev)
        {
            // Joins every numeric value of the solid, each rounded to two decimals in invariant
            // culture. Two types give the same signature exactly when all rounded values match,
            // for example 100.004 and 100.001 both become 100.
            try
            {
                List<double> valores = new List<double>();
                foreach (string k in new[] { Resources.Messages.JR(), Resources.Messages.uk(), Resources.Messages.Xj(), Resources.Messages.Ha(), Resources.Messages.aKx(), Resources.Messages.aKY(), Resources.Messages.aKy(), Resources.Messages.HA(), Resources.Messages.HB(), Resources.Messages.aKs(), Resources.Messages.aKw(), Resources.Messages.aKZ() })
                {
                    if (solido[k] is JsonArray arr)
                    {
                        valores.AddRange(arr.Select(z => ev.Evaluate(z!.ToString())));
                    }
                    else if (solido[k] != null && solido[k]!.ToString().Trim().Length > 0)
                    {
                        valores.Add(ev.Evaluate(solido[k]!.ToString()));
                    }
                }
                foreach (JsonObject lo in (solido[Resources.Messages.akA()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                {
                    valores.Add(ev.Evaluate(Requerido(lo, Resources.Messages.JJ())));
                    valores.Add(ev.Evaluate(Requerido(lo, Resources.Messages.Xj())));
                    if (lo[Resources.Messages.uA()] is JsonArray av) valores.AddRange(av.Select(z => ev.Evaluate(z!.ToString())));
                }
                return string.Join(Resources.Messages.JI(), valores.Select(q => Math.Round(q, 2).ToString(CultureInfo.InvariantCulture)));
            }
            catch
            {
                // Any evaluation failure returns one fixed fallback string, so all failing types
                // compare equal to each other.
                return Resources.Messages.bu();
            }
        }

        // Caja sin esquinas redondeadas ni giro: se mueve con parámetros en todos los tipos.
        private static bool EsCajaSimple(JsonObject solido, string forma, FormulaEvaluator ev)
        {
            if (forma != Resources.Messages.aKT() || EsVacio(solido)) return false;
            if (solido[Resources.Messages.aKw()] != null && solido[Resources.Messages.aKw()]!.ToString().Trim().Length > 0) return false;
            // A rotation that cannot be evaluated makes the box count as not simple.
            try { return solido[Resources.Messages.aKs()] == null || solido[Resources.Messages.aKs()]!.ToString().Trim().Length == 0 || Math.Abs(ev.Evaluate(solido[Resources.Messages.aKs()]!.ToString())) < 1e-6; } catch { return false; }
        }

        // Borra las cotas de bocetos que no están bloqueadas ni etiquetadas con un parámetro.
        private static int QuitarCotasSueltas(Document doc)
        {
            ElementClassFilter filtro = new ElementClassFilter(typeof(Dimension));
            List<ElementId> borrar = new List<ElementId>();
            foreach (Sketch boceto in new FilteredElementCollector(doc).OfClass(typeof(Sketch)).Cast<Sketch>())
            {
                foreach (ElementId id in boceto.GetDependentElements(filtro))
                {
                    // Only objects of a class derived from Dimension are considered for deletion;
                    // plain Dimension instances are always skipped.
                    if (doc.GetElement(id) is Dimension dc && dc.GetType() != typeof(Dimension))
                    {
                        try
                        {
                            if (dc.IsLocked) continue;
                            FamilyParameter? fl = null;
                            // Reading FamilyLabel can throw, and a throw counts as having no
                            // label. Locked or labelled dimensions are always kept.
                            try { fl = dc.FamilyLabel; } catch { }
                            if (fl != null) continue;
                            borrar.Add(id);
                        }
                        catch { }
                    }
                }
            }
            if (borrar.Count > 0)
            {
                // If the delete fails, the method returns 0. Callers ignore the count either way.
                try { doc.Delete(borrar); } catch { return 0; }
            }
            return borrar.Count;
        }

        // Borra los avisos y recoge los errores de la transacción para informar de ellos.
        private static FailureCollector Errores(Transaction transaccion)
        {
            // Installs a new FailureCollector on the transaction: warnings are deleted, errors are
            // recorded and force a rollback, no modal dialog appears, and failures are cleared
            // after the rollback.
            FailureCollector pp = new FailureCollector();
            FailureHandlingOptions fo = transaccion.GetFailureHandlingOptions();
            fo.SetFailuresPreprocessor(pp);
            fo.SetClearAfterRollback(true);
            fo.SetForcedModalHandling(false);
            transaccion.SetFailureHandlingOptions(fo);
            return pp;
        }

        /// <summary>
        /// Ellipse centred at (cx, cy, cz) with radius rx along X and ry along Y, built as two half
        /// curves that form a closed loop.
        /// </summary>
        private static CurveArray Elipse(double cx, double cy, double cz, double rx, double ry)
        {
            XYZ centro = new XYZ(cx, cy, cz);
            CurveArray ca = new CurveArray();
            ca.Append(Ellipse.CreateCurve(centro, rx, ry, XYZ.BasisX, XYZ.BasisY, 0, Math.PI));
            ca.Append(Ellipse.CreateCurve(centro, rx, ry, XYZ.BasisX, XYZ.BasisY, Math.PI, 2 * Math.PI));
            return ca;
        }

        /// <summary>
        /// Full circle of radius radio in the plane spanned by eje1 and eje2, built as two half arcs.
        /// </summary>
        private static CurveArray Circulo(XYZ centro, double radio, XYZ eje1, XYZ eje2)
        {
            CurveArray ca = new CurveArray();
            ca.Append(Arc.Create(centro, radio, 0, Math.PI, eje1, eje2));
            ca.Append(Arc.Create(centro, radio, Math.PI, 2 * Math.PI, eje1, eje2));
            return ca;
        }

        // Plano de referencia que pasa por el origen con la normal pedida (o la opuesta).
        private static ReferencePlane? PlanoCentral(List<ReferencePlane> planos, XYZ normal)
        {
            // A plane matches when its normal is ±normal and its bubble end lies on the plane through
            // the origin perpendicular to normal. For example, for normal = X the bubble end must have x =
            // 0.
            return planos.FirstOrDefault(r =>
                (r.Normal.IsAlmostEqualTo(normal) || r.Normal.IsAlmostEqualTo(normal.Negate()))
                && Math.Abs(r.BubbleEnd.DotProduct(normal)) < 1e-6);
        }

        // Cara plana con la normal dada y referencia; primero en la vista, luego con detalle fino.
        private static PlanarFace? CaraPlana(Extrusion extrusion, XYZ normal, View vista)
        {
            // The first pass reads geometry as seen in the plan view, the second at fine detail.
            // Only faces whose normal matches and that carry a reference can take an alignment.
            foreach (bool visible in new[] { true, false })
            {
                Options op = new Options { ComputeReferences = true };
                if (visible) op.View = vista;
                else op.DetailLevel = ViewDetailLevel.Fine;
                foreach (GeometryObject go in extrusion.get_Geometry(op))
                {
                    Solid? sol = go as Solid;
                    if (sol == null) continue;
                    foreach (Face f in sol.Faces)
                    {
                        if (f is PlanarFace pf && pf.FaceNormal.IsAlmostEqualTo(normal) && pf.Reference != null) return pf;
                    }
                }
            }
            return null;
        }

        // Vista isométrica de las formas visibles, recortada a su caja y exportada como imagen.
        private static Adjunto Capturar(Document doc, XYZ ojo, DisplayStyle estilo, int transparencia, int escala, string nombre)
        {
            View3D v;
            using (Transaction t = new Transaction(doc, Resources.Messages.aHw()))
            {
                t.Start();
                ViewFamilyType tipo3D = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().First(vt => vt.ViewFamily == ViewFamily.ThreeDimensional);
                v = View3D.CreateIsometric(doc, tipo3D.Id);
                // The view looks from eye position ojo toward the origin. Up is Z with its component
                // along the view direction removed, so it stays perpendicular; for example, ojo =
                // (-8, -12, 6) looks down from negative X and Y.
                XYZ eZ = ojo.Negate().Normalize();
                XYZ eX = (XYZ.BasisZ - eZ * XYZ.BasisZ.DotProduct(eZ)).Normalize();
                v.SetOrientation(new ViewOrientation3D(ojo, eX, eZ));
                v.DisplayStyle = estilo; v.DetailLevel = ViewDetailLevel.Fine;
                if (escala > 0) v.Scale = escala;
                XYZ? mn = null, mx = null;
                List<ElementId> ocultas = new List<ElementId>();
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(GenericForm)))
                {
                    // Forms hidden for the current type are deleted, or hidden in the view if
                    // deletion fails, so only the visible variant shows and the section box is
                    // computed from the visible forms.
                    if (e.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM)?.AsInteger() == 0) ocultas.Add(e.Id);
                    else { BoundingBoxXYZ? bb = e.get_BoundingBox(null); if (bb != null) { mn = mn == null ? bb.Min : new XYZ(Math.Min(mn.X, bb.Min.X), Math.Min(mn.Y, bb.Min.Y), Math.Min(mn.Z, bb.Min.Z)); mx = mx == null ? bb.Max : new XYZ(Math.Max(mx.X, bb.Max.X), Math.Max(mx.Y, bb.Max.Y), Math.Max(mx.Z, bb.Max.Z)); } }
                }
                if (ocultas.Count > 0) { try { doc.Delete(ocultas); } catch { try { v.HideElements(ocultas); } catch { } } }
                // larg is the largest extent of the visible forms in feet, or 3 when nothing is
                // visible. The margin acoL is 10% of it, kept between a fixed minimum and 0.3
                // feet.
                double larg = mn != null && mx != null ? Math.Max(mx.X - mn.X, Math.Max(mx.Y - mn.Y, mx.Z - mn.Z)) : 3.0;
                double acoL = Math.Max(0.03280839895013123, Math.Min(0.3, larg * 0.1));
                if (escala < 0)
                { double mmE = (larg + 2 * acoL) / MM; try { v.Scale = (int)global::Annotations.ValueHelpers.Clamp(Math.Round(mmE / 120.0), 1, 500); } catch { } }
                if (transparencia > 0) { try { ViewDisplayModel d2 = v.GetViewDisplayModel(); d2.Transparency = transparencia; v.SetViewDisplayModel(d2); } catch { } }
                try
                {
                    if (mn != null && mx != null)
                    {
                        // The section box is the visible forms' box padded by acoL on every side,
                        // so the exported image fits the model closely.
                        BoundingBoxXYZ caja = new BoundingBoxXYZ { Min = mn - new XYZ(acoL, acoL, acoL), Max = mx + new XYZ(acoL, acoL, acoL) };
                        v.SetSectionBox(caja);
                        v.IsSectionBoxActive = true;
                    }
                }
                catch { }
                t.Commit();
            }
            // Exporting into a fresh temporary folder means the first file matching the pattern
            // there belongs to this view. The folder is removed afterwards, and errors while
            // removing it are ignored.
            string dir = Path.Combine(Path.GetTempPath(), Resources.Messages.akH() + Guid.NewGuid().ToString(Resources.Messages.aBE()));
            Directory.CreateDirectory(dir);
            ImageExportOptions opciones = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 2200,
                ImageResolution = ImageResolution.DPI_150,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                FilePath = Path.Combine(dir, Resources.Messages.aHS())
            };
            opciones.SetViewsAndSheets(new List<ElementId> { v.Id });
            doc.ExportImage(opciones);
            Adjunto adjunto = new Adjunto(File.ReadAllBytes(Directory.GetFiles(dir, Resources.Messages.aHv()).First()), Resources.Messages.aIE(), nombre);
            try { Directory.Delete(dir, true); } catch { }
            return adjunto;
        }

        private static void Aplicar(FamilyManager fm, BuiltInParameter bip, string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return;
            try
            {
                FamilyParameter? p = fm.get_Parameter(bip);
                // Only existing text parameters are written, and failures are swallowed because
                // these values are optional.
                if (p != null && p.StorageType == StorageType.String) fm.Set(p, valor);
            }
            catch { }
        }

        // Par de expresiones [inicio, fin] de un eje.
        private static string[] Par(JsonObject objeto, string clave)
        {
            // Requires exactly two elements and returns both ends as raw text for the evaluator. A
            // missing key or a different count throws with the key's name.
            JsonArray? par = objeto[clave] as JsonArray;
            if (par == null || par.Count != 2)
            {
                throw new InvalidOperationException(Resources.Messages.aKR() + clave + Resources.Messages.akh());
            }
            return new[] { par[0]!.ToString(), par[1]!.ToString() };
        }

        private static double Numero(JsonObject objeto, string clave)
        {
            // Returns 0 for a missing key or for a value that is not a number, such as a string.
            try { return objeto[clave]?.GetValue<double>() ?? 0; } catch { return 0; }
        }

        private static bool TryParseColor(string? hex, out Color color)
        {
            // Outputs grey (200, 200, 200) on failure. Six hex digits are accepted with or without
            // a leading #; for example, #FF8000 gives 255, 128, 0.
            color = new Color(200, 200, 200);
            if (string.IsNullOrWhiteSpace(hex))
            {
                return false;
            }
            hex = hex!.Trim().TrimStart('#');
            if (hex.Length != 6)
            {
                return false;
            }
            try
            {
                color = new Color(Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static string SanitizeFileName(string nombre)
        {
            // Removes invalid characters by splitting on them and joining the pieces again, then
            // trims; for example, "a:b" becomes "ab".
            return string.Concat(nombre.Split(Path.GetInvalidFileNameChars())).Trim();
        }

        // Plantillas por categoría; si no se encuentra ninguna se usa la de la categoría por defecto.
        private static readonly Dictionary<string, string[]> Plantillas = new(StringComparer.OrdinalIgnoreCase)
        {
            [Resources.Messages.akI()] = new[] { Resources.Messages.aki(), Resources.Messages.akJ() },
            [Resources.Messages.akj()] = new[] { Resources.Messages.akK(), Resources.Messages.akk() },
            [Resources.Messages.akL()] = new[] { Resources.Messages.akl(), Resources.Messages.akM() },
            [Resources.Messages.akm()] = new[] { Resources.Messages.akN(), Resources.Messages.akn() },
            [Resources.Messages.akO()] = new[] { Resources.Messages.ako(), Resources.Messages.akP() },
            [Resources.Messages.akp()] = new[] { Resources.Messages.akQ(), Resources.Messages.akq() },
            [Resources.Messages.akR()] = new[] { Resources.Messages.akr(), Resources.Messages.akS() },
            [Resources.Messages.aks()] = new[] { Resources.Messages.akT(), Resources.Messages.akt() },
            [Resources.Messages.ajS()] = new[] { Resources.Messages.akU(), Resources.Messages.aku() }
        };

        // Esquinas mínima y máxima de la caja del sólido en coordenadas del modelo.
        internal static (XYZ, XYZ) GetBoundsCorners(Solid solido)
        {
            // Transforms all eight corners of the solid's box into model coordinates and takes the
            // minimum and maximum per axis. This gives an axis-aligned box even when the box's own
            // transform rotates it.
            BoundingBoxXYZ bbox = solido.GetBoundingBox();
            Transform t = bbox.Transform;
            List<XYZ> lx = new XYZ[]
                { bbox.Min, bbox.Max, new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Max.Z), new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Min.Z), new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Min.Z), new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Min.Z), new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Max.Z), new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Max.Z) }
                    .Select(x => t.OfPoint(x)).ToList();
            return (new XYZ(lx.Min(x => x.X), lx.Min(x => x.Y), lx.Min(x => x.Z)),
                    new XYZ(lx.Max(x => x.X), lx.Max(x => x.Y), lx.Max(x => x.Z)));
        }

        /// <summary>
        /// Failure preprocessor installed by Errores. Resumen joins at most the first two distinct
        /// error texts, or returns a resource message when none was recorded.
        /// </summary>
        private sealed class FailureCollector : IFailuresPreprocessor
        {
            public readonly List<string> Errores = new List<string>();

            public string Resumen
            {
                get
                {
                    if (Errores.Count != 0)
                    {
                        return string.Join(Resources.Messages.Hm(), Errores.Distinct().Take(2));
                    }
                    return Resources.Messages.BQK();
                }
            }

            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool hayErrores = false;
                foreach (FailureMessageAccessor n in fa.GetFailureMessages())
                {
                    if (n.GetSeverity() == FailureSeverity.Warning)
                    {
                        fa.DeleteWarning(n);
                    }
                    else
                    {
                        hayErrores = true;
                        Errores.Add(n.GetDescriptionText());
                    }
                }
                // Any error makes Revit roll the transaction back, so Commit returns a status
                // other than Committed, which the callers check.
                return hayErrores ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        // Crea parámetros compartidos ocultos desde un archivo temporal; si falla, parámetros normales.
        private sealed class SharedParameterScope : IDisposable
        {
            private readonly Autodesk.Revit.ApplicationServices.Application _app;
            private readonly FamilyManager _fm;
            /// <summary>
            /// _anterior keeps the previous shared parameter file path so that Dispose can restore
            /// it.
            /// </summary>
            private readonly string _anterior;
            private string? _archivo;
            private DefinitionGroup? _grupo;
            /// <summary>
            /// After the first failure _falla stays set, so every later parameter is created as an
            /// ordinary one without retrying the shared file.
            /// </summary>
            private bool _falla;

            public SharedParameterScope(Autodesk.Revit.ApplicationServices.Application app, FamilyManager fm)
            {
                _app = app;
                _fm = fm;
                _anterior = app.SharedParametersFilename ?? Resources.Messages.bu();
            }

            public FamilyParameter AddSharedOrPlainParameter(string nombre, ForgeTypeId grupo, ForgeTypeId spec, bool instancia)
            {
                if (!_falla)
                {
                    try
                    {
                        DefinitionGroup g = GetGroup();
                        // An existing definition with the same name is reused. Otherwise one is
                        // created hidden, with a GUID derived from its name and data type, so
                        // repeated runs get the same GUID.
                        Definition? def = g.Definitions[nombre];
                        if (def == null)
                        {
                            ExternalDefinitionCreationOptions opciones = new ExternalDefinitionCreationOptions(nombre, spec) { Visible = false, GUID = GuidFor(nombre, spec) };
                            def = g.Definitions.Create(opciones);
                        }
                        return _fm.AddParameter((ExternalDefinition)def, grupo, instancia);
                    }
                    catch
                    {
                        _falla = true;
                    }
                }
                // Ordinary parameters are visible and carry no GUID; they are the fallback
                // whenever the shared route failed.
                return _fm.AddParameter(nombre, grupo, spec, instancia);
            }

            private DefinitionGroup GetGroup()
            {
                if (_grupo != null)
                {
                    return _grupo;
                }
                // A temporary file is created and the application's setting points to it until
                // Dispose. The file is written first so OpenSharedParameterFile has an existing
                // file to open.
                _archivo = Path.Combine(Path.GetTempPath(), Resources.Messages.BQk() + Guid.NewGuid().ToString(Resources.Messages.aBE()) + Resources.Messages.aML());
                File.WriteAllText(_archivo, Resources.Messages.bu());
                _app.SharedParametersFilename = _archivo;
                DefinitionFile archivo = _app.OpenSharedParameterFile() ?? throw new InvalidOperationException(Resources.Messages.BQL());
                _grupo = archivo.Groups[Resources.Messages.BQl()] ?? archivo.Groups.Create(Resources.Messages.BQl());
                return _grupo;
            }

            // GUID estable a partir del nombre y del tipo de dato.
            private static Guid GuidFor(string nombre, ForgeTypeId spec)
            {
                // MD5 yields exactly 16 bytes, which is the length the Guid constructor requires.
                return new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(Resources.Messages.aJK() + nombre + Resources.Messages.nK() + spec.TypeId)));
            }

            public void Dispose()
            {
                try
                {
                    // Restoring is attempted even when the temporary file was never used, and
                    // errors while restoring or deleting are ignored.
                    _app.SharedParametersFilename = _anterior;
                }
                catch { }
                if (_archivo != null)
                {
                    try
                    {
                        File.Delete(_archivo);
                    }
                    catch { }
                }
            }
        }

        // Evalúa expresiones sustituyendo los nombres de parámetro por sus valores.
        private sealed class FormulaEvaluator
        {
            private readonly List<KeyValuePair<string, double>> _vals;
            /// <summary>
            /// One DataTable per evaluator is reused for every Compute call.
            /// </summary>
            private readonly DataTable _dt = new DataTable();

            public FormulaEvaluator(Dictionary<string, double> valores)
            {
                // Los nombres más largos primero, para no sustituir un nombre contenido en otro.
                _vals = valores.OrderByDescending(kv => kv.Key.Length).ToList();
            }

            public double Evaluate(string expr)
            {
                string m = expr;
                foreach (KeyValuePair<string, double> o in _vals)
                {
                    // Values are written with InvariantCulture, so a decimal point and never a
                    // comma reaches the DataTable parser.
                    m = m.Replace(o.Key, Resources.Messages.adg() + o.Value.ToString(CultureInfo.InvariantCulture) + Resources.Messages.Sc());
                }
                // Text still matching the resource pattern after substitution is rejected, with an
                // error that names the original expression.
                if (Regex.IsMatch(m, Resources.Messages.BQM()))
                {
                    throw new InvalidOperationException(Resources.Messages.BQm() + expr + Resources.Messages.BQN());
                }
                // DataTable.Compute evaluates the arithmetic and the result is converted to
                // double, so an integer result such as 2*50 becomes 100.0.
                return Convert.ToDouble(_dt.Compute(m, Resources.Messages.bu()), CultureInfo.InvariantCulture);
            }
        }
    }
}
