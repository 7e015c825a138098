/*
 * Converts the geometry that Revit streams through its export callbacks into one binary glTF file
 * and writes a separate JSON summary. Revit calls the IExportContext methods in a fixed order:
 * Start, then for each element OnElementBegin, then OnMaterial and OnPolymesh, with instance and
 * link begin/end pairs around them. These callbacks convert points from feet to metres, make Y
 * point up, shift them against the first exported point, and add them to groups keyed by material,
 * role bits and an 8×8×4 m spatial cell. Export is called after the traversal. It re-centres
 * everything horizontally, puts the lowest point at height 0, writes one glTF mesh per group and
 * shifts lights, rooms and the camera by the same offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace App.Icons
{
    /// <summary>
    /// Exportador de geometría Revit → GLB.
    /// Usa la API de Revit: IExportContext + ViewNode (RenderNodeAction.Proceed)
    /// que expone PolymeshTopology.
    /// </summary>
    internal sealed class SceneExporter : IExportContext
    {
        // ── Registros ───────────────────────────────────────────────
        private const double Pie = 0.3048;
        /// <summary>
        /// Cell size on the horizontal X and Z axes, in metres; the cell index is Floor(coordinate
        /// / Celda).
        /// </summary>
        private const double Celda = 8.0;     // m: tamaño de celda en planta
        /// <summary>
        /// Cell size on the vertical axis, in metres. A mesh centred at height 5.3 m falls in
        /// vertical cell 1.
        /// </summary>
        private const double CeldaAlto = 4.0; // m: tamaño de celda en altura
        private readonly Document _doc;
        /// <summary>
        /// Upper limit on stored light positions; GuardarLuminaria ignores any light after this
        /// count.
        /// </summary>
        private const int MaxLuces = 3000;

        // ── Salida ──────────────────────────────────────────────────
        private readonly Stack<Document> _docs = new Stack<Document>();
        /// <summary>
        /// Each entry is the full transform from the current geometry to model coordinates, built
        /// by composing instance and link transforms. Start must push the identity before any
        /// callback calls Peek.
        /// </summary>
        private readonly Stack<Transform> _tf = new Stack<Transform>();
        /// <summary>
        /// Running count of triangles accepted by OnPolymesh; meshes dropped by the cap are not
        /// counted.
        /// </summary>
        public int TriangulosTotales { get; private set; }
        /// <summary>
        /// Set once the triangle cap is reached and never cleared. IsCanceled returns it, so the
        /// traversal stops and later meshes are dropped.
        /// </summary>
        public bool Recortado { get; private set; }

        // Agrupación: material + bit de colisionador + bit de luminaria + bit de
        // terreno + celda espacial. Un grupo nunca mezcla partes con y sin colisión.
        private sealed class MeshGroup
        {
            /// <summary>
            /// Exact material values of the first face that created this group; later faces that
            /// share the rounded key reuse it.
            /// </summary>
            public MaterialKey Material;
            public bool Colision;
            public bool Luminaria;
            public bool Terreno;
            /// <summary>
            /// Vertex positions as flat x,y,z floats in metres, Y up, relative to the exported
            /// origin.
            /// </summary>
            public readonly List<float> Pos = new List<float>();
            /// <summary>
            /// One normal per vertex, in the same flat layout as Pos, so both lists always hold the
            /// same number of entries.
            /// </summary>
            public readonly List<float> Normals = new List<float>();
            /// <summary>
            /// Triangle indices into this group's own vertex list, three per triangle.
            /// </summary>
            public readonly List<uint> Idx = new List<uint>();
        }
        /// <summary>
        /// Key is material key, role tag, terrain tag and cell indices, so a group never mixes
        /// collision roles or spatial cells.
        /// </summary>
        private readonly Dictionary<string, MeshGroup> _grupos = new Dictionary<string, MeshGroup>();
        /// <summary>
        /// Current material, replaced on each OnMaterial call and used by every polymesh that
        /// follows until the next one.
        /// </summary>
        private MaterialKey _mat = MaterialKey.Defecto;
        /// <summary>
        /// Reset per element in OnElementBegin; the grouping key and mesh naming depend on these
        /// flags.
        /// </summary>
        private bool _colision = true; // se evalúa al abrir cada elemento
        /// <summary>
        /// Category name of the current element, used by NombreMaterial as a fallback material
        /// name.
        /// </summary>
        private string _categoria = Resources.Messages.bu();
        private bool _luminaria;
        /// <summary>
        /// Stored in absolute metres, not shifted by the exported origin; Export subtracts the
        /// origin and centre later.
        /// </summary>
        private readonly List<double[]> _luces = new List<double[]>(); // [x, z, -y] de Revit en metros, centros de luminaria
        private bool _topo;              // elemento actual = parte del terreno
        /// <summary>
        /// Absolute Y in metres before the origin shift; it stays at MaxValue when no terrain is
        /// exported, and Export then writes null.
        /// </summary>
        private double _topoMin = double.MaxValue; // cota (m, cruda) más baja del terreno

        /// <summary>
        /// Keeps only the document; all other state is filled during the export traversal and read
        /// by Export.
        /// </summary>
        public SceneExporter(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Cachea el nombre del material por (hash del documento + id del
        /// material), para no consultar el mismo material una y otra vez.
        /// </summary>
        private readonly Dictionary<string, string> _nombresMat = new Dictionary<string, string>();

        /// <summary>
        /// Material description that decides how faces are grouped. Only its Clave string is used
        /// for comparison, not record equality.
        /// </summary>
        private readonly record struct MaterialKey(byte Red, byte Green, byte Blue, double Transparencia, int Suavidad, string Nombre)
        {
            /// <summary>
            /// Fallback grey used until the first OnMaterial call.
            /// </summary>
            public static MaterialKey Defecto
            {
                get
                {
                    return new MaterialKey(185, 185, 185, 0.0, 30, Resources.Messages.bu());
                }
            }

            /// <summary>
            /// Rounds transparency to two decimals and divides smoothness by 10 (integer division),
            /// so smoothness 34 and 39 both give 3 and share a key. Materials that differ only
            /// within those steps are merged into one group and one glTF material.
            /// </summary>
            public string Clave
            {
                get
                {
                    return this.Red.ToString() + Resources.Messages.wg() + this.Green.ToString() + Resources.Messages.wg() + this.Blue.ToString() + Resources.Messages.wg() + Math.Round(this.Transparencia, 2).ToString() + Resources.Messages.wg() + (this.Suavidad / 10).ToString() + Resources.Messages.wg() + this.Nombre;
                }
            }
        }

        // ═══════════════════════════ IExportContext ═══════════════════════
        public bool Start()
        {
            // The main document sits at the bottom of the stack; linked documents are pushed above
            // it while their content is traversed.
            _docs.Push(_doc);
            _tf.Push(Transform.Identity);
            return true;
        }

        public void Finish() { }
        /// <summary>
        /// Returning Recortado makes Revit stop the traversal once the triangle cap is reached.
        /// </summary>
        public bool IsCanceled() { return Recortado; }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Nivel de detalle de la teselación
            node.LevelOfDetail = 5;
            return RenderNodeAction.Proceed;
        }
        public void OnViewEnd(ElementId elementId) { }

        /// <summary>
        /// Evalúa, por elemento, según su categoría si su geometría lleva
        /// colisionador, si es luminaria y si forma parte del terreno.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Flags are reset before anything can fail, so a previous element's role never carries
            // over to this one.
            _colision = true;
            _luminaria = false;
            _categoria = Resources.Messages.bu();
            _topo = false;
            try
            {
                Element el = _docs.Peek().GetElement(elementId);
                // DirectShapes with this particular application id are skipped whole, so none of
                // their geometry reaches OnPolymesh.
                if (el is DirectShape ds && ds.ApplicationId == Resources.Messages.uC()) return RenderNodeAction.Skip;
                Category cat = el?.Category;
                if (cat != null)
                {
                    _categoria = cat.Name ?? Resources.Messages.bu();
                    BuiltInCategory bic = cat.BuiltInCategory;
                    // Either of these two category values marks the element as terrain; the flag
                    // is only added to the group key and mesh name.
                    _topo = (long)bic == -2001079L || (long)bic == -2001340L;
                    // Elements of this category keep their geometry but are grouped without a
                    // collider.
                    if ((long)bic == -2000023L) _colision = false;
                    // This category marks a light fixture: no collider, its own group tag, and its
                    // centre is stored as a light position.
                    if ((long)bic == -2001120L && el != null)
                    {
                        _colision = false;
                        _luminaria = true;
                        GuardarLuminaria(el);
                    }
                }
            }
            catch
            {
                // On any failure the element is treated as plain collision geometry. _topo and
                // _categoria keep whatever was set before the exception.
                _colision = true;
                _luminaria = false;
            }
            return RenderNodeAction.Proceed;
        }

        // Guarda el centro de la luminaria en metros, con el transform de la
        // instancia aplicado y algo por debajo del centro de su caja.
        private void GuardarLuminaria(Element elemento)
        {
            // Lights beyond MaxLuces are dropped silently, while their geometry is still exported.
            if (_luces.Count >= SceneExporter.MaxLuces) return;
            try
            {
                // A null view requests the model-space box; an element with no box adds no light.
                BoundingBoxXYZ caja = elemento.get_BoundingBox((View)null);
                if (caja == null) return;
                XYZ centro = (caja.Min + caja.Max) * 0.5;
                // The box transform is applied first, then the accumulated instance or link
                // transform, so the point ends in host model coordinates.
                if (caja.Transform != null) centro = caja.Transform.OfPoint(centro);
                centro = _tf.Peek().OfPoint(centro);
                // The drop is half the box height in metres, capped at 0.15 m. For a box 0.2 ft
                // tall: 0.1 × 0.3048 = 0.030 m. A box 2 ft tall gives 0.305, so 0.15 is used.
                double bajada = Math.Min(0.15, (caja.Max.Z - caja.Min.Z) * 0.5 * Pie);
                // Converted to metres with Y up and Z = −Revit Y, the same axis mapping OnPolymesh
                // uses for vertices.
                _luces.Add(new double[] { centro.X * Pie, centro.Z * Pie - bajada, -centro.Y * Pie });
            }
            catch { }
        }
        public void OnElementEnd(ElementId elementId) { }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Composes the parent transform with the instance transform; OnInstanceEnd pops it, so
            // begin and end calls must stay paired.
            _tf.Push(_tf.Peek().Multiply(node.GetTransform()));
            return RenderNodeAction.Proceed;
        }
        public void OnInstanceEnd(InstanceNode node) { _tf.Pop(); }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Link content gets both its own transform and its own document. Material and element
            // lookups inside the link then read the linked document.
            _tf.Push(_tf.Peek().Multiply(node.GetTransform()));
            // If the link has no document, the current one is pushed anyway, so OnLinkEnd can
            // always pop both stacks.
            _docs.Push(node.GetDocument() ?? _docs.Peek());
            return RenderNodeAction.Proceed;
        }
        public void OnLinkEnd(LinkNode node) { _tf.Pop(); _docs.Pop(); }

        public RenderNodeAction OnFaceBegin(FaceNode node) { return RenderNodeAction.Proceed; }
        public void OnFaceEnd(FaceNode node) { }
        public void OnRPC(RPCNode node) { }
        public void OnLight(LightNode node) { }

        /// <summary>
        /// Lee el material del nodo (color, transparencia y suavidad) y fija el
        /// material de las caras que se tesellan a continuación.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            // Components fall back to 185 grey when the node's colour is missing or invalid.
            byte rr = 185, gg = 185, bb = 185; // gris por defecto
            Color c = node.Color;
            if (c != null && c.IsValid)
            {
                rr = c.Red; gg = c.Green; bb = c.Blue;
            }
            double tt = node.Transparency;
            // NaN or negative transparency becomes 0. The cap at 0.95 keeps the exported alpha at
            // 0.05 or more, so no face becomes fully invisible.
            if (double.IsNaN(tt) || tt < 0) tt = 0;
            if (tt > 0.95) tt = 0.95;
            // Smoothness is clamped to 0–100; Export later turns it into roughness.
            _mat = new MaterialKey(rr, gg, bb, tt, Math.Max(0, Math.Min(100, node.Smoothness)), NombreMaterial(node));
        }

        /// <summary>
        /// Nombre del material: el del Material de Revit o, si no hay, el del
        /// nodo. Si no es útil, se deriva de la categoría del elemento.
        /// </summary>
        private string NombreMaterial(MaterialNode nodo)
        {
            // Order of sources: cached Material name, then the node name, then the category
            // fallback below.
            string nombre = Resources.Messages.bu();
            try
            {
                Document doc = _docs.Peek();
                ElementId idMat = nodo.MaterialId;
                if (idMat != null && idMat != ElementId.InvalidElementId)
                {
                    // The key joins the document's hash code with the material id, so equal ids
                    // from different linked documents get separate cache entries.
                    string clave = doc.GetHashCode().ToString() + Resources.Messages.wD() + idMat.Value.ToString();
                    string cacheado;
                    if (!_nombresMat.TryGetValue(clave, out cacheado))
                    {
                        // An id that does not resolve to a Material caches the empty string, and
                        // the node name is then used instead.
                        cacheado = (doc.GetElement(idMat) as Material)?.Name ?? Resources.Messages.bu();
                        _nombresMat[clave] = cacheado;
                    }
                    nombre = cacheado;
                }
                // Runs both when there is no valid material id and when the Material name is
                // empty.
                if (nombre.Length == 0) nombre = nodo.NodeName ?? Resources.Messages.bu();
            }
            catch { nombre = Resources.Messages.bu(); }
            // Replaces the string that GrupoPara uses as a key separator, so a material name
            // cannot break up a group key.
            nombre = nombre.Replace(Resources.Messages.nK(), Resources.Messages.nO()).Trim();
            // Names are cut to at most 80 characters before the generic-name check.
            if (nombre.Length > 80) nombre = nombre.Substring(0, 80);
            string minusculas = nombre.ToLowerInvariant();
            // Empty names and names that match the generic patterns are replaced by the element's
            // category, with a leading separator. Faces with such materials are then grouped and
            // named by category.
            if (nombre.Length == 0 || minusculas == Resources.Messages.wd() || minusculas.StartsWith(Resources.Messages.wE()) || minusculas.StartsWith(Resources.Messages.we())) return Resources.Messages.nK() + _categoria.Replace(Resources.Messages.nK(), Resources.Messages.nO());
            return nombre;
        }

        /// <summary>Grupo destino según la cara: material + bits + celda espacial (8 m en planta, 4 m en altura).</summary>
        private MeshGroup GrupoPara(double x, double y, double z)
        {
            // Floor, not truncation, so negative coordinates get their own cells. For x = −0.5,
            // the index is −1, not 0.
            long ix = (long)Math.Floor(x / Celda);
            // Worked example: centroid (17.3, −0.5, 3.0) gives ix = 2, iy = −1, iz = 0.
            long iy = (long)Math.Floor(y / CeldaAlto);
            long iz = (long)Math.Floor(z / Celda);
            // Luminaire takes priority over the collision tag; terrain adds its own tag. The role
            // fields stored in the group always match the key that created it.
            string clave = _mat.Clave + Resources.Messages.nK() + (_luminaria ? Resources.Messages.wf() : (_colision ? Resources.Messages.wF() : Resources.Messages.UU())) + (_topo ? Resources.Messages.wG() : Resources.Messages.bu()) + Resources.Messages.nK() + ix.ToString() + Resources.Messages.wg() + iy.ToString() + Resources.Messages.wg() + iz.ToString();
            if (!_grupos.TryGetValue(clave, out MeshGroup grupo))
            {
                grupo = new MeshGroup { Material = _mat, Colision = _colision, Luminaria = _luminaria, Terreno = _topo };
                _grupos[clave] = grupo;
            }
            return grupo;
        }

        private void AgregarVertice(MeshGroup grupo, double x, double y, double z, XYZ normal)
        {
            // Values are already relative to the first exported point, so they stay small enough
            // for float precision.
            float fx = (float)x;
            float fy = (float)y;
            float fz = (float)z;
            grupo.Pos.Add(fx); grupo.Pos.Add(fy); grupo.Pos.Add(fz);
            // These bounds describe all exported vertices in relative coordinates. Export uses
            // them for the horizontal centre, the floor level and the summary dimensions.
            if (fx < _minX) _minX = fx;
            if (fx > _maxX) _maxX = fx;
            if (fy < _minY) _minY = fy;
            if (fy > _maxY) _maxY = fy;
            if (fz < _minZ) _minZ = fz;
            if (fz > _maxZ) _maxZ = fz;
            // The normal gets the same axis change as positions: X stays, Revit Z becomes Y, and
            // −Revit Y becomes Z.
            double uu = normal.X, vv = normal.Z, zz = -normal.Y;
            double len = Math.Sqrt(uu * uu + vv * vv + zz * zz);
            // A zero-length normal is replaced by straight up (0, 1, 0) to avoid dividing by zero.
            if (len < 1e-9)
            {
                uu = 0;
                vv = 1;
                zz = 0;
                len = 1;
            }
            grupo.Normals.Add((float)(uu / len));
            grupo.Normals.Add((float)(vv / len));
            grupo.Normals.Add((float)(zz / len));
        }

        /// <summary>
        /// Procesa la malla poligonal de un elemento: transforma los puntos,
        /// elige el grupo y añade vértices, normales e índices.
        /// </summary>
        public void OnPolymesh(PolymeshTopology malla)
        {
            // Once the cap is reached, every later mesh is ignored, even if it is small.
            if (Recortado) return;
            int t = malla.NumberOfFacets;
            if (t <= 0) return;
            // The whole mesh is dropped if it would cross 2,500,000 triangles. With 2,499,000
            // already accepted, a 1,500-facet mesh is dropped, and Recortado stops the export.
            if (TriangulosTotales + t > 2_500_000)
            {
                Recortado = true;
                return;
            }
            Transform tf = _tf.Peek();
            IList<XYZ> puntos = malla.GetPoints();
            IList<PolymeshFacet> caras = malla.GetFacets();
            // Meshes with no points or no facets leave the group map and counters untouched.
            if (puntos.Count == 0 || caras.Count == 0) return;

            // 1) Vértices → metros con Y arriba, relativos al primer punto exportado.
            //    Se guardan en un buffer plano (x,y,z).
            double[] xyz = new double[puntos.Count * 3];
            // Sums of relative coordinates, used only for the centroid that picks the group.
            double sumX = 0.0, sumY = 0.0, sumZ = 0.0;
            for (int i = 0; i < puntos.Count; i++)
            {
                // Applies the accumulated instance and link transform, so the point is in host
                // model coordinates, in feet.
                XYZ p = tf.OfPoint(puntos[i]);
                double ax = p.X * SceneExporter.Pie;
                double ay = p.Z * SceneExporter.Pie;
                double az = -p.Y * SceneExporter.Pie;
                // Terrain height is tracked before the origin shift, which keeps _topoMin
                // absolute.
                if (_topo && ay < _topoMin) _topoMin = ay;
                // The very first point of the export becomes the origin; every later point of
                // every mesh is stored relative to it.
                if (!_hayOrigen)
                {
                    _ox = ax; _oy = ay; _oz = az;
                    _hayOrigen = true;
                }
                ax -= _ox; ay -= _oy; az -= _oz;
                xyz[i * 3] = ax; xyz[i * 3 + 1] = ay; xyz[i * 3 + 2] = az;
                sumX += ax; sumY += ay; sumZ += az;
            }

            // 2) Destino: celda espacial del centroide.
            int n = puntos.Count;
            // The whole mesh goes to the cell of its vertex centroid, even if its triangles reach
            // into other cells.
            MeshGroup g = GrupoPara(sumX / n, sumY / n, sumZ / n);

            // 3) Normales y triángulos. Con normales por punto se comparten los
            //    vértices; si no, cada cara lleva sus propios vértices.
            var distribucion = malla.DistributionOfNormals;
            if (distribucion == DistributionOfNormals.AtEachPoint)
            {
                IList<XYZ> normales = malla.GetNormals();
                // Facet indices are local to this mesh, so they are shifted by the number of
                // vertices the group already holds.
                uint baseIdx = (uint)(g.Pos.Count / 3);
                for (int i = 0; i < n; i++)
                {
                    // Missing normals fall back to Revit's up vector, which AgregarVertice turns
                    // into Y up.
                    XYZ nn = i < normales.Count ? tf.OfVector(normales[i]) : XYZ.BasisZ;
                    AgregarVertice(g, xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2], nn);
                }
                foreach (PolymeshFacet c in caras)
                {
                    g.Idx.Add(baseIdx + (uint)c.V1);
                    g.Idx.Add(baseIdx + (uint)c.V2);
                    g.Idx.Add(baseIdx + (uint)c.V3);
                }
            }
            else
            {
                // Una sola normal para toda la malla: se calcula una vez fuera del bucle.
                XYZ nPorFaceUnica = distribucion == DistributionOfNormals.OnePerFace ? tf.OfVector(malla.GetNormal(0)) : null;
                for (int k = 0; k < caras.Count; k++)
                {
                    PolymeshFacet f = caras[k];
                    XYZ nn = nPorFaceUnica ?? tf.OfVector(malla.GetNormal(k));
                    // Each facet gets three new vertices, so flat normals never blend at shared
                    // corners; the vertex count is three times the facet count.
                    uint ini = (uint)(g.Pos.Count / 3);
                    int[] vids = new[] { f.V1, f.V2, f.V3 };
                    foreach (int vv in vids)
                    {
                        AgregarVertice(g, xyz[vv * 3], xyz[vv * 3 + 1], xyz[vv * 3 + 2], nn);
                    }
                    g.Idx.Add(ini);
                    g.Idx.Add(ini + 1);
                    g.Idx.Add(ini + 2);
                }
            }
            // Only accepted meshes are counted, so the total never goes above the cap.
            TriangulosTotales += caras.Count;
        }
        // ═══════════════════════════ Escritura glTF ═══════════════════════
        /// <summary>
        /// Escribe el .glb y, aparte, un JSON de resumen: conteos, dimensiones,
        /// luminarias, ambientes y la posición de la cámara.
        /// </summary>
        public ExportResult Export(
            string rutaGlb,
            string rutaDatos,
            Autodesk.Revit.DB.XYZ ojo,
            Autodesk.Revit.DB.XYZ mira,
            System.Collections.Generic.Dictionary<string, object> sitio = null,
            System.Collections.Generic.List<ValueTuple<string, Autodesk.Revit.DB.XYZ, double>> ambientes = null)
        {
            // Horizontal centre of all exported vertices; subtracting it puts the model's X/Z
            // centre at 0.
            float cx = (_minX + _maxX) / 2f;
            float cz = (_minZ + _maxZ) / 2f;
            // minY crudo → suelo a 0 m.
            float minY = _minY;
            // One shared binary buffer holds positions, normals and indices for all groups. Each
            // part gets its own buffer view over a byte range of it.
            MemoryStream binario = new MemoryStream();
            BinaryWriter escritor = new BinaryWriter(binario);
            var vistas = new List<object>();
            var accesos = new List<object>();
            var materiales = new List<object>();
            var porMat = new Dictionary<string, int>();
            var mallasLista = new List<object>();
            var nodos = new List<object>();
            var nodosEscena = new List<int>();
            int seqC = 0;
            int seqN = 0;
            int seqL = 0;

            // Each group with triangles becomes one glTF mesh, node and set of three accessors;
            // empty groups are skipped.
            foreach (MeshGroup g in _grupos.Values)
            {
                if (g.Idx.Count == 0) continue;
                string clave = g.Material.Clave;
                // glTF materials are shared by key, so several groups with the same material point
                // to one material index.
                if (!porMat.TryGetValue(clave, out int imat))
                {
                    imat = materiales.Count;
                    porMat[clave] = imat;
                    // Transparency was capped at 0.95, so alpha is always 0.05 or more.
                    double alpha = 1.0 - g.Material.Transparencia;
                    // roughnessFactor en [0,1], con un mínimo de 0.18.
                    double rough = Math.Max(0.18, Math.Min(1.0, 1.0 - g.Material.Suavidad / 100.0));
                    var material = new Dictionary<string, object>
                    {
                        [Resources.Messages.wi()] = g.Material.Nombre.Length > 0 ? g.Material.Nombre : Resources.Messages.wJ() + imat.ToString(),
                        [Resources.Messages.wj()] = new Dictionary<string, object>
                        {
                            [Resources.Messages.wH()] = new[] { SrgbALineal(g.Material.Red), SrgbALineal(g.Material.Green), SrgbALineal(g.Material.Blue), Math.Round(alpha, 3) },
                            [Resources.Messages.wh()] = 0.0,
                            [Resources.Messages.wI()] = Math.Round(rough, 3)
                        },
                        [Resources.Messages.wK()] = true
                    };
                    // Materials with alpha below 0.99 get one more entry; opaque materials leave
                    // it out.
                    if (alpha < 0.99) material[Resources.Messages.wk()] = Resources.Messages.wL();
                    materiales.Add(material);
                }

                int nv = g.Pos.Count / 3;
                // Every item written is a 4-byte float or uint, so all view offsets stay 4-byte
                // aligned.
                long offPos = binario.Position;
                float hminX = float.MaxValue, hminY = float.MaxValue, hminZ = float.MaxValue;
                float hmaxX = float.MinValue, hmaxY = float.MinValue, hmaxZ = float.MinValue;
                for (int v = 0; v < nv; v++)
                {
                    // Moves the model so its horizontal centre is at 0 and its lowest point is at
                    // height 0.
                    float x = g.Pos[v * 3] - cx;
                    float y = g.Pos[v * 3 + 1] - minY;
                    float z = g.Pos[v * 3 + 2] - cz;
                    escritor.Write(x); escritor.Write(y); escritor.Write(z);
                    if (x < hminX) hminX = x;
                    if (x > hmaxX) hmaxX = x;
                    if (y < hminY) hminY = y;
                    if (y > hmaxY) hmaxY = y;
                    if (z < hminZ) hminZ = z;
                    if (z > hmaxZ) hmaxZ = z;
                }
                int posVista = vistas.Count;
                vistas.Add(new Dictionary<string, object>
                {
                    [Resources.Messages.wl()] = 0,
                    [Resources.Messages.wM()] = offPos,
                    [Resources.Messages.wm()] = binario.Position - offPos,
                    [Resources.Messages.wN()] = 34962
                });
                // The accessor holds the min and max of the coordinates actually written, which
                // the glTF standard requires for position data.
                int posAcceso = accesos.Count;
                accesos.Add(new Dictionary<string, object>
                {
                    [Resources.Messages.wn()] = posVista,
                    [Resources.Messages.wO()] = 5126,
                    [Resources.Messages.wo()] = nv,
                    [Resources.Messages.wP()] = Resources.Messages.wp(),
                    [Resources.Messages.wQ()] = new[] { hminX, hminY, hminZ },
                    [Resources.Messages.wq()] = new[] { hmaxX, hmaxY, hmaxZ }
                });

                long offNor = binario.Position;
                // Normals are written as they are; unlike positions, they need no shift.
                foreach (float f in g.Normals) escritor.Write(f);
                int norVista = vistas.Count;
                vistas.Add(new Dictionary<string, object>
                {
                    [Resources.Messages.wl()] = 0,
                    [Resources.Messages.wM()] = offNor,
                    [Resources.Messages.wm()] = binario.Position - offNor,
                    [Resources.Messages.wN()] = 34962
                });
                int norAcceso = accesos.Count;
                accesos.Add(new Dictionary<string, object>
                {
                    [Resources.Messages.wn()] = norVista,
                    [Resources.Messages.wO()] = 5126,
                    [Resources.Messages.wo()] = nv,
                    [Resources.Messages.wP()] = Resources.Messages.wp()
                });

                long offIdx = binario.Position;
                // Indices are written as 32-bit unsigned values, so a group can hold more than
                // 65,535 vertices.
                foreach (uint id in g.Idx) escritor.Write(id);
                int idxVista = vistas.Count;
                vistas.Add(new Dictionary<string, object>
                {
                    [Resources.Messages.wl()] = 0,
                    [Resources.Messages.wM()] = offIdx,
                    [Resources.Messages.wm()] = binario.Position - offIdx,
                    [Resources.Messages.wN()] = 34963
                });
                int idxAcceso = accesos.Count;
                accesos.Add(new Dictionary<string, object>
                {
                    [Resources.Messages.wn()] = idxVista,
                    [Resources.Messages.wO()] = 5125,
                    [Resources.Messages.wo()] = g.Idx.Count,
                    [Resources.Messages.wP()] = Resources.Messages.wR()
                });
                int nmalla;
                {
                    string nomMalla;
                    if (!g.Luminaria)
                    {
                        if (g.Colision)
                        {
                            // Terrain and non-terrain collision meshes share one counter, so their
                            // numbers together form a single sequence.
                            nomMalla = (g.Terreno ? Resources.Messages.ws() : Resources.Messages.wS()) + ((seqC++).ToString());
                        }
                        else
                        {
                            nomMalla = Resources.Messages.wr() + ((seqN++).ToString());
                        }
                    }
                    else
                    {
                        nomMalla = Resources.Messages.wT() + ((seqL++).ToString());
                    }
                    nmalla = mallasLista.Count;
                    mallasLista.Add(new Dictionary<string, object>
                    {
                        [Resources.Messages.wi()] = nomMalla,
                        [Resources.Messages.wt()] = new[]
                        {
                            new Dictionary<string, object>
                            {
                                [Resources.Messages.wU()] = new Dictionary<string, object>
                                {
                                    [Resources.Messages.wu()] = posAcceso,
                                    [Resources.Messages.wV()] = norAcceso
                                },
                                [Resources.Messages.wv()] = idxAcceso,
                                [Resources.Messages.wW()] = imat,
                                [Resources.Messages.ww()] = 4
                            }
                        }
                    });
                    // Each node is a root of the single scene and references its mesh by index,
                    // with no transform.
                    nodosEscena.Add(nodos.Count);
                    nodos.Add(new Dictionary<string, object>
                    {
                        [Resources.Messages.wi()] = nomMalla,
                        [Resources.Messages.wX()] = nmalla
                    });
                }
            }

            escritor.Flush();
            // Pads the binary chunk to a multiple of 4 bytes with zeros, as the binary glTF format
            // requires.
            while (binario.Length % 4 != 0)
            {
                binario.WriteByte(0);
            }
            byte[] bytes = binario.ToArray();
            Dictionary<string, object> json = new Dictionary<string, object>
            {
                [Resources.Messages.wx()] = new Dictionary<string, object>
                {
                    [Resources.Messages.wY()] = Resources.Messages.wy(),
                    [Resources.Messages.wZ()] = Resources.Messages.wz()
                },
                [Resources.Messages.XA()] = 0,
                [Resources.Messages.Xa()] = new[]
                {
                    new Dictionary<string, object>
                    {
                        [Resources.Messages.wi()] = Resources.Messages.XB(),
                        [Resources.Messages.Xb()] = nodosEscena
                    }
                },
                [Resources.Messages.Xb()] = nodos,
                [Resources.Messages.XC()] = mallasLista,
                [Resources.Messages.Xc()] = materiales,
                [Resources.Messages.XD()] = accesos,
                [Resources.Messages.Xd()] = vistas,
                [Resources.Messages.XE()] = new[] { new Dictionary<string, object> { [Resources.Messages.wm()] = (object)bytes.Length } }
            };
            // The serialized JSON holds all scenes, nodes, meshes, materials, accessors and views.
            // The one buffer declares the padded binary length.
            string texto = JsonSerializer.Serialize(json);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(texto);
            // Padding to a multiple of 4: JSON of 1,001 bytes gives relleno 3 and chunkJson 1,004.
            int relleno = (4 - jsonBytes.Length % 4) % 4;
            int chunkJson = jsonBytes.Length + relleno;
            // Total file length: 12-byte file header, 8-byte JSON chunk header, padded JSON,
            // 8-byte binary chunk header, and the binary data.
            int total = 12 + 8 + chunkJson + 8 + bytes.Length;
            var temporal = rutaGlb + Resources.Messages.Xe();
            using (var flujo = new FileStream(temporal, FileMode.Create, FileAccess.Write))
            using (var archivoGlb = new BinaryWriter(flujo))
            {
                // Standard binary glTF file header: magic, version 2, and total length. Each chunk
                // then starts with its length and type.
                archivoGlb.Write(0x46546C67u);
                archivoGlb.Write(2u);
                archivoGlb.Write(total);
                archivoGlb.Write(chunkJson);
                archivoGlb.Write(0x4E4F534Au);
                archivoGlb.Write(jsonBytes);
                for (int i = 0; i < relleno; i++)
                {
                    // The JSON chunk is padded with spaces, not zeros, so it stays valid JSON
                    // text.
                    archivoGlb.Write((byte)' ');
                }
                archivoGlb.Write(bytes.Length);
                archivoGlb.Write(0x004E4942u);
                archivoGlb.Write(bytes);
            }
            // The target is replaced only after the temporary file has been fully written and
            // closed.
            File.Copy(temporal, rutaGlb, true);
            File.Delete(temporal);

            // Resumen: conteos y dimensiones en metros del modelo exportado.
            var resumen = new Dictionary<string, object>
            {
                [Resources.Messages.XF()] = TriangulosTotales,
                [Resources.Messages.Xf()] = Recortado,
                [Resources.Messages.Gm()] = Math.Round(_maxX - _minX, 2),
                [Resources.Messages.GP()] = Math.Round(_maxY - _minY, 2),
                [Resources.Messages.XG()] = Math.Round(_maxZ - _minZ, 2),
                [Resources.Messages.HA()] = null
            };
            // The timestamp format string comes from resources.
            resumen[Resources.Messages.Xg()] = DateTime.Now.ToString(Resources.Messages.XH());
            resumen[Resources.Messages.Xh()] = sitio;
            // Exported height of Revit elevation 0. Example: first point at 3.0 m and lowest point
            // at 0.5 m give _oy = 3.0 and minY = −2.5, so 0 − 3.0 + 2.5 = −0.5.
            resumen[Resources.Messages.XI()] = _hayOrigen ? Math.Round(0.0 - _oy - minY, 3) : 0.0; // cota 0 de Revit en el modelo exportado
            resumen[Resources.Messages.js()] = (_hayOrigen && _topoMin < double.MaxValue ? (object)Math.Round(_topoMin - _oy - minY, 3) : null); // cota más baja del terreno

            var luzLista = new List<object>();
            if (_hayOrigen)
            {
                foreach (double[] l in _luces)
                {
                    // Lights were stored in absolute metres, so they get the same origin shift,
                    // centring and floor offset as the vertices.
                    double xx = l[0] - _ox - cx, yy = l[1] - _oy - minY, zz = l[2] - _oz - cz;
                    luzLista.Add(new[] { Math.Round(xx, 2), Math.Round(yy, 2), Math.Round(zz, 2) });
                }
            }
            resumen[Resources.Messages.Xi()] = luzLista;

            var ambLista = new List<object>();
            if (_hayOrigen && ambientes != null)
            {
                foreach (ValueTuple<string, XYZ, double> amb in ambientes)
                {
                    string nom = amb.Item1;
                    XYZ xyz = amb.Item2;
                    double arg = amb.Item3;
                    // Room points come in Revit feet and axes and are converted like vertices
                    // before the same shift.
                    double xx = xyz.X * SceneExporter.Pie - _ox - cx, yy = xyz.Z * SceneExporter.Pie - _oy - minY, zz = -xyz.Y * SceneExporter.Pie - _oz - cz;
                    // Rooms more than 1 m outside the model's horizontal extent are dropped;
                    // height is not checked.
                    if (xx < _minX - cx - 1 || xx > _maxX - cx + 1 || zz < _minZ - cz - 1 || zz > _maxZ - cz + 1) continue;
                    ambLista.Add(new Dictionary<string, object>
                    {
                        [Resources.Messages.iI()] = nom,
                        [Resources.Messages.XJ()] = arg,
                        [Resources.Messages.JR()] = Math.Round(xx, 3),
                        [Resources.Messages.uk()] = Math.Round(yy, 3),
                        [Resources.Messages.Xj()] = Math.Round(zz, 3)
                    });
                }
            }
            resumen[Resources.Messages.XK()] = ambLista;

            if (ojo != null && mira != null && _hayOrigen)
            {
                // Cámara: solo si cae dentro de la caja del modelo (con 2 m de margen).
                double ex = ojo.X * Pie - _ox - cx, ey = ojo.Z * Pie - _oy - minY, ez = -ojo.Y * Pie - _oz - cz;
                // Only the horizontal components of the view direction are used, mapped to X and Z
                // like positions and left unnormalised. The direction is not scaled by Pie because
                // it is not a length.
                double fdx = mira.X, fdy = -mira.Y;
                // Uses a 2 m horizontal margin. If the eye is outside it, the camera entry stays
                // null as set in the summary initialiser.
                if (ex > _minX - cx - 2 && ex < _maxX - cx + 2 && ez > _minZ - cz - 2 && ez < _maxZ - cz + 2)
                {
                    resumen[Resources.Messages.HA()] = new Dictionary<string, object>
                    {
                        [Resources.Messages.JR()] = Math.Round(ex, 3),
                        [Resources.Messages.uk()] = Math.Round(ey, 3),
                        [Resources.Messages.Xj()] = Math.Round(ez, 3),
                        [Resources.Messages.Xk()] = Math.Round(fdx, 4),
                        [Resources.Messages.XL()] = Math.Round(fdy, 4)
                    };
                }
            }
            // The summary overwrites the file at rutaDatos directly, without a temporary file.
            File.WriteAllText(rutaDatos, JsonSerializer.Serialize(resumen));
            return new ExportResult
            {
                Triangulos = TriangulosTotales,
                Mallas = mallasLista.Count,
                Materiales = materiales.Count,
                Recortado = Recortado,
                Ruta = rutaGlb,
                Origen = _hayOrigen ? new[] { _ox + cx, _oy + minY, _oz + cz } : null
            };
        }

        /// <summary>
        /// Standard sRGB-to-linear conversion, because glTF colour factors are linear. Example: 185
        /// gives 0.7255, then ((0.7255 + 0.055) / 1.055)^2.4 ≈ 0.4852. Channel 10 falls in the
        /// linear part: 0.0392 / 12.92 ≈ 0.003.
        /// </summary>
        private static double SrgbALineal(byte c)
        {
            double n = c / 255.0;
            return Math.Round(n <= 0.04045 ? n / 12.92 : Math.Pow((n + 0.055) / 1.055, 2.4), 4);
        }
        // Origen: primer punto exportado (metros, Y arriba).
        private bool _hayOrigen;
        /// <summary>
        /// Absolute metres of the first exported point; they stay 0 while _hayOrigen is false.
        /// </summary>
        private double _ox;
        private double _oy;
        private double _oz;
        /// <summary>
        /// Bounds start at the opposite extremes, so the first vertex sets them both.
        /// </summary>
        private float _minX = float.MaxValue, _minY = float.MaxValue, _minZ = float.MaxValue;
        private float _maxX = float.MinValue, _maxY = float.MinValue, _maxZ = float.MinValue;
    }
}
