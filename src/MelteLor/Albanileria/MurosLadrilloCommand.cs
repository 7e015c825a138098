/*
 * Computes a brick layout for each selected wall and then places it. For each wall, a WallLayout
 * is built by projecting the wall's exterior face onto a flat plane of distance along the wall and
 * height. Straight walls use distance along the location line, and arcs use arc length on the
 * radius of the brick axis. The face regions go to AparejoSolver, and later one transaction
 * replays every layout through BrickWriter as DirectShape elements. The form's 2D preview calls
 * the same settings reader and layout builder, so preview and placement follow one path. Each
 * placed shape is tagged with the application id and its wall's UniqueId, which drives deletion on
 * rerun and the 3D view's section box, and its instance comment drives the schedule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Albanileria
{
    /// <summary>
    /// Muros de ladrillo: reparte ladrillo visto, hilada a hilada, sobre la cara de cada
    /// muro seleccionado y coloca cada pieza como geometría directa.
    ///
    /// No cambia el tipo de muro, ni mueve su línea, ni altera sus parámetros. Las piezas
    /// llevan el muro como dueño, así que volver a ejecutar la función sobre el mismo muro
    /// borra las anteriores y las rehace.
    ///
    /// El aparejo puede ser cabeza o tizón, o elegirse solo según el grueso del núcleo del
    /// muro. Los muros curvos se reparten a lo largo del arco. Opcionalmente se crean una
    /// tabla de planificación y una vista 3D en la que los muros quedan ocultos.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MurosLadrilloCommand : ComandoSeguro
    {
        /// <summary>
        /// Several of these names are also lookup keys. The schedule, view and material are found
        /// again by exact name on later runs, so renaming one makes the next run create a fresh
        /// element instead of reusing the old one.
        /// </summary>
        public const string Titulo = "Muros de ladrillo";
        /// <summary>
        /// Stamped on every placed DirectShape. BrickWriter.Editar uses it to find a wall's earlier
        /// pieces, and VistaDeLadrillos uses it to collect pieces for the section box.
        /// </summary>
        public const string ApplicationId = "MelteLor.LadrilloMuro";
        public const string NombreMaterial = "Ladrillo de muro (MelteLor)";
        public const string NombreTabla = "MelteLor - Ladrillos de muro";
        public const string NombreVista = "MelteLor - Ladrillos";
        /// <summary>
        /// Every piece's comment and type name start with this text, and the schedule keeps only
        /// rows whose hidden comment field begins with it.
        /// </summary>
        public const string Prefijo = "Ladrillo de muro";

        /// <summary>
        /// Muros que se dibujan en la vista previa.
        /// </summary>
        private const int MurosEnVista = 3;

        /// <summary>
        /// Presets in centimetres, given as length, width, height. Their order is the order of the
        /// form's first drop-down, and the extra "A medida" entry appended after them has index
        /// Ladrillos.Length, which is how Leer(Formulario) tells a preset from a custom size.
        /// </summary>
        private static readonly BrickSpec[] Ladrillos =
        {
            new BrickSpec("Tabicón", 24, 13, 9),
            new BrickSpec("Estándar", 23, 12, 9),
            new BrickSpec("Cerámico", 39, 14, 19),
        };

        /// <summary>
        /// Preview fill for whole pieces, fill for cut pieces, and the outline colour shared by
        /// both.
        /// </summary>
        private static readonly System.Windows.Media.Color ColorEntero = System.Windows.Media.Color.FromRgb(184, 92, 56);
        private static readonly System.Windows.Media.Color ColorCortado = System.Windows.Media.Color.FromRgb(242, 166, 94);
        private static readonly System.Windows.Media.Color ColorJunta = System.Windows.Media.Color.FromRgb(42, 47, 54);

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check runs before anything touches the document; a refusal ends the
            // command as Cancelled rather than Failed.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;

            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>
        /// Public entry that takes a UIApplication directly, so it can also be driven without
        /// ExternalCommandData. All document work happens here, in the order select, ask, lay out,
        /// place.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null)
            {
                message = "Abre un proyecto para usar esta función.";
                return Result.Failed;
            }

            var doc = uidoc.Document;
            if (doc.IsFamilyDocument)
            {
                message = "Los ladrillos se colocan en un proyecto, no en una familia.";
                return Result.Failed;
            }

            List<Wall> muros;
            try
            {
                // Only Wall instances survive the OfType filter. Pressing Escape during selection
                // surfaces as OperationCanceledException and becomes Cancelled, never an error.
                muros = Seleccion.Elementos(uidoc, "Selecciona los muros a los que aplicará el ladrillo visto. Se repartirán línea por línea, mostrando las verticales en aparejo cabeza o en tizón.", BuiltInCategory.OST_Walls)
                    .OfType<Wall>()
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (muros.Count == 0)
            {
                Aviso.Mostrar(Titulo, "Hay que elegir al menos un muro.");
                return Result.Cancelled;
            }

            var form = new Formulario(Titulo,
                "Al terminar hay que volver a ejecutar la función." +
                Formulario.Pluralize(muros.Count, "muro", "muros") +
                " seleccionado(s). Se cerrará este aviso.");
            form.BotonAceptar = "Colocar";
            form.Seccion("Ladrillo");
            // Index 0 is the first preset and the last index is the custom size. The dimension
            // fields below are tied to that last index through Ladrillos.Length.
            form.Opcion("Ladrillo", "Dimensiones ya acabadas", Ladrillos.Select(c => c.Nombre).Concat(new[] { "A medida" }).ToArray(), 0, true);
            form.Numero("Largo", "cm", 24, "hasta 200");
            form.Numero("Ancho", "cm", 13, "hasta 60");
            form.Numero("Alto", "cm", 9, "hasta 100");
            foreach (var control in new[] { "Largo", "Ancho", "Alto" })
                form.MostrarSi(control, "Ladrillo", Ladrillos.Length);
            form.Seccion("Disposición");
            // Option index 0 lets core thickness decide the bond, 1 forces tizón and 2 forces
            // cabeza; Leer(Document, …) reads these same indices in its switch.
            form.Opcion("Ladrillo visto", "La traba, por defecto", new[] { "Automático – tizón o cabeza", "Siempre a tizón – ladrillo por la cara larga", "Siempre cabeza – ladrillo por la cara corta" }, 0, true);
            form.Numero("Junta entre hiladas", "cm", 1.5, "As de diario son ≈1,2 cm");
            form.Numero("Junta entre piezas", "cm", 1.5, "As de diario son ≈1,2 cm");
            // Read back in Leer(Formulario): index 1 becomes a Traba of 1/3, and anything else
            // (index 0 and index 2, Medio) becomes 0.5 before it reaches the solver.
            form.Opcion("Medio ladrillo", "Así se ajusta a lo que mide el muro", new[] { "Lo que pida el hueco – a platina no se entra", "Un tercio", "Medio" }, 0, true);
            form.Nota("Colocar el ladrillo elige solo el tipo de muro y ordena sus capas de fábrica: ladrillo a un lado y mortero y tabicón detrás. Un engrosamiento por debajo de lo que mide el ladrillo se avisa en el informe.");
            form.Seccion("Revisión");
            form.SiNo("Crear la vista 3D de los ladrillos", "Vista «" + NombreVista + "»: los muros revestidos quedan ocultos y la caja de sección se ajusta a los ladrillos.", true);
            form.SiNo("Actualizar la tabla de ladrillos de muro", "Una fila por cada muro: metros, número de ladrillos y mortero.", true);
            // The preview callback re-reads the current form values every time it runs, so it
            // always reflects what is on screen, and it lays out only the first MurosEnVista
            // walls.
            form.Vista2D(f => DibujarVista(doc, muros, f), "Se prueba con dos o tres muros suyos antes de dar a colocar.");

            if (!form.Mostrar(app)) return Result.Cancelled;

            // On invalid dimensions or joints this returns null and puts the message in the out
            // parameter, which is then shown instead of the layout.
            var opciones = Leer(form, out string ladrillo);
            if (opciones == null)
            {
                Aviso.Mostrar(Titulo, ladrillo);
                return Result.Cancelled;
            }
            var lad = opciones.Ladrillo;
            var juntaCm = opciones.JuntaHCm;
            var juntaVCm = opciones.JuntaVCm;

            // El reparto de cada muro se calcula antes de abrir la transacción: así
            // un muro que no admite el reparto se descarta con su motivo, y el resto
            // se colocan todos de una vez.
            var historial = new List<string>();
            var planos = new List<WallLayout>();
            // One bad wall does not abort the rest: an exception from its layout is recorded
            // against its element id and the loop continues. A null layout means Leer has already
            // logged the reason, except for a zero-length line, which it skips without any entry.
            foreach (var muro in muros)
            {
                try
                {
                    var plano = Leer(doc, muro, opciones, historial);
                    if (plano != null) planos.Add(plano);
                }
                catch (Exception e)
                {
                    historial.Add(string.Format("Muro {0}: {1}", muro.Id.Value, e.Message));
                }
            }

            // When no wall produced a layout the command stops before opening a transaction, so
            // the document is left unchanged.
            if (planos.Count == 0)
            {
                Informe.Mostrar(Titulo, "Ningún muro admite ladrillo.", historial);
                return Result.Cancelled;
            }

            var con = new LayoutTotals();
            View3D vista = null;
            // Timing covers only the transaction, meaning placement, schedule and view, not the
            // selection or the form.
            var cronometro = Stopwatch.StartNew();

            using (var t = new Transaction(doc, Titulo))
            {
                t.Start();
                // The SinAvisos preprocessor is set on this transaction only, so it sees every
                // failure raised while bricks, schedule and view are created, and nothing after
                // the commit.
                var opcionesFallo = t.GetFailureHandlingOptions();
                opcionesFallo.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(opcionesFallo);

                // One writer serves every wall, so the brick material is looked up or created once
                // and DirectShape types are cached across all walls of the run.
                var editor = new BrickWriter(doc, lad);

                foreach (var plano in planos)
                {
                    // A wall that throws during placement is logged and skipped, and the
                    // transaction still commits whatever else was placed.
                    try { editor.Editar(plano, con); }
                    catch (Exception e) { historial.Add(string.Format("Muro {0}: {1}", plano.Muro.Id.Value, e.Message)); }
                }

                // Tabla y vista modifican el documento y solo funcionan con una
                // transacción abierta, de ahí que vayan dentro.
                if (form.LeerSiNo("Actualizar la tabla de ladrillos de muro"))
                {
                    // TablaCreada is also true when a schedule with that name already existed,
                    // because TablaDeMuros returns true without touching it.
                    try { con.TablaCreada = TablaDeMuros(doc); }
                    catch (Exception e) { historial.Add("Tabla: " + e.Message); }
                }
                // The answer to this checkbox is what decides whether the 3D brick view is created
                // or refreshed.
                if (form.LeerSiNo("Crear la vista 3D de los ladrillos"))
                {
                    // Only the walls that produced a layout are hidden in the view; rejected walls
                    // stay visible.
                    try { vista = VistaDeLadrillos(doc, planos.Select(p => p.Muro.Id).ToList()); }
                    catch (Exception e) { historial.Add("Vista: " + e.Message); }
                }

                t.Commit();
            }
            cronometro.Stop();

            // La vista se abre con la transacción ya confirmada.
            if (vista != null)
            {
                try
                {
                    // In test mode the active view is not switched, but con.Vista is still set and
                    // any already open view of it is zoomed to fit.
                    if (!ModoPrueba.Activo) uidoc.ActiveView = vista;
                    con.Vista = true;
                    foreach (var abierta in uidoc.GetOpenUIViews())
                        if (abierta.ViewId == vista.Id) abierta.ZoomToFit();
                }
                catch { }
            }

            // The report always uses Spanish number formatting, with comma decimals and dot
            // thousands, whatever the machine's culture.
            var cultura = System.Globalization.CultureInfo.GetCultureInfo("es-ES");
            // AreaNeta is in Revit internal square feet; 1 ft² = 0.09290304 m², so 100 ft² reports
            // as 9.3 m².
            var m2 = con.AreaNeta * 0.09290304;
            var ladrillos_ = con.Enteros + con.Cortados;
            var cab = string.Format("{0} · {1} × {2} × {3} cm", lad.Nombre, lad.Largo, lad.Ancho, lad.Alto);
            // Each per-m² figure is added only when the area is positive, which avoids dividing by
            // zero. For example, 600 bricks over 12 m² prints "→ 50,0 por m²".
            var informe =
                string.Format("{0} muro(s) rematados · {1} m²  ·  {2} s", con.Muros, m2.ToString("F1", cultura), cronometro.Elapsed.TotalSeconds.ToString("F2", cultura)) +
                "\nDespiece completo: " + cab + "\n" +
                ladrillos_.ToString("N0", cultura) + " ladrillos – " + con.Enteros.ToString("N0", cultura) + " enteros y " + con.Cortados.ToString("N0", cultura) + " cortados per cent do despece " +
                (m2 > 0 ? " → " + (ladrillos_ / m2).ToString("F1", cultura) + " por m²" : "") + "\n" +
                con.EquivalenteEnteros.ToString("N0", cultura) +
                (m2 > 0 ? " → " + (con.EquivalenteEnteros / m2).ToString("F1", cultura) + " por m²" : "") + "\n" +
                // El mortero es el área neta que no cubren las piezas, por la profundidad del ladrillo.
                (con.Mortero * 0.0283168466).ToString("F2", cultura) + " m³ mortero" +
                (m2 > 0 ? " → " + (con.Mortero * 0.0283168466 / m2 * 1000).ToString("F0", cultura) + " l por m²" : "") + "\n" +
                "Aparejo: " + string.Join(" y ", con.Aparejos.Distinct()) + " · " + juntaCm.ToString("F1", cultura) + " / " + juntaVCm.ToString("F1", cultura) + " cm\n" +
                (con.TablaCreada ? "Tabla: mismos metros que los que reservan los muros duran para el despiece inteligente" : "") +
                (vista != null ? " · vista: " + NombreVista : "") +
                "\n\n" + "¿No has visto nada en el modelo? Esta función actúa en la vista activa: si estabas en una planta o en una alzada, gira la vista a 3D o abre la vista «" + NombreVista + "» que se ha creado y el ladrillo visto aparecerá encima de los muros.";
            Informe.Mostrar(Titulo, informe, historial);
            return Result.Succeeded;
        }

        // ---------- opciones ---------------------------------------------------

        private static WallSettings Leer(Formulario form, out string error)
        {
            // The limits are checked on the centimetre values before conversion: length and width
            // at least 5 cm, height at least 3 cm, joints from 0 to 5 cm inclusive.
            error = "";
            int i = form.LeerOpcion("Ladrillo");
            // Any index at or past the end of the presets means the custom size, built from the
            // three number fields. A preset ignores those fields even if they were edited.
            var lad = i < Ladrillos.Length
                ? Ladrillos[i]
                : new BrickSpec("A medida", form.LeerNumero("Largo"), form.LeerNumero("Ancho"), form.LeerNumero("Alto"));
            if (lad.Largo < 5 || lad.Ancho < 5 || lad.Alto < 3)
            {
                error = "Las dimensiones son demasiado pequeñas.";
                return null;
            }
            var juntaH = form.LeerNumero("Junta entre hiladas");
            var juntaV = form.LeerNumero("Junta entre piezas");
            if (juntaH < 0 || juntaV < 0 || juntaH > 5 || juntaV > 5)
            {
                error = "Las juntas no pueden pasar de 5 cm.";
                return null;
            }
            // Joints are kept twice. The converted values feed the solver, and the raw centimetre
            // values are used only for report and preview text.
            return new WallSettings
            {
                Ladrillo = lad,
                Aparejo = form.LeerOpcion("Ladrillo visto"),
                JuntaH = Unidades.Cm(juntaH),
                JuntaV = Unidades.Cm(juntaV),
                JuntaHCm = juntaH,
                JuntaVCm = juntaV,
                Traba = form.LeerOpcion("Medio ladrillo") switch { 1 => 1.0 / 3, _ => 0.5 },
            };
        }

        // ---------- reparto ----------------------------------------------------

        /// <summary>El reparto de un muro, orientado: Origin en el arranque de su eje, AxisX a lo largo del muro y AxisY según su normal en planta.</summary>
        private sealed class WallLayout
        {
            /// <summary>
            /// The wall the pieces will belong to; its UniqueId becomes every piece's
            /// ApplicationDataId.
            /// </summary>
            public Wall Muro;
            /// <summary>
            /// For straight walls: the location line's start point with Z forced to 0, so piece
            /// heights come straight from face Z values. Curved layouts leave these three at their
            /// defaults.
            /// </summary>
            public XYZ Origin = XYZ.Zero;
            public XYZ AxisX = XYZ.BasisX;
            public XYZ AxisY = XYZ.BasisY;
            /// <summary>Distancia, según la normal, del eje del ladrillo al origen.</summary>
            public double CenterOffset;
            /// <summary>
            /// Brick dimension across the wall thickness: the brick length in cabeza bond and its
            /// width in tizón.
            /// </summary>
            public double Profundidad;
            /// <summary>
            /// Nominal visible length of a whole brick on the face; the brick width in cabeza and
            /// its length in tizón.
            /// </summary>
            public double LargoCara;
            public double Alto;
            public bool Cabeza;
            /// <summary>
            /// Pieces and net area returned by AparejoSolver, with coordinates in the same along/up
            /// plane as the face projection.
            /// </summary>
            public ResultadoAparejo Reparto;

            /// <summary>En un muro curvo la hilada sigue el arco de centro <see cref="Centro"/> y radio <see cref="Radio"/>, que arranca en el ángulo <see cref="Theta0"/> y gira en <see cref="Sentido"/>. En uno recto <see cref="Centro"/> queda a null y el reparto usa Origin, AxisX y AxisY.</summary>
            public XYZ Centro;
            public double Radio, Theta0, Sentido;
            public bool Curvo => Centro != null;
            /// <summary>
            /// Converts an arc length s on the brick-axis radius back to a plan point: the angle
            /// moves from Theta0 by Sentido·s/Radio. With Radio 10 ft, s = 15.708 ft is a quarter
            /// turn. Z is always 0; callers add the height.
            /// </summary>
            public XYZ PointAtLength(double s) => new XYZ(
                Centro.X + Radio * Math.Cos(Theta0 + Sentido * s / Radio),
                Centro.Y + Radio * Math.Sin(Theta0 + Sentido * s / Radio), 0);
        }

        // ---------- dibujo -----------------------------------------------------

        /// <summary>
        /// El reparto de los primeros muros, en alzado y uno debajo de otro. El aparejo se ve
        /// en la propia forma de las piezas, de modo que aquí no hacen falta flechas ni ejes.
        /// </summary>
        private static (Visor2DEscena, string) DibujarVista(Document doc, List<Wall> wd, Formulario form)
        {
            // Invalid settings return an empty scene, with the validation message used as the
            // preview's status text.
            var opciones = Leer(form, out string error);
            if (opciones == null) return (new Visor2DEscena(), error);

            var avisos = new List<string>();
            var escena = new Visor2DEscena { Titulo = string.Format("{0} · {1} × {2} × {3} cm · juntas {4} / {5} cm — por centímetros", opciones.Ladrillo.Nombre, opciones.Ladrillo.Largo, opciones.Ladrillo.Ancho, opciones.Ladrillo.Alto, opciones.JuntaHCm, opciones.JuntaVCm) };
            int enteros = 0, cortados = 0, done = 0;
            double y0 = 0;
            // Walls past MurosEnVista are never laid out here, so a large selection previews
            // quickly.
            foreach (var muro in wd.Take(MurosEnVista))
            {
                // Una pared rara no debe dejar a las demás sin dibujar.
                WallLayout plano;
                try { plano = Leer(doc, muro, opciones, avisos); }
                catch (Exception e) { avisos.Add(string.Format("Muro {0}: {1}", muro.Id.Value, e.Message)); continue; }
                // Rejected walls and walls with no pieces are skipped without advancing y0, so the
                // walls that are drawn stack with no gaps.
                if (plano is null || plano.Reparto.Piezas.Count == 0) continue;
                var piezas = plano.Reparto.Piezas;
                // Internal feet to metres, so the preview is drawn in metres: 1 ft = 0.3048 m.
                const double piesAMetros = 0.3048;
                // The lowest along and up values over every piece's polygon become the wall's
                // local origin, so each elevation starts at x = 0 whatever the wall's position in
                // the model.
                double s0 = piezas.Min(p => p.Poligono.Min(v => v.Along)), z0 = piezas.Min(p => p.Poligono.Min(v => v.Up));
                double h = (piezas.Max(p => p.Poligono.Max(v => v.Up)) - z0) * piesAMetros;
                double w = (piezas.Max(p => p.Poligono.Max(v => v.Along)) - s0) * piesAMetros;
                // Walls stack downward: each elevation sits with its top at y0 and the next y0 is
                // 0.8 m below this one's bottom. For example, 3 m and 2.5 m walls occupy 0 to −3
                // and −3.8 to −6.3.
                double oy = y0 - h;
                var vista = new Func<Point2D, System.Windows.Point>(p => new System.Windows.Point((p.Along - s0) * piesAMetros, (p.Up - z0) * piesAMetros + oy));
                foreach (var pieza in piezas)
                {
                    escena.Poligonos.Add(new Visor2DPoligono
                    {
                        Puntos = pieza.Poligono.Select(vista).ToList(),
                        Relleno = pieza.Entero ? ColorEntero : ColorCortado,
                        Borde = ColorJunta,
                        Grosor = 0.5,
                    });
                    if (pieza.Entero) enteros++; else cortados++;
                }
                // The caption sits 0.25 below the elevation's bottom edge and is centred on its
                // width.
                escena.Textos.Add(new Visor2DTexto
                {
                    Posicion = new System.Windows.Point(w / 2, oy - 0.25),
                    Texto = string.Format("Muro {0} · {1}", muro.Id.Value, plano.Cabeza ? "cabeza" : "tizón"),
                    Color = System.Windows.Media.Color.FromRgb(140, 152, 166),
                });
                y0 = oy - 0.8;
                done++;
            }
            // Counts cover only the drawn walls. The "of" note appears whenever fewer walls were
            // drawn than selected, including walls never tried because of the MurosEnVista limit,
            // and only the first warning is shown.
            string res = string.Format("{0} enteros + {1} cortados", enteros, cortados)
                + (wd.Count > done ? string.Format(" · {0} de {1} admitieron un reparto suyo", done, wd.Count) : "")
                + (avisos.Count > 0 ? Environment.NewLine + avisos[0] : "");
            return (escena, res);
        }

        /// <summary>
        /// Reparto de un muro recto. La geometría se piensa en la cara del muro: cada punto
        /// se lleva a su distancia a lo largo del eje y a su cota. El eje del ladrillo se sitúa
        /// en el centro del núcleo del muro, medido desde la cara exterior más adelantada.
        /// </summary>
        private static WallLayout Leer(Document doc, Wall wall, WallSettings opciones, List<string> historial)
        {
            // Every history line for this wall starts with this label, so messages from several
            // walls can be told apart in the report.
            string cabeza = string.Format("Muro {0}", wall.Id.Value);

            // Sólo se revisten muros básicos: los muros cortina y los apilados se rechazan.
            if (wall.WallType.Kind != WallKind.Basic)
            {
                historial.Add(cabeza + ": sólo se revisten muros sencillos.");
                return null;
            }

            // Los muros curvos se reparten a lo largo del arco.
            var arco = (wall.Location as LocationCurve)?.Curve as Arc;
            // Arcs are handed to the curved overload before the straight-line check. Any other
            // curve, such as an ellipse or spline, or a non-curve location, is reported for manual
            // handling.
            if (arco != null) return Leer(wall, arco, opciones, historial);

            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line linea))
            {
                historial.Add(cabeza + ": hay que revisarlo a mano.");
                return null;
            }

            var p = linea.GetEndPoint(0);
            var q = linea.GetEndPoint(1);
            var vector = new XYZ(q.X - p.X, q.Y - p.Y, 0);
            // A line shorter than 1e-6 internal units has no usable direction, so the wall is
            // dropped without a history entry.
            if (vector.GetLength() < 1e-6) return null;
            vector = vector.Normalize();

            // Normal del muro en planta, perpendicular a su eje.
            var direccion = wall.Orientation;
            direccion = new XYZ(direccion.X, direccion.Y, 0);
            // Wall.Orientation is flattened to plan and then has its component along the axis
            // removed, so AxisY comes out exactly perpendicular to AxisX even when the reported
            // orientation is slightly off.
            direccion = (direccion - vector.Multiply(direccion.DotProduct(vector))).Normalize();

            var origen = new XYZ(p.X, p.Y, 0);

            // Se mide sólo el núcleo del muro, sin las capas de acabado.
            double desde = 0, grosor = wall.Width;
            var compuesto = wall.WallType.GetCompoundStructure();
            if (compuesto != null && compuesto.LayerCount > 0)
            {
                var capas = compuesto.GetLayers();
                int primero = compuesto.GetFirstCoreLayerIndex(), ultimo = compuesto.GetLastCoreLayerIndex();
                if (primero >= 0 && ultimo >= primero && ultimo < capas.Count)
                {
                    desde = capas.Take(primero).Sum(capa => capa.Width);
                    grosor = capas.Skip(primero).Take(ultimo - primero + 1).Sum(capa => capa.Width);
                }
                if (grosor < 1e-6) grosor = wall.Width;
            }

            // De las caras exteriores paralelas al muro se quedan las más adelantadas según
            // su normal; cada una da una región con su contorno mayor y sus huecos.
            var caras = new List<RegionMuro>();
            double? eje = null;
            // A face counts only when it is planar and its normal is within about 8° of AxisY
            // (|dot| ≥ 0.99). e is the face's distance from Origin measured along AxisY.
            foreach (var referencia in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior))
            {
                if (!(wall.GetGeometryObjectFromReference(referencia) is PlanarFace planar)) continue;
                double orienta = planar.FaceNormal.DotProduct(direccion);
                if (Math.Abs(orienta) < 0.99) continue;
                double e = (planar.Origin - origen).DotProduct(direccion);
                // A face strictly farther out along its own normal becomes the new reference and
                // discards the faces collected so far. Faces within 1e-4 of the reference are kept
                // alongside it, and faces set back from it are skipped.
                if (!eje.HasValue || Math.Sign(orienta) * e > Math.Sign(orienta) * eje.Value + 1e-6) { eje = e; caras.Clear(); }
                else if (Math.Abs(e - eje.Value) > 1e-4) continue;

                var curvasCara = new List<List<Point2D>>();
                foreach (var lazo in planar.GetEdgesAsCurveLoops())
                {
                    var plano = new List<Point2D>();
                    // Each curve is tessellated and its last point dropped, because that point
                    // repeats the next curve's first point. Every 3D point becomes (distance along
                    // AxisX from Origin, absolute Z).
                    foreach (var curva in lazo)
                        foreach (var punto in curva.Tessellate().Take(curva.Tessellate().Count - 1))
                            plano.Add(new Point2D((punto - origen).DotProduct(vector), punto.Z));
                    plano = AparejoSolver.Limpiar(plano);
                    // Loops that collapse below three points after cleaning are discarded before
                    // the outline is chosen.
                    if (plano.Count >= 3) curvasCara.Add(plano);
                }
                if (curvasCara.Count > 0)
                {
                    // The loop with the largest absolute area is taken as the face outline, and
                    // every other loop of the same face becomes a hole such as a door or window.
                    var contorno = curvasCara.OrderByDescending(c => Math.Abs(AparejoSolver.Area(c))).First();
                    var region = new RegionMuro();
                    region.Contorno.AddRange(contorno);
                    foreach (var hueco in curvasCara.Where(c => !ReferenceEquals(c, contorno)))
                        region.Huecos.Add(hueco);
                    caras.Add(region);
                }
            }
            if (caras.Count == 0 || !eje.HasValue)
            {
                historial.Add(cabeza + ": no se reconoce la cara del muro y no se ha tocado.");
                return null;
            }

            // Hacia qué lado mira la cara exterior: la primera cara paralela al muro lo decide.
            double signo = 0;
            // The side is taken from the first parallel exterior face in iteration order,
            // independently of which faces were kept above; if none is found, +1 is assumed.
            foreach (var referencia in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior))
                if (wall.GetGeometryObjectFromReference(referencia) is PlanarFace f && Math.Abs(f.FaceNormal.DotProduct(direccion)) > 0.99)
                { signo = Math.Sign(f.FaceNormal.DotProduct(direccion)); break; }
            if (signo == 0) signo = 1;
            // Steps back from the face into the wall by the finish layers plus half the core. For
            // example, with eje 0.5 ft, signo +1, desde 0.05 ft and grosor 0.8 ft, the result is
            // 0.5 − 0.45 = 0.05 ft from Origin.
            var exterior = eje.Value - signo * (desde + grosor / 2);

            // Medidas del ladrillo: se dan en cm y se trabaja en pies.
            double largo = Unidades.Cm(opciones.Ladrillo.Largo);
            double ancho = Unidades.Cm(opciones.Ladrillo.Ancho);
            double alto = Unidades.Cm(opciones.Ladrillo.Alto);
            // In automatic mode the bond is cabeza when the core is at least 85% of the brick
            // length. With a 24 cm brick the threshold is 20.4 cm, so a 21 cm core gives cabeza
            // and a 15 cm core gives tizón.
            bool cabezaEnPlano = opciones.Aparejo switch { 1 => false, 2 => true, _ => grosor >= largo * 0.85 };
            // Cabeza: el largo va en la profundidad del muro y el ancho queda a la vista.
            // Tizón: el ancho va en la profundidad y el largo queda a la vista.
            double profundidad = cabezaEnPlano ? largo : ancho;
            double largoCara = cabezaEnPlano ? ancho : largo;
            // The check allows 1 cm of slack and only warns; the layout still goes ahead, with
            // bricks projecting beyond the core.
            if (profundidad > grosor + Unidades.Cm(1))
                historial.Add(string.Format("{0}: el ladrillo {1} cm queda más ancho que el muro {2} cm y sobresaldrá por la cara; se avisa, pero hay que elegir otro.", cabeza, Unidades.ACm(profundidad), Unidades.ACm(grosor)));
            // All face regions kept for this wall are solved together. Pieces under 4 cm long or 3
            // cm high are governed by the minimums passed here.
            var reparto = AparejoSolver.Resolver(
                caras,
                new OpcionesAparejo
                {
                    LargoCara = largoCara,
                    Alto = alto,
                    JuntaHorizontal = opciones.JuntaH,
                    JuntaVertical = opciones.JuntaV,
                    Traba = opciones.Traba,
                    LargoMinimo = Unidades.Cm(4),
                    AltoMinimo = Unidades.Cm(3),
                });
            // A wall whose face takes no piece at all is reported and produces no layout, so its
            // existing bricks, if any, are not deleted either.
            if (reparto.Piezas.Count == 0)
            {
                historial.Add(cabeza + ": no cabe ninguna pieza y no se ha tocado.");
                return null;
            }
            return new WallLayout { Muro = wall, Origin = origen, AxisX = vector, AxisY = direccion,
                CenterOffset = exterior, Profundidad = profundidad, LargoCara = largoCara, Alto = alto,
                Cabeza = cabezaEnPlano, Reparto = reparto };
        }

        /// <summary>
        /// Mismo reparto que el recto pero desarrollado a lo largo del arco: cada punto de la
        /// cara se lleva a su ángulo respecto al centro y de ahí a la longitud sobre el radio
        /// del eje del ladrillo, que queda en el centro del núcleo del muro.
        /// </summary>
        private static WallLayout Leer(Wall wall, Arc arco, WallSettings opciones, List<string> historial)
        {
            string cabeza = string.Format("Muro {0}", wall.Id.Value);
            // The centre is flattened to Z 0 so that angles and radii are measured in plan.
            var c = new XYZ(arco.Center.X, arco.Center.Y, 0);
            var inicio = arco.GetEndPoint(0);
            var medio = arco.Evaluate(0.5, true);
            var dentro = new XYZ(inicio.X - c.X, inicio.Y - c.Y, 0);
            // The cross product of the start radius and the radius to the arc's midpoint
            // (normalised parameter 0.5) tells the winding. A positive Z means counter-clockwise,
            // so Sentido is +1; otherwise it is −1.
            var alRio = new XYZ(medio.X - c.X, medio.Y - c.Y, 0);
            double theta0 = Math.Atan2(dentro.Y, dentro.X);
            double sentido = dentro.CrossProduct(alRio).Z >= 0 ? 1 : -1;
            // Se mide sólo el núcleo del muro, sin las capas de acabado.
            double desde = 0, grosor = wall.Width;
            var compuesto = wall.WallType.GetCompoundStructure();
            if (compuesto != null && compuesto.LayerCount > 0)
            {
                var capas = compuesto.GetLayers();
                int primero = compuesto.GetFirstCoreLayerIndex(), ultimo = compuesto.GetLastCoreLayerIndex();
                if (primero >= 0 && ultimo >= primero && ultimo < capas.Count)
                {
                    desde = capas.Take(primero).Sum(capa => capa.Width);
                    grosor = capas.Skip(primero).Take(ultimo - primero + 1).Sum(capa => capa.Width);
                }
                if (grosor < 1e-6) grosor = wall.Width;
            }

            // The first exterior face is taken as is, with no test on its orientation, because the
            // exterior shell of a curved wall is normally a single cylindrical face.
            var cara = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior)
                .Select(wall.GetGeometryObjectFromReference).OfType<Face>()
                .FirstOrDefault(f => f != null);
            if (cara == null)
            {
                historial.Add(cabeza + ": no se reconoce la cara del muro y no se ha tocado.");
                return null;
            }
            // Loops are tessellated in 3D, dropping each curve's last point as in the straight
            // case, and are projected only after the brick radius is known.
            var contornos = cara.GetEdgesAsCurveLoops().Select(lazo => lazo.SelectMany(curva => curva.Tessellate().Take(curva.Tessellate().Count - 1)).ToList()).ToList();
            var huella = contornos.SelectMany(lazo => lazo).First();
            // The face radius is taken from the first tessellated point, which assumes the face is
            // concentric with the wall's arc.
            double r = Math.Sqrt((huella.X - c.X) * (huella.X - c.X) + (huella.Y - c.Y) * (huella.Y - c.Y));
            // El eje del ladrillo queda en el centro del núcleo, hacia dentro o hacia fuera
            // según de qué lado del eje del muro esté la cara.
            double radio = r > arco.Radius ? r - (desde + grosor / 2) : r + (desde + grosor / 2);
            // Ángulo desde el arranque, en el sentido del arco y dentro de [0, 2π), pasado a longitud.
            var proyeccion = new Func<XYZ, Point2D>(punto =>
            {
                // The angle from Theta0 is flipped by Sentido so that it always grows along the
                // arc, then wrapped into [0, 2π) with a 1e-6 tolerance. With radio 10 ft, a point
                // a quarter turn along maps to s ≈ 15.71 ft.
                double o = sentido * (Math.Atan2(punto.Y - c.Y, punto.X - c.X) - theta0);
                while (o < -1e-6) o += 2 * Math.PI;
                while (o >= 2 * Math.PI - 1e-6) o -= 2 * Math.PI;
                return new Point2D(Math.Max(0, o) * radio, punto.Z);
            });
            var contornosQueda = contornos.Select(lazo => AparejoSolver.Limpiar(lazo.Select(proyeccion).ToList()))
                .Where(lazo => lazo.Count >= 3).ToList();
            if (contornosQueda.Count == 0)
            {
                historial.Add(cabeza + ": la cara del muro no tiene un contorno válido y no se ha tocado.");
                return null;
            }
            // El contorno de mayor área es el exterior; los demás son huecos.
            var exterior = contornosQueda.OrderByDescending(lazo => Math.Abs(AparejoSolver.Area(lazo))).First();
            var region = new RegionMuro();
            region.Contorno.AddRange(exterior);
            foreach (var hueco in contornosQueda.Where(lazo => !ReferenceEquals(lazo, exterior)))
                region.Huecos.Add(hueco);

            double largo = Unidades.Cm(opciones.Ladrillo.Largo), ancho = Unidades.Cm(opciones.Ladrillo.Ancho), alto = Unidades.Cm(opciones.Ladrillo.Alto);
            // Bond and depth follow the same rule as for a straight wall, but no warning is issued
            // here when the brick is deeper than the core.
            bool cabezaEnPlano = opciones.Aparejo switch { 1 => false, 2 => true, _ => grosor >= largo * 0.85 };
            double profundidad = cabezaEnPlano ? largo : ancho;
            double largoCara = cabezaEnPlano ? ancho : largo;
            var reparto = AparejoSolver.Resolver(new[] { region },
                new OpcionesAparejo { LargoCara = largoCara, Alto = alto, JuntaHorizontal = opciones.JuntaH, JuntaVertical = opciones.JuntaV, Traba = opciones.Traba, LargoMinimo = Unidades.Cm(4), AltoMinimo = Unidades.Cm(3) });
            if (reparto.Piezas.Count == 0) { historial.Add(cabeza + ": no cabe ninguna pieza y no se ha tocado."); return null; }
            // Curved layouts leave Origin, AxisX, AxisY and CenterOffset at their defaults;
            // BrickWriter positions curved pieces through PointAtLength instead.
            return new WallLayout { Muro = wall, Profundidad = profundidad, LargoCara = largoCara, Alto = alto, Cabeza = cabezaEnPlano, Reparto = reparto,
                Centro = c, Radio = radio, Theta0 = theta0, Sentido = sentido };
        }

        // ---------- tabla y vista ----------------------------------------------

        /// <summary>
        /// Tabla de planificación de MelteLor con los ladrillos de muro, agrupados por tipo y
        /// contados. Si ya existe no se toca.
        /// </summary>
        private static bool TablaDeMuros(Document doc)
        {
            // Matched by exact name; an existing schedule is returned as success without checking
            // its fields or filter.
            var existente = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(v => v.Name == NombreTabla);
            if (existente != null) return true;

            // The schedule is created and named before its fields are checked, so it remains in
            // the document even when this method then returns false.
            var tabla = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            tabla.Name = NombreTabla;
            var def = tabla.Definition;
            // The type field is preferred as the grouping key, with family-and-type as the
            // fallback when no type field is schedulable.
            var tipo = Campo(def, BuiltInParameter.SYMBOL_ID_PARAM) ?? Campo(def, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
            var oculto = Campo(def, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (tipo == null || oculto == null) return false;

            var campoTipo = def.AddField(tipo);
            def.AddField(ScheduleFieldType.Count);
            var campoOculto = def.AddField(oculto);
            campoOculto.IsHidden = true;
            // The hidden comments field filters the schedule down to pieces whose comment starts
            // with Prefijo, which BrickWriter writes on every piece it places.
            def.AddFilter(new ScheduleFilter(campoOculto.FieldId, ScheduleFilterType.BeginsWith, Prefijo));
            def.AddSortGroupField(new ScheduleSortGroupField(campoTipo.FieldId));
            // With itemization off and grouping by type, each row is one DirectShape type, such as
            // a whole brick or one cut size, together with its count and a grand total.
            def.IsItemized = false;
            def.ShowGrandTotal = true;
            def.ShowGrandTotalCount = true;
            return true;
        }

        /// <summary>
        /// Looks the field up by parameter id, because field names depend on the Revit language;
        /// the result is null when the parameter is not schedulable for the category.
        /// </summary>
        private static SchedulableField Campo(ScheduleDefinition def, BuiltInParameter bip) =>
            def.GetSchedulableFields().FirstOrDefault(f => f.ParameterId == new ElementId(bip));

        /// <summary>
        /// La vista para mirar el ladrillo colocado: una 3D propia, sin plantilla, en nivel de
        /// detalle alto y sombreada con aristas. Los muros revestidos se ocultan en ella y la
        /// caja de sección se ajusta a los ladrillos.
        /// </summary>
        private static View3D VistaDeLadrillos(Document doc, ICollection<ElementId> muros)
        {
            // An existing non-template 3D view with the fixed name is reused, so later runs update
            // the same view rather than adding new ones.
            var vista = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == NombreVista);
            if (vista == null)
            {
                // First throws when the document has no 3D view family type; the caller catches
                // this and records it as a view error.
                var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                vista = View3D.CreateIsometric(doc, tipo.Id);
                vista.Name = NombreVista;
                vista.DetailLevel = ViewDetailLevel.Fine;
                vista.DisplayStyle = DisplayStyle.ShadingWithEdges;
            }
            // Sin plantilla, para que la ocultación de los muros no dependa de ella.
            if (vista.ViewTemplateId != ElementId.InvalidElementId)
                vista.ViewTemplateId = ElementId.InvalidElementId;

            // Only walls that are still visible and that can be hidden are passed on, so
            // HideElements never receives an empty or rejected id.
            var sobran = muros.Where(id =>
            {
                var el = doc.GetElement(id);
                return el != null && !el.IsHidden(vista) && el.CanBeHidden(vista);
            }).ToList();
            if (sobran.Count > 0) vista.HideElements(sobran);

            // Regeneration comes before the bounding-box pass, so the pieces just placed in this
            // transaction report their extents.
            doc.Regenerate();

            // Caja de sección ajustada a los ladrillos colocados.
            double xMin = double.MaxValue, yMin = xMin, zMin = xMin, xMax = double.MinValue, yMax = xMax, zMax = xMax;
            // Every piece carrying ApplicationId is included, from any earlier run as well as this
            // one, so the box encloses all brick in the model.
            foreach (DirectShape s in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Where(d => d.ApplicationId == ApplicationId))
            {
                var b = s.get_BoundingBox(null);
                if (b == null) continue;
                xMin = Math.Min(xMin, b.Min.X); yMin = Math.Min(yMin, b.Min.Y); zMin = Math.Min(zMin, b.Min.Z);
                xMax = Math.Max(xMax, b.Max.X); yMax = Math.Max(yMax, b.Max.Y); zMax = Math.Max(zMax, b.Max.Z);
            }
            // With no brick bounding boxes the limits keep their starting values, xMax is not
            // greater than xMin, and the section box is left as it was.
            if (xMax > xMin)
            {
                var margen = Unidades.Metros(1);
                try
                {
                    // The box gets 1 m of margin on each side in plan, 5 cm below the lowest brick
                    // and 60 cm above the highest; a failure to set it is ignored.
                    vista.SetSectionBox(new BoundingBoxXYZ
                    {
                        Min = new XYZ(xMin - margen, yMin - margen, zMin - Unidades.Metros(0.05)),
                        Max = new XYZ(xMax + margen, yMax + margen, zMax + Unidades.Metros(0.6)),
                    });
                    vista.IsSectionBoxActive = true;
                }
                catch { }
            }
            // Los niveles se ocultan en esta vista.
            try { vista.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels), true); } catch { }
            return vista;
        }

        /// <summary>
        /// Medidas de un ladrillo, en cm.
        /// </summary>
        private sealed record BrickSpec(string Nombre, double Largo, double Ancho, double Alto);

        /// <summary>
        /// Settings read once from the form and shared by preview and placement; JuntaH and JuntaV
        /// are in internal units, while the Cm copies are only for display.
        /// </summary>
        private sealed class WallSettings
        {
            public BrickSpec Ladrillo { get; set; } = Ladrillos[0];
            public int Aparejo { get; set; }
            public double JuntaH { get; set; }
            public double JuntaV { get; set; }
            public double JuntaHCm { get; set; }
            public double JuntaVCm { get; set; }
            /// <summary>
            /// Stagger fraction passed straight to AparejoSolver as Traba.
            /// </summary>
            public double Traba { get; set; } = 0.5;
        }

        /// <summary>
        /// Running totals over every wall written in one transaction. Areas and volume are in
        /// internal units, and EquivalenteEnteros is a fractional brick count.
        /// </summary>
        private sealed class LayoutTotals
        {
            public int Muros;
            /// <summary>
            /// Reemplazados counts the earlier pieces deleted before rewriting.
            /// </summary>
            public int Enteros, Cortados, Reemplazados;
            public double AreaNeta;
            public double EquivalenteEnteros;
            public double Mortero;
            public bool TablaCreada, Vista;
            /// <summary>
            /// One entry per wall written, so the report takes Distinct over this list.
            /// </summary>
            public List<string> Aparejos { get; } = new List<string>();
        }

        /// <summary>
        /// Coloca como DirectShape las piezas del reparto de cada muro: las rectangulares
        /// como instancias de un tipo con su bloque, las demás extruidas desde su polígono.
        /// </summary>
        private sealed class BrickWriter
        {
            private readonly Document _doc;
            private readonly BrickSpec _lad;
            private readonly ElementId _material;
            private readonly DirectShapeLibrary _lib;
            private readonly ElementId _cat = new ElementId(BuiltInCategory.OST_GenericModel);
            /// <summary>
            /// Type cache keyed by type name. Instanced block types store their library key, and
            /// shape-less types store an empty key.
            /// </summary>
            private readonly Dictionary<string, (ElementId Type, string Lib)> _tipos
                = new Dictionary<string, (ElementId, string)>();

            public BrickWriter(Document doc, BrickSpec ladrillo)
            {
                _doc = doc;
                _lad = ladrillo;
                _material = MaterialLadrillo();
                _lib = DirectShapeLibrary.GetDirectShapeLibrary(doc);
            }

            public void Editar(WallLayout plano, LayoutTotals con)
            {
                // Previous pieces are found by owner rather than by element id, so a rerun finds
                // them even after the command has ended.
                string dueño = plano.Muro.UniqueId;

                // Se borran las piezas que ya tuviera el muro.
                var existentes = new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                    .Where(s => s.ApplicationId == ApplicationId && s.ApplicationDataId == dueño).Select(s => s.Id).ToList();
                // Deleting before placing means a second run on the same wall replaces its brick
                // instead of doubling it.
                if (existentes.Count > 0)
                {
                    _doc.Delete(existentes);
                    con.Reemplazados += existentes.Count;
                }

                // Becomes each piece's instance comment; it starts with Prefijo so the schedule
                // filter picks it up.
                string marca = string.Format("{0} - Muro {1}", Prefijo, plano.Muro.Id.Value);
                // Type name shared by all whole pieces of one brick size and bond; cut pieces add
                // their size to it.
                string desglose = string.Format("{0} - {1} ({2} x {3} x {4} cm) - {5}", Prefijo, _lad.Nombre, _lad.Largo, _lad.Ancho, _lad.Alto, plano.Cabeza ? "cabeza" : "tizón");
                var vertical = XYZ.BasisZ;
                // Horizontal direction perpendicular to the wall axis, used as the blocks' depth
                // axis on straight walls.
                var fondo = vertical.CrossProduct(plano.AxisX);

                double treallenada = 0;
                foreach (var pieza in plano.Reparto.Piezas)
                {
                    DirectShape sol;
                    if (pieza.Rectangular)
                    {
                        // Whole pieces take the nominal brick size; cut pieces are rounded to the
                        // half centimetre so that cuts of nearly equal size share a type.
                        double largo = pieza.Entero ? plano.LargoCara : FijarLargo(pieza.Largo);
                        double alto = pieza.Entero ? plano.Alto : FijarLargo(pieza.Alto);
                        string nombre = pieza.Entero ? desglose : string.Format((IFormatProvider)System.Globalization.CultureInfo.InvariantCulture, "{0} {1} x {2}", desglose, Unidades.ACm(largo), Unidades.ACm(alto));
                        // The block spans 0..largo along X, ±profundidad/2 in Y and 0..alto in Z,
                        // so the origin is placed at the piece's lower start corner on the brick
                        // axis.
                        var (tipo, lib) = Tipo(nombre, largo, plano.Profundidad, alto);

                        var placa = new Transform(Transform.Identity);
                        if (plano.Curvo)
                        {
                            // En un muro curvo la pieza se orienta según la cuerda entre sus extremos.
                            var inicio = plano.PointAtLength(pieza.StartS);
                            // On a curve the block points along the chord from the piece start to
                            // the point one piece length further along the arc, and its origin
                            // sits on the brick-axis radius at that start.
                            var X = (plano.PointAtLength(pieza.StartS + pieza.Largo) - inicio).Normalize();
                            placa.Origin = inicio + vertical.Multiply(pieza.StartZ);
                            placa.BasisX = X;
                            placa.BasisY = vertical.CrossProduct(X);
                        }
                        else
                        {
                            // On a straight wall the origin moves along the axis by StartS, out to
                            // the core centre by CenterOffset, and up by StartZ.
                            placa.Origin = plano.Origin + plano.AxisX.Multiply(pieza.StartS) + plano.AxisY.Multiply(plano.CenterOffset) + vertical.Multiply(pieza.StartZ);
                            placa.BasisX = plano.AxisX;
                            placa.BasisY = fondo;
                        }
                        placa.BasisZ = vertical;
                        sol = DirectShape.CreateElementInstance(_doc, tipo, _cat, lib, placa);
                        // The type is set again only when the instance came out with a different
                        // type.
                        if (sol.GetTypeId() != tipo) sol.SetTypeId(tipo);
                    }
                    else
                    {
                        // Las piezas con forma se extruyen desde su polígono, centradas en el
                        // espesor del ladrillo.
                        var hacia = plano.AxisY;
                        List<XYZ> puntos;
                        if (plano.Curvo)
                        {
                            // For a curved shaped piece the polygon is laid flat on the chord
                            // between its smallest and largest along value. k shrinks along
                            // distances to fit the chord: an arc of 0.80 ft with a 0.79 ft chord
                            // gives k = 0.9875.
                            double smin = pieza.Poligono.Min(v => v.Along);
                            double smax = pieza.Poligono.Max(v => v.Along);
                            var a = plano.PointAtLength(smin);
                            var b = plano.PointAtLength(smax);
                            var x = (b - a).Normalize();
                            double k = a.DistanceTo(b) / Math.Max(1e-9, smax - smin);
                            hacia = vertical.CrossProduct(x);
                            // Points start half a depth behind the brick axis, so the extrusion
                            // along hacia by the full depth is centred on it.
                            puntos = pieza.Poligono.Select(v => a + x.Multiply((v.Along - smin) * k) - hacia.Multiply(plano.Profundidad / 2) + vertical.Multiply(v.Up)).ToList();
                        }
                        else
                        {
                            // On a straight wall the polygon is set on the plane half a depth
                            // behind the core centre, then extruded along AxisY.
                            puntos = pieza.Poligono.Select(v => plano.Origin + plano.AxisX.Multiply(v.Along) + plano.AxisY.Multiply(plano.CenterOffset - plano.Profundidad / 2) + vertical.Multiply(v.Up)).ToList();
                        }

                        var lados = new List<Curve>();
                        for (int n = 0; n < puntos.Count; n++)
                        {
                            var desdePunto = puntos[n];
                            var hastaPunto = puntos[(n + 1) % puntos.Count];
                            // Edges shorter than Revit's short-curve tolerance would make
                            // CurveLoop creation fail, so they are dropped and their neighbours
                            // join directly.
                            if (desdePunto.DistanceTo(hastaPunto) > _doc.Application.ShortCurveTolerance)
                                lados.Add(Line.CreateBound(desdePunto, hastaPunto));
                        }
                        // A piece left with fewer than three edges, or whose extrusion throws, is
                        // skipped entirely and is not counted in any total.
                        if (lados.Count < 3) continue;

                        Solid forma;
                        try
                        {
                            forma = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(lados) },
                                hacia, plano.Profundidad, new SolidOptions(_material, ElementId.InvalidElementId));
                        }
                        catch { continue; }

                        sol = DirectShape.CreateElement(_doc, _cat);
                        sol.SetShape(new List<GeometryObject> { forma });
                        // All shaped pieces of one wall type share a single "- cortado" type, with
                        // the geometry carried by each instance.
                        sol.SetTypeId(Tipado(desglose + " - cortado"));
                    }

                    sol.ApplicationId = ApplicationId;
                    // These two ids together let the next run find and delete exactly this wall's
                    // pieces.
                    sol.ApplicationDataId = dueño;
                    var parametro = sol.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    // The comment is written only when the parameter exists and is editable;
                    // otherwise the piece is placed but the schedule filter will not see it.
                    if (parametro != null && !parametro.IsReadOnly) parametro.Set(marca);

                    if (pieza.Entero) con.Enteros++; else con.Cortados++;
                    // Only pieces actually created add to the placed area, so skipped pieces count
                    // as mortar in the totals below.
                    treallenada += pieza.Area;
                }
                con.Muros++;
                con.AreaNeta += plano.Reparto.AreaNeta;
                // Piezas colocadas expresadas en ladrillos enteros, por área.
                con.EquivalenteEnteros += treallenada / (plano.LargoCara * plano.Alto);
                // El área neta que no cubren las piezas, por la profundidad, es mortero.
                con.Mortero += Math.Max(0, plano.Reparto.AreaNeta - treallenada) * plano.Profundidad;
                con.Aparejos.Add(plano.Cabeza ? "cabeza" : "tizón");
            }

            /// <summary>
            /// Redondea una medida al medio centímetro, con un mínimo de medio centímetro.
            /// </summary>
            private static double FijarLargo(double metros) =>
                Unidades.Cm(Math.Max(0.5, Math.Round(Unidades.ACm(metros) * 2) / 2));

            // ---------- sólidos --------------------------------------------

            /// <summary>
            /// Tipo de DirectShape por nombre: si no existe se crea con un bloque de las medidas
            /// dadas, y se registra en la biblioteca para poder instanciarlo.
            /// </summary>
            private (ElementId Type, string Lib) Tipo(string nombre, double x, double y, double z)
            {
                // Lookup goes from the in-memory cache to the document by name to creating a new
                // type. A type found by name keeps the shape it already has; whole-brick names
                // carry the brick size and bond, and cut names also carry the rounded cut size.
                if (_tipos.TryGetValue(nombre, out var guardado)) return guardado;
                var existente = new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>()
                    .FirstOrDefault(t => t.Name == nombre);
                if (existente == null)
                {
                    existente = DirectShapeType.Create(_doc, nombre, _cat);
                    existente.SetShape(Bloque(x, y, z));
                }
                // The library key is built from the type's UniqueId, and it is registered only
                // when the library does not already map it to this type.
                string lib = "::direct-share-type::" + existente.UniqueId;
                if (_lib.FindDefinitionType(lib) != existente.Id) _lib.AddDefinitionType(lib, existente.Id);
                _tipos[nombre] = (existente.Id, lib);
                return (existente.Id, lib);
            }

            /// <summary>
            /// Igual que <see cref="Tipo"/> pero sin geometría propia: se usa para las piezas que
            /// ya llevan su forma en la instancia.
            /// </summary>
            private ElementId Tipado(string nombre)
            {
                if (_tipos.TryGetValue(nombre, out var guardado)) return guardado.Type;
                // Shape-less types get an empty library key in the cache because they are never
                // instanced through the library.
                var tipo = new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>()
                               .FirstOrDefault(t => t.Name == nombre) ?? DirectShapeType.Create(_doc, nombre, _cat);
                _tipos[nombre] = (tipo.Id, "");
                return tipo.Id;
            }

            private IList<GeometryObject> Bloque(double x, double y, double z)
            {
                // Rectangle centred on Y from 0 to x along X, extruded up by z from the origin,
                // which is the layout that placement transforms rely on.
                var h = y / 2;
                var base_ = CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(new XYZ(0, -h, 0), new XYZ(x, -h, 0)),
                    Line.CreateBound(new XYZ(x, -h, 0), new XYZ(x, h, 0)),
                    Line.CreateBound(new XYZ(x, h, 0), new XYZ(0, h, 0)),
                    Line.CreateBound(new XYZ(0, h, 0), new XYZ(0, -h, 0)),
                });
                var s = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { base_ },
                    XYZ.BasisZ, z, new SolidOptions(_material, ElementId.InvalidElementId));
                return new List<GeometryObject> { s };
            }

            private ElementId MaterialLadrillo()
            {
                // The material is matched by exact name; when it is reused, the appearance helper
                // is still called on it with the same two names.
                var existente = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
                    .FirstOrDefault(m => m.Name == NombreMaterial);
                if (existente is object)
                {
                    global::Geometry.MaterialAppearance.ApplyAppearance(_doc, existente, new[] { "Relleno de nube de puntos", "Relleno de objetos" });
                    return existente.Id;
                }
                // A new material gets a fixed brick colour and class before the appearance helper
                // runs; its id is returned even if it cannot be read back as a Material.
                var material = Material.Create(_doc, NombreMaterial);
                if (_doc.GetElement(material) is Material nuevo)
                {
                    nuevo.Color = new Autodesk.Revit.DB.Color(178, 86, 52);
                    nuevo.MaterialClass = "Ladrillos";
                    global::Geometry.MaterialAppearance.ApplyAppearance(_doc, nuevo, new[] { "Relleno de nube de puntos", "Relleno de objetos" });
                }
                return material;
            }
        }
    }
}
