/*
 * Regenerates one stamped drawing sheet that shows three 3D views of a site's surroundings, a
 * legend, a north arrow and a title block. Crear first hands earlier views carrying the shared
 * name prefix to ViewPruner.PruneCopies. It then picks a reusable sheet, either through the
 * ExtensibleStorage stamp or, for unstamped sheets, by name when they hold only drawn lines, text
 * and fills; otherwise it creates one. The sheet is restamped and its previous drawing is deleted
 * before anything new is added. Crop geometry comes from the radius and the building bounding
 * boxes, and model elements and buildings are coloured by storey class. Each view's crop and scale
 * are fitted to a slot given in paper millimetres, which SheetDrawer converts to feet while
 * caching the text and fill types it creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace MelteLor.Ubicacion
{
	/// <summary>
	/// Lámina V-01 «VOLUMETRÍA DEL ENTORNO»: tres vistas 3D del entorno (axonometría, planta
	/// coloreada por número de plantas y alzado), una leyenda con notas, la flecha del norte y
	/// el rótulo. La hoja se reconoce y reutiliza por el sello que guarda en su ExtensibleStorage.
	/// </summary>
	public static partial class LaminaVolumetria
	{
		/// <summary>Número propio de la lámina.</summary>
		public const string Numero = "V-01";

		/// <summary>Nombre de la hoja.</summary>
		public const string Nombre = "VOLUMETRÍA DEL ENTORNO";

		private const string ClaveLamina = "Volumetria";

		private const string Prefijo = "PB Volumetría · ";

		private const string TipoVentana = "MelteLor - Sin título";

		/// <summary>
		/// Converts paper millimetres to internal feet (304.8 mm per foot); for example, 60 mm is
		/// about 0.197 ft.
		/// </summary>
		internal const double Mm = 1.0 / 304.8;
		/// <summary>
		/// For example, a 30 m radius becomes about 98.43 ft.
		/// </summary>
		private const double PiesPorMetro = 3.280839895013123;

		internal const string CampoHerramienta = "Herramienta";

		/// <summary>Clases de altura de los volúmenes: plantas mínimas, etiqueta y tono.</summary>
		private static readonly (int Minimo, string Etiqueta, Color Tono)[] Clases =
		[
			(1, Resources.Messages.aRh(), new Color(226, 232, 240)),
			(2, Resources.Messages.aRI(), new Color(198, 211, 227)),
			(3, Resources.Messages.aRi(), new Color(165, 186, 211)),
			(4, Resources.Messages.aRJ(), new Color(128, 156, 192)),
			(5, Resources.Messages.aRj(), new Color(94, 125, 168)),
			(6, Resources.Messages.aRK(), new Color(64, 96, 140)),
			(9, Resources.Messages.aRk(), new Color(36, 64, 104))
		];

		/// <summary>
		/// Returns the last class whose Minimo is at or below pisos, which relies on Clases being
		/// in ascending Minimo order. For example, 7 storeys passes minimums 1 to 6 but not 9 and
		/// gives index 5, while 12 gives index 6. Counts below 1, including zero and negatives,
		/// stay at index 0.
		/// </summary>
		private static int GetClassIndex(int pisos)
		{
			int h = 0;
			for (int i = 0; i < Clases.Length; i++)
			{
				if (pisos >= Clases[i].Minimo)
				{
					h = i;
				}
			}
			return h;
		}

		/// <summary>
		/// Colours every collected model element in all three views and fills the legend's first
		/// swatch.
		/// </summary>
		private static readonly Color ColorProyecto = new(217, 98, 43);
		/// <summary>
		/// Colours buildings flagged Supuesto in the plan and in the legend, in place of their
		/// storey class tone.
		/// </summary>
		private static readonly Color ColorSupuesto = new(238, 238, 236);
		/// <summary>
		/// GetSchema, StoreSheetTag and MatchesTag use this GUID for the schema that stamps the
		/// sheet.
		/// </summary>
		internal static readonly Guid IdLaminaPropia = new(Resources.Messages.aRL());

		/// <summary>Un edificio del entorno con su número de plantas.</summary>
		public sealed record Edificio(ElementId Id, int Pisos, bool Supuesto);

		/// <summary>Todo lo que la lámina necesita para pintarse, preparado por el comando.</summary>
		public sealed class Datos
		{
			/// <summary>Centro del ámbito en pies internos.</summary>
			public required XYZ Centro { get; init; }

			/// <summary>Radio del ámbito en m.</summary>
			public required double RadioM { get; init; }

			/// <summary>Altura máxima de los volúmenes en m sobre la cota del suelo.</summary>
			public required double AlturaMaxM { get; init; }

			/// <summary>Edificios del entorno con su número de plantas.</summary>
			public required IReadOnlyList<Edificio> Edificios { get; init; }

			/// <summary>Dirección del norte real para la flecha del norte.</summary>
			public required XYZ NorteReal { get; init; }

			/// <summary>Denominación del proyecto para el rótulo de la hoja.</summary>
			public string Proyecto { get; set; } = Resources.Messages.bu();

			/// <summary>Dirección postal del proyecto para el rótulo de la hoja.</summary>
			public string Ubicacion { get; set; } = Resources.Messages.bu();

			/// <summary>
			/// Printed in the legend's second note together with the building count.
			/// </summary>
			public int Pistas { get; set; }

			/// <summary>Número de alturas estimadas; se anota en la leyenda si es mayor que cero.</summary>
			public int AlturasEstimadas { get; set; }
		}

		/// <summary>
		/// Crea o reutiliza la hoja, la limpia y vuelve a dibujar las vistas, la leyenda y el rótulo.
		/// </summary>
		/// <param name="doc">Documento destino.</param>
		/// <param name="d">Contenido de la lámina.</param>
		/// <param name="avisos">Salida de avisos.</param>
		public static ViewSheet Crear(Document doc, Datos d, List<string> avisos)
		{
			// Views whose names start with the prefix CreateDraftingView also gives the legend are
			// collected here, so the views from a previous run reach ViewPruner.PruneCopies before new ones
			// are made.
			List<ElementId> previas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
				.Where(v => !v.IsTemplate && v.Name.StartsWith(Resources.Messages.aRe(), StringComparison.Ordinal))
				.Select(v => v.Id)
				.ToList();
			global::Geometry.ViewPruner.PruneCopies(doc, previas, avisos);

			// Candidates must pass IsMatchingSheet with clean content required. A candidate
			// already carrying the preferred number sorts first and wins over other matches.
			ViewSheet? hoja = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
				.Where(h => IsMatchingSheet(h, Resources.Messages.aqS(), Resources.Messages.aqs(), true))
				.OrderBy(h => h.SheetNumber == Resources.Messages.aqR() ? 0 : 1)
				.FirstOrDefault();
			// When nothing qualifies, a new sheet is made. Stamped sheets that were rejected only
			// for holding foreign content are listed in a warning and left untouched.
			if (hoja == null)
			{
				List<string> ajenas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
					.Where(h => IsManagedSheet(h, Resources.Messages.aqS()))
					.Select(h => h.SheetNumber)
					.ToList();
				if (ajenas.Count > 0)
				{
					avisos.Add(Resources.Messages.aqQ() + string.Join(Resources.Messages.gX(), ajenas) + Resources.Messages.aqq());
				}
				// CreateSheet ignores a rejected number, so the comparison below detects that the
				// sheet kept a different number and warns about it.
				hoja = CreateSheet(doc, MelteLor.Comun.Tablas.NumeroLibre(doc, Resources.Messages.aqR()));
				if (hoja.SheetNumber != Resources.Messages.aqR())
				{
					avisos.Add(Resources.Messages.aqr() + hoja.SheetNumber + Resources.Messages.ge());
				}
			}
			// The stamp is written on every run, including for an unstamped sheet matched by name,
			// so later runs find it by tag.
			StoreSheetTag(hoja, Resources.Messages.aqS());
			if (hoja.Name != Resources.Messages.aqs())
			{
				hoja.Name = Resources.Messages.aqs();
			}
			// Clearing comes after stamping and renaming but before any drawing, so lines, texts
			// and viewports from earlier runs do not accumulate.
			ClearSheetContents(doc, hoja);

			// A drafting-targeted solid pattern is preferred, with any solid one as fallback. If
			// none exists, ApplyColorOverrides does nothing, the plan's building colours are
			// skipped and legend swatches are drawn only as outlines.
			List<FillPatternElement> solidos = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
				.Where(f => f.GetFillPattern().IsSolidFill)
				.ToList();
			FillPatternElement? solido = solidos.FirstOrDefault(f => f.GetFillPattern().Target == FillPatternTarget.Drafting)
				?? solidos.FirstOrDefault();
			List<ElementId> modelo = CollectModelElements(doc, d.Centro.Z);

			double radio = d.RadioM * PiesPorMetro;
			double zSuelo = d.Centro.Z;
			// The top sits 4 m above the greater of AlturaMaxM and 10 m. For example, 25 m gives
			// 29 m (about 95.14 ft) above ground, and 6 m gives 14 m. The bottom of the box is 1 m
			// below ground.
			double zTecho = zSuelo + (Math.Max(d.AlturaMaxM, 10) + 4) * PiesPorMetro;
			var caja = new BoundingBoxXYZ
			{
				Min = new XYZ(d.Centro.X - radio, d.Centro.Y - radio, zSuelo - PiesPorMetro),
				Max = new XYZ(d.Centro.X + radio, d.Centro.Y + radio, zTecho)
			};
			// Each building adds two opposite footprint corners at ground level and the other two
			// at the top level. The union below then covers every footprint and both heights, and
			// the axonometric crop also uses these points.
			var esquinas = new List<XYZ>();
			foreach (Edificio e in d.Edificios)
			{
				// Buildings whose element is missing or has no bounding box add no corners.
				BoundingBoxXYZ? bb = doc.GetElement(e.Id)?.get_BoundingBox(null);
				if (bb != null)
				{
					esquinas.Add(new XYZ(bb.Min.X, bb.Min.Y, zSuelo));
					esquinas.Add(new XYZ(bb.Max.X, bb.Max.Y, zSuelo));
					esquinas.Add(new XYZ(bb.Min.X, bb.Max.Y, zTecho));
					esquinas.Add(new XYZ(bb.Max.X, bb.Min.Y, zTecho));
				}
			}
			// The box grows only in X and Y; its Z range stays from ground minus 1 m up to zTecho.
			if (esquinas.Count > 0)
			{
				caja.Min = new XYZ(Math.Min(caja.Min.X, esquinas.Min(p => p.X)), Math.Min(caja.Min.Y, esquinas.Min(p => p.Y)), caja.Min.Z);
				caja.Max = new XYZ(Math.Max(caja.Max.X, esquinas.Max(p => p.X)), Math.Max(caja.Max.Y, esquinas.Max(p => p.Y)), caja.Max.Z);
			}

			// 48 steps of π/24 (7.5°) around the radius circle, each at ground and top level, give
			// 96 points for FitCropAndScale to frame the plan and axonometric views.
			var anillo = new List<XYZ>();
			for (int k = 0; k < 48; k++)
			{
				double angulo = k * Math.PI / 24;
				foreach (double cota in new[] { zSuelo, zTecho })
				{
					anillo.Add(new XYZ(d.Centro.X + radio * Math.Cos(angulo), d.Centro.Y + radio * Math.Sin(angulo), cota));
				}
			}

			XYZ direccion = new XYZ(1, 1, -0.85).Normalize();
			View3D axonometria = CrearVista3D(doc, Resources.Messages.aqT(), direccion, caja, null);
			ApplyColorOverrides(axonometria, modelo, solido, ColorProyecto);
			View3D planta = CrearVista3D(doc, Resources.Messages.aqt(), -XYZ.BasisZ, caja, XYZ.BasisY);
			ApplyColorOverrides(planta, modelo, solido, ColorProyecto);
			// Building overrides come after the general project colour, so in plan each listed
			// building replaces it with its class tone or the assumed colour. Elements that reject
			// the override are skipped.
			if (solido != null)
			{
				foreach (Edificio e in d.Edificios)
				{
					var ogs = new OverrideGraphicSettings();
					ogs.SetSurfaceForegroundPatternId(solido.Id);
					ogs.SetSurfaceForegroundPatternColor(e.Supuesto ? ColorSupuesto : Clases[GetClassIndex(e.Pisos)].Tono);
					try
					{
						planta.SetElementOverrides(e.Id, ogs);
					}
					catch (Exception) { }
				}
			}

			// The elevation half-width is the radius, capped at a fixed length in feet.
			double semiAncho = Math.Min(radio, 295.2755905511811);
			// In Y the box runs from the centre to the far edge of the main box, so the elevation
			// covers only the +Y half of the area.
			var cajaAlzado = new BoundingBoxXYZ
			{
				Min = new XYZ(d.Centro.X - semiAncho, d.Centro.Y, caja.Min.Z),
				Max = new XYZ(d.Centro.X + semiAncho, caja.Max.Y, caja.Max.Z)
			};
			// These four points are both ends of the elevation width at ground and top level, all
			// on the centre's Y. They alone frame the elevation crop.
			var extremos = new List<XYZ>();
			foreach (double ex in new[] { d.Centro.X - semiAncho, d.Centro.X + semiAncho })
			{
				foreach (double cota in new[] { zSuelo, zTecho })
				{
					extremos.Add(new XYZ(ex, d.Centro.Y, cota));
				}
			}
			View3D alzado = CrearVista3D(doc, Resources.Messages.aqU(), XYZ.BasisY, cajaAlzado, XYZ.BasisZ);
			ApplyColorOverrides(alzado, modelo, solido, ColorProyecto);

			// The sheet frame runs from 10 to 831 mm by 10 to 584 mm, with an inner rectangle 2 mm
			// inside it.
			var dibujo = new SheetDrawer(doc, hoja);
			dibujo.DrawRectangle(10, 10, 831, 584);
			dibujo.DrawRectangle(12, 12, 829, 582);

			// x = 560 splits the sheet into a left column, with the elevation below y and the
			// axonometric above it, and a right column. There the plan sits above z, the legend
			// between z and aa, and the title block below aa.
			double x = 560;
			dibujo.DrawLine(x, 12, x, 582);
			double y = 215, z = 250, aa = 120;
			dibujo.DrawLine(12, y, x, y);
			dibujo.DrawLine(x, z, 829, z);
			dibujo.DrawLine(x, aa, 829, aa);
			foreach ((View3D vista, double minX, double minY, double maxX, double maxY, string titulo) in new[]
			{
				(axonometria, 18d, y + 14, x - 8, 562d, Resources.Messages.aqu()),
				(planta, x + 8, z + 14, 823d, 562d, Resources.Messages.aqV()),
				(alzado, 18d, 24d, x - 8, y - 22, Resources.Messages.aqv())
			})
			{
				// Each slot is fitted to its own point set: the elevation to its four end points,
				// the axonometric to the ring plus the building corners, and the plan to the ring
				// only.
				List<XYZ> puntos = vista.Id == alzado.Id
					? extremos
					: vista.Id == axonometria.Id ? anillo.Concat(esquinas).ToList() : anillo;
				// The scale returned here sizes the plan's radius circle and is printed in the
				// slot's caption.
				int escala = FitCropAndScale(vista, puntos, maxX - minX, maxY - minY);
				PlaceViewport(doc, hoja, vista, new XYZ((minX + maxX) / 2 * Mm, (minY + maxY) / 2 * Mm, 0d));
				// Feet divided by the scale give feet on paper, and dividing by Mm gives
				// millimetres. For example, 98.43 ft at 1:500 is about 0.197 ft, or 60 mm.
				if (vista.Id == planta.Id)
					dibujo.DrawCircle((minX + maxX) / 2, (minY + maxY) / 2, radio / escala / Mm);
				bool Es = vista.Id == axonometria.Id;
				// The title goes 15 mm above the slot and the caption 8 mm above it. The
				// axonometric gets a fixed caption, while the others append the scale formatted in
				// a specific culture.
				dibujo.DrawText(minX, maxY + 15, titulo, 4.5, true);
				dibujo.DrawText(minX, maxY + 8,
					Es ? Resources.Messages.aqw() : Resources.Messages.aqW() + escala.ToString(Resources.Messages.Xx(), CultureInfo.GetCultureInfo(Resources.Messages.aiR())),
					2.8, false);
			}
			// The arrow is centred at (809, 558) mm with a 9 mm radius, in the top-right corner of
			// the plan slot.
			dibujo.DrawNorthArrow(809, 558, 9, d.NorteReal);

			// The legend is a drafting view at scale 1, so its coordinates are drawn directly in
			// paper millimetres, starting at the origin and moving downward as ly decreases.
			ViewDrafting leyenda = CreateDraftingView(doc, Resources.Messages.aqX());
			var peso = new SheetDrawer(doc, leyenda);
			double lx = 0, ly = 0;
			peso.DrawText(lx, ly, Resources.Messages.agn(), 5, true);
			ly -= 14;
			peso.DrawFilledRectangle(lx, ly, 9.0, 6.0, ColorProyecto, solido);
			peso.DrawText(lx + 13, ly + 5, Resources.Messages.yF(), 3.5, false);
			ly -= 10;
			// fi counts the swatches in the current row. Entries go two per row, 130 mm apart, and
			// ly drops 10 mm after each full row.
			int fi = 0;
			// Only non-assumed buildings produce entries, once per distinct class and in ascending
			// class order. The assumed colour is appended last if any building is assumed.
			List<(Color Color, string Etiqueta)> entradas = d.Edificios
				.Where(e => !e.Supuesto)
				.Select(e => GetClassIndex(e.Pisos))
				.Distinct()
				.OrderBy(c => c)
				.Select(c => (Clases[c].Tono, Clases[c].Etiqueta))
				.ToList();
			if (d.Edificios.Any(e => e.Supuesto))
				entradas.Add((ColorSupuesto, Resources.Messages.aqx()));
			foreach ((Color color, string etiqueta) in entradas)
			{
				double a = lx + (fi * 130);
				peso.DrawFilledRectangle(a, ly, 9.0, 6.0, color, solido);
				peso.DrawText(a + 13, ly + 5, etiqueta, 3.5, false);
				if (++fi == 2)
				{
					fi = 0;
					ly -= 10;
				}
			}

			// A half-filled last row still needs its 10 mm step so the notes heading does not
			// overlap it.
			if (fi != 0)
				ly -= 10;
			peso.DrawText(lx, ly + 4, Resources.Messages.aqY(), 3.5, false);
			ly -= 10;
			// The notes take the radius, building count, Pistas and maximum height. The
			// estimated-heights line appears only when AlturasEstimadas is above zero, and every
			// note line is 7 mm below the previous one.
			var po = new List<string>
			{
				string.Format(Resources.Messages.aqy(), d.RadioM),
				string.Format(Resources.Messages.aqZ(), d.Edificios.Count, d.Pistas),
				string.Format(Resources.Messages.aqz(), d.AlturaMaxM)
			};
			if (d.AlturasEstimadas > 0)
				po.Add(string.Format(Resources.Messages.aRA(), d.AlturasEstimadas));
			po.Add(Resources.Messages.aRa());
			foreach (string l in po)
			{
				peso.DrawText(lx, ly, l, 3.2, false);
				ly -= 7;
			}

			// The legend is placed at a provisional point and then shifted so its outline's left
			// edge sits 8 mm right of x and its top edge 8 mm below z, whatever the legend's size.
			var viewport = PlaceViewport(doc, hoja, leyenda, new XYZ((x + 70) * Mm, (z - 40) * Mm, 0d));
			if (viewport != null)
			{
				var marco = viewport.GetBoxOutline();
				var desplazamiento = new XYZ((x + 8) * Mm - marco.MinimumPoint.X, (z - 8) * Mm - marco.MaximumPoint.Y, 0d);
				viewport.SetBoxCenter(viewport.GetBoxCenter() + desplazamiento);
			}

			// The title block fills the right column from x to 829 mm and from 12 mm up to aa.
			DrawTitleBlock(dibujo, x, 829, 12, aa, d.Proyecto, Resources.Messages.aqs(), d.Ubicacion, Resources.Messages.aRB(), hoja.SheetNumber);

			return hoja;
		}

		/// <summary>Rotulación normalizada de la hoja.</summary>
		internal static void DrawTitleBlock(SheetDrawer dib, double minX, double maxX, double minY, double maxY,
			string proyecto, string nombreLamina, string ubicacion, string autor, string numero)
		{
			// Rules sit 22, 44, 66 and 86 mm below the top; with maxY 120 they fall at 98, 76, 54
			// and 34 mm.
			double[] Y = [maxY - 22, maxY - 44, maxY - 66, maxY - 86];
			for (int i = 0; i < Y.Length; i++)
			{
				dib.DrawLine(minX, Y[i], maxX, Y[i]);
			}

			double midX = (minX + maxX) / 2;
			// The vertical divider runs from the bottom up to the third rule, so the author row
			// and the row below it are split in half, and the date goes in the right half of the
			// author row.
			dib.DrawLine(midX, minY, midX, Y[2]);
			// An empty project or address is replaced by a fixed message. Long values are cut to
			// 48 or 52 characters by TruncateText.
			Campo(minX, maxY, Resources.Messages.aqa(), TruncateText(proyecto.Length > 0 ? proyecto : Resources.Messages.zp(), 48), 3.6);
			Campo(minX, Y[0], Resources.Messages.aRb(), nombreLamina, 3.6);
			Campo(minX, Y[1], Resources.Messages.aRC(), TruncateText(ubicacion.Length > 0 ? ubicacion : Resources.Messages.zp(), 52), 2.8);
			Campo(minX, Y[2], Resources.Messages.aRc(), autor, 3.2);
			Campo(midX, Y[2], Resources.Messages.aRD(), DateTime.Today.ToString(Resources.Messages.aRd(), CultureInfo.InvariantCulture), 3.2);
			Campo(minX, Y[3], Resources.Messages.aRE(), Resources.Messages.bu(), 3.2);
			// The sheet number is printed at 9 mm in bold, 7 mm below the last rule.
			dib.DrawText(minX + 3, Y[3] - 7, numero, 9, true);

			// Each field's label is 2 mm high and 5 mm below its rule, and its bold value is 12 mm
			// below, both 3 mm from the left edge.
			void Campo(double campoX, double campoY, string etiqueta, string valor, double size = 3.2)
			{
				dib.DrawText(campoX + 3, campoY - 5, etiqueta, 2, false);
				dib.DrawText(campoX + 3, campoY - 12, valor, size, true);
			}
		}

		/// <summary>Elementos del modelo que se colorean en las vistas de la lámina.</summary>
		private static List<ElementId> CollectModelElements(Document doc, double zSuelo)
		{
			// These category ids are compared with each element's raw category id. One more
			// category is added by parsing its enum name, and it is simply skipped if the parse
			// fails.
			var excluir = new HashSet<long>
			{
				-2001079, -2001340, -2001360, -2001370, -2001260, -2001352, -2001180, -2001220
			};
			if (Enum.TryParse<BuiltInCategory>(Resources.Messages.aRF(), out var value))
			{
				excluir.Add((long)value);
			}

			// Keeps view-independent, non-type elements of model categories that are not excluded.
			// It drops DirectShapes with one particular ApplicationId and anything IsBelowLevel
			// reports.
			return (from e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent()
				where e.Category is { CategoryType: CategoryType.Model } cat && !excluir.Contains(cat.Id.Value) &&
					  !(e is DirectShape ds && ds.ApplicationId == Resources.Messages.bAO()) &&
					  !IsBelowLevel(e)
				select e.Id).ToList();

			bool IsBelowLevel(Element e)
			{
				// This check applies to a single category. Its elements whose bounding box top is
				// no higher than a fixed margin above the ground are excluded, while elements
				// without a box are kept.
				if (e.Category?.Id.Value == -2000032L)
				{
					BoundingBoxXYZ? bb = e.get_BoundingBox(null);
					if (bb != null)
					{
						return bb.Max.Z <= zSuelo + 1.9685039370078736;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Without a solid pattern no override is applied at all, not even the line colour.
		/// </summary>
		private static void ApplyColorOverrides(View3D vista, List<ElementId> elementos, FillPatternElement? solido, Color color)
		{
			if (solido == null)
				return;
			OverrideGraphicSettings ogr = new OverrideGraphicSettings();
			ogr.SetSurfaceForegroundPatternId(solido.Id);
			ogr.SetSurfaceForegroundPatternColor(color);
			ogr.SetCutForegroundPatternId(solido.Id);
			ogr.SetCutForegroundPatternColor(color);
			// Each channel is cut to 60% and truncated; project colour (217, 98, 43) gives lines
			// of (130, 58, 25).
			ogr.SetProjectionLineColor(new Color(
				(byte)(color.Red * 0.6), (byte)(color.Green * 0.6), (byte)(color.Blue * 0.6)));
			// One settings object serves every element. An element that cannot be overridden in
			// this view is skipped without stopping the rest.
			foreach (ElementId element in elementos)
			{
				try
				{
					vista.SetElementOverrides(element, ogr);
				}
				catch (Exception) { }
			}
		}

		/// <summary>Vista 3D de la lámina con su nombre, mirando en <paramref name="direccion"/> (con
		/// <paramref name="arriba"/> hacia arriba en la vista, o la vertical si es null), limitada a la caja
		/// por su caja de sección; su caja de recorte sigue los ejes de la vista.</summary>
		private static View3D CrearVista3D(Document doc, string nombre, XYZ direccion, BoundingBoxXYZ caja, XYZ? arriba)
		{
			var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
				.First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
			View3D vista = View3D.CreateIsometric(doc, tipo.Id);
			vista.Name = nombre;
			XYZ adelante = direccion.Normalize();
			XYZ vertical = arriba ?? XYZ.BasisZ;
			// The up vector is the given one made perpendicular to the view direction.
			XYZ up = (vertical - adelante * adelante.DotProduct(vertical)).Normalize();
			XYZ centro = (caja.Min + caja.Max) / 2;
			vista.SetOrientation(new ViewOrientation3D(centro - adelante * caja.Min.DistanceTo(caja.Max), up, adelante));
			vista.SetSectionBox(caja);
			var recorte = new BoundingBoxXYZ();
			Transform ejes = Transform.Identity;
			ejes.Origin = centro;
			ejes.BasisX = up.CrossProduct(adelante.Negate()).Normalize();
			ejes.BasisY = up;
			ejes.BasisZ = adelante.Negate();
			recorte.Transform = ejes;
			double r = caja.Min.DistanceTo(caja.Max) / 2;
			recorte.Min = new XYZ(-r, -r, -r);
			recorte.Max = new XYZ(r, r, r);
			vista.CropBox = recorte;
			return vista;
		}

		/// <summary>Ajusta la caja de recorte a los puntos y elige la menor escala que cabe en el hueco.</summary>
		private static int FitCropAndScale(View3D vista, IReadOnlyList<XYZ> puntos, double anchoMm, double altoMm)
		{
			// The crop is enforced but its frame is hidden on the sheet.
			vista.CropBoxActive = true;
			vista.CropBoxVisible = false;
			BoundingBoxXYZ cropBox = vista.CropBox;
			// Points are brought into crop-box coordinates through the inverse transform, so their
			// X and Y extents follow the view's own axes, whatever its direction.
			Transform inversa = cropBox.Transform.Inverse;
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			foreach (XYZ punto in puntos)
			{
				XYZ enVista = inversa.OfPoint(punto);
				minX = Math.Min(minX, enVista.X);
				maxX = Math.Max(maxX, enVista.X);
				minY = Math.Min(minY, enVista.Y);
				maxY = Math.Max(maxY, enVista.Y);
			}

			// A margin of 2% of the larger extent is added on every side; for example, extents of
			// 200 by 150 ft get 4 ft. The crop's Z limits are kept.
			double margen = Math.Max(maxX - minX, maxY - minY) * 0.02;
			cropBox.Min = new XYZ(minX - margen, minY - margen, cropBox.Min.Z);
			cropBox.Max = new XYZ(maxX + margen, maxY + margen, cropBox.Max.Z);
			vista.CropBox = cropBox;
			double anchoPies = cropBox.Max.X - cropBox.Min.X;
			double altoPies = cropBox.Max.Y - cropBox.Min.Y;
			// Scales run from largest drawing to smallest. The first one whose paper width and
			// height both fit the slot is chosen. For example, a 208 ft square crop at 1:200 needs
			// 1.04 ft (317 mm), which fits a 324 mm-high slot, while 1:125 would need 507 mm.
			int[] escalas = { 100, 125, 200, 250, 300, 400, 500, 750, 1000, 1250, 1500, 2000, 2500, 3000, 4000, 5000, 7500, 10000 };
			int localScale = escalas.FirstOrDefault(e => anchoPies / e <= anchoMm * Mm && altoPies / e <= altoMm * Mm);
			// FirstOrDefault returns 0 when no scale fits, and then the smallest scale, 1:10000,
			// is used even if the drawing overflows.
			if (localScale == 0)
			{
				localScale = escalas[escalas.Length - 1];
			}

			vista.Scale = localScale;
			return localScale;
		}

		/// <summary>Crea una hoja vacía e intenta darle el número indicado.</summary>
		internal static ViewSheet CreateSheet(Document doc, string? numero = "V-01")
		{
			// The sheet is created without a title block. If the requested number is rejected, the
			// sheet keeps the number it was given.
			ViewSheet viewSheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
			if (numero != null && viewSheet.SheetNumber != numero)
			{
				try
				{
					viewSheet.SheetNumber = numero;
				}
				catch (Autodesk.Revit.Exceptions.ArgumentException) { }
			}

			return viewSheet;
		}

		/// <summary>Quita de la hoja los dibujos y las vistas colocadas antes de regenerarla.</summary>
		internal static void ClearSheetContents(Document doc, ViewSheet hoja)
		{
			global::Geometry.ViewPruner.BackupIfChanged(doc, hoja, null);
			// Only lines, texts, filled regions and viewports owned by the sheet are removed.
			// Viewports for which IsSpecificationViewport returns true are kept, as are families
			// and other content.
			List<ElementId> obsoletos = new FilteredElementCollector(doc, hoja.Id).WhereElementIsNotElementType()
				.Where(e => e.OwnerViewId == hoja.Id
					&& (e is CurveElement or TextElement or FilledRegion
						|| (e is Viewport vp && !MelteLor.Documentacion.EspecificacionesEstructurasCommand.IsSpecificationViewport(vp))))
				.Select(e => e.Id)
				.ToList();
			if (obsoletos.Count > 0)
			{
				doc.Delete(obsoletos);
			}
		}

		/// <summary>Esquema del sello de la hoja en ExtensibleStorage.</summary>
		private static Schema GetSchema()
		{
			// An existing schema is reused; a new one is built and registered only when Lookup
			// finds none.
			var by = Schema.Lookup(IdLaminaPropia);
			if (by != null)
			{
				return by;
			}

			SchemaBuilder schemaBuilder = new(IdLaminaPropia);
			schemaBuilder.SetSchemaName(Resources.Messages.aRf());
			schemaBuilder.AddSimpleField(Resources.Messages.aRG(), typeof(string));
			return schemaBuilder.Finish();
		}

		/// <summary>Estampa la hoja como propia de esta lámina (entidad en la hoja).</summary>
		internal static void StoreSheetTag(ViewSheet hoja, string clave)
		{
			var schema = GetSchema();
			Entity entity = new(schema);
			// The stored text is the key, a separator and the sheet's UniqueId. A sheet whose
			// stamp names another UniqueId fails MatchesTag but still counts as stamped, so
			// IsMatchingSheet rejects it.
			entity.Set(schema.GetField(Resources.Messages.aRG()), clave + Resources.Messages.nK() + hoja.UniqueId);
			hoja.SetEntity(entity);
		}

		/// <summary>Busca la hoja que lleva el sello con la clave dada; <c>null</c> si no existe.</summary>
		internal static ViewSheet? FindSheetByKey(Document doc, string clave)
		{
			// Placeholder sheets are skipped, and the first match in collector order is returned.
			return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
				.FirstOrDefault(h => !h.IsPlaceholder && MatchesTag(h, clave, out _));
		}

		/// <summary>Indica si la hoja no lleva ningún sello.</summary>
		internal static bool IsUntagged(ViewSheet hoja)
		{
			// Only the out flag matters here; the key passed in has no effect on the result.
			MatchesTag(hoja, Resources.Messages.aRg(), out bool tieneSello);
			return !tieneSello;
		}

		/// <param name="tieneSello">Sale <c>true</c> si la hoja lleva un sello válido, coincida o no.</param>
		private static bool MatchesTag(ViewSheet hoja, string clave, out bool tieneSello)
		{
			// tieneSello becomes true whenever a valid entity exists, whether or not its text matches clave.
			tieneSello = false;
			var by = Schema.Lookup(IdLaminaPropia);
			if (by == null)
			{
				return false;
			}
			Entity entity = hoja.GetEntity(by);
			if (entity == null || !entity.IsValid())
			{
				return false;
			}
			tieneSello = true;
			// A null field value falls back to a fixed message before the comparison.
			string text = entity.Get<string>(by.GetField(Resources.Messages.aRG())) ?? Resources.Messages.bu();
			// Accepts either the bare key or the key bound to this sheet's own UniqueId.
			return text == clave || text == clave + Resources.Messages.nK() + hoja.UniqueId;
		}

		/// <summary>
		/// <c>true</c> si la hoja no contiene familias, importaciones, tablas, imágenes ni vistas
		/// ajenas a las especificaciones.
		/// </summary>
		private static bool HasOnlyOwnContent(ViewSheet hoja)
		{
			try
			{
				long imagenes = -2000560L;
				// Any family instance, import, schedule, image or viewport other than a
				// specification one makes the sheet foreign. Any exception also returns false, so
				// a sheet that cannot be checked is not reused.
				return !new FilteredElementCollector(hoja.Document, hoja.Id).WhereElementIsNotElementType()
					.Where(e => e.OwnerViewId == hoja.Id)
					.Any(e => e is FamilyInstance || e is ImportInstance
						|| e is ScheduleSheetInstance
						|| (e is Viewport vp && !MelteLor.Documentacion.EspecificacionesEstructurasCommand.IsSpecificationViewport(vp))
						|| e.Category?.Id.Value == imagenes);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Decide si la hoja puede reutilizarse: con el sello de la clave (y limpia si se exige),
		/// o sin sello, con el nombre dado y sólo con dibujos.
		/// </summary>
		internal static bool IsMatchingSheet(ViewSheet hoja, string clave, string? nombre, bool exigirLimpia = true)
		{
			if (hoja.IsPlaceholder)
			{
				return false;
			}
			// Stamped with this key: the sheet is reused, subject to HasOnlyOwnContent when exigirLimpia is
			// true. Stamped with any other key: never.
			if (MatchesTag(hoja, clave, out bool tieneSello))
			{
				return !exigirLimpia || HasOnlyOwnContent(hoja);
			}
			if (tieneSello)
			{
				return false;
			}
			// Unstamped sheets qualify only under the exact name nombre, and only if every element
			// they own is a curve, text or filled region. An empty sheet passes, since All is true
			// when there are no elements.
			if (nombre == null || hoja.Name != nombre)
			{
				return false;
			}
			try
			{
				return new FilteredElementCollector(hoja.Document, hoja.Id).WhereElementIsNotElementType()
					.Where(e => e.OwnerViewId == hoja.Id)
					.All(e => e is CurveElement or TextElement or FilledRegion);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Hoja con el sello de la clave pero con contenido ajeno.</summary>
		internal static bool IsManagedSheet(ViewSheet hoja, string clave)
		{
			// These are stamped sheets that were not reused because of foreign content; Crear
			// lists their numbers in a warning.
			return !hoja.IsPlaceholder && MatchesTag(hoja, clave, out _) && !HasOnlyOwnContent(hoja);
		}

		/// <summary>
		/// Coloca la vista en el punto indicado.
		/// </summary>
		internal static Viewport? PlaceViewport(Document doc, ViewSheet hoja, View vista, XYZ punto)
		{
			// Regeneration before CanAddViewToSheet lets views created in this transaction be
			// checked. A null return means the view was not placed.
			doc.Regenerate();
			if (!Viewport.CanAddViewToSheet(doc, hoja.Id, vista.Id))
				return null;
			var viewport = Viewport.Create(doc, hoja.Id, vista.Id, punto);
			if (viewport == null)
				return null;
			AssignViewportType(doc, viewport);
			// After the type change and a regeneration, the box is centred on punto again so it ends
			// exactly at the requested point.
			doc.Regenerate();
			viewport.SetBoxCenter(punto);
			return viewport;
		}

		/// <summary>Asigna a la vista colocada un tipo propio sin título, creándolo si falta.</summary>
		internal static void AssignViewportType(Document doc, Viewport vp)
		{
			try
			{
				// Looks for a valid type with the fixed name. If none exists, it duplicates the
				// current type under that name with the label hidden. Any failure leaves the
				// viewport with its current type.
				ElementId? tipo = vp.GetValidTypes().FirstOrDefault(t => doc.GetElement(t)?.Name == Resources.Messages.aRH());
				if (tipo == null)
				{
					if (doc.GetElement(vp.GetTypeId()) is ElementType actual)
					{
						ElementType nuevo = actual.Duplicate(Resources.Messages.aRH());
						nuevo.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL)?.Set(0);
						tipo = nuevo.Id;
					}
				}
				if (tipo != null && vp.GetTypeId() != tipo)
				{
					vp.ChangeTypeId(tipo);
				}
			}
			catch (Exception) { }
		}

		/// <summary>Crea una vista de dibujo a escala 1 para la leyenda.</summary>
		private static ViewDrafting CreateDraftingView(Document doc, string nombre)
		{
			// Requires at least one drafting view family type; First throws otherwise.
			ViewFamilyType family = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
				.First(vt => vt.ViewFamily == ViewFamily.Drafting);
			ViewDrafting viewDrafting = ViewDrafting.Create(doc, family.Id);
			// The shared prefix lets the next run of Crear collect this legend view with the other
			// old views.
			viewDrafting.Name = Resources.Messages.aRe() + nombre;
			// Any view template is removed first, and scale 1 makes the drafting coordinates equal
			// paper millimetres.
			if (viewDrafting.ViewTemplateId != ElementId.InvalidElementId)
			{
				viewDrafting.ViewTemplateId = ElementId.InvalidElementId;
			}

			viewDrafting.Scale = 1;

			return viewDrafting;
		}

		/// <summary>
		/// Text longer than maximo is cut to maximo − 1 characters plus a suffix message; with maximo = 48, a
		/// 60-character name keeps 47 characters. maximo must be at least 1.
		/// </summary>
		internal static string TruncateText(string texto, int maximo)
		{
			if (texto.Length > maximo)
			{
				return texto.Substring(0, maximo - 1) + Resources.Messages.Hl();
			}

			return texto;
		}

		/// <summary>Dibuja líneas, textos y rellenos en milímetros de papel sobre una vista.</summary>
		internal sealed class SheetDrawer
		{
			private readonly Document _doc;
			private readonly View _hoja;
			/// <summary>
			/// Text and fill types are cached by their generated names, once per drawer instance.
			/// </summary>
			private readonly Dictionary<string, ElementId> _textos = new();
			private readonly Dictionary<string, ElementId> _rellenos = new();

			public SheetDrawer(Document doc, View hoja)
			{
				_doc = doc;
				_hoja = hoja;
			}

			/// <summary>
			/// Millimetres become feet on the view plane at Z = 0.
			/// </summary>
			private static XYZ ToPoint(double x, double y)
			{
				return new XYZ(x * Mm, y * Mm, 0d);
			}

			public void DrawLine(double x1, double y1, double x2, double y2)
			{
				// Segments whose combined X and Y length is under 0.5 mm are skipped, and creation
				// failures are ignored.
				if (Math.Abs(x2 - x1) + Math.Abs(y2 - y1) < 0.5)
				{
					return;
				}
				try
				{
					_doc.Create.NewDetailCurve(_hoja, Line.CreateBound(ToPoint(x1, y1), ToPoint(x2, y2)));
				}
				catch (Exception) { }
			}

			public void DrawCircle(double cx, double cy, double radio)
			{
				// Thirty-six chords of 10° approximate the circle.
				for (int k = 0; k < 36; k++)
				{
					double a0 = k * Math.PI / 18;
					double a1 = (k + 1) * Math.PI / 18;
					DrawLine(cx + radio * Math.Cos(a0), cy + radio * Math.Sin(a0), cx + radio * Math.Cos(a1), cy + radio * Math.Sin(a1));
				}
			}

			public void DrawRectangle(double x1, double y1, double x2, double y2)
			{
				DrawLine(x1, y1, x2, y1);
				DrawLine(x2, y1, x2, y2);
				DrawLine(x2, y2, x1, y2);
				DrawLine(x1, y2, x1, y1);
			}

			public void DrawText(double x, double y, string texto, double alturaMm, bool negrita)
			{
				if (string.IsNullOrEmpty(texto))
				{
					return;
				}
				try
				{
					// The note is anchored at its top-left corner, so y marks the top of the text.
					var opciones = new TextNoteOptions(GetOrCreateTextType(alturaMm, negrita))
					{
						HorizontalAlignment = HorizontalTextAlignment.Left,
						VerticalAlignment = VerticalTextAlignment.Top
					};
					TextNote.Create(_doc, _hoja.Id, ToPoint(x, y), texto, opciones);
				}
				catch (Exception) { }
			}

			public void DrawFilledRectangle(double x, double y, double ancho, double alto, Color color, FillPatternElement? solido)
			{
				// The outline is drawn even without a solid pattern, and then only the fill is
				// skipped.
				DrawRectangle(x, y, x + ancho, y + alto);
				if (solido == null)
				{
					return;
				}
				try
				{
					var contorno = new CurveLoop();
					contorno.Append(Line.CreateBound(ToPoint(x, y), ToPoint(x + ancho, y)));
					contorno.Append(Line.CreateBound(ToPoint(x + ancho, y), ToPoint(x + ancho, y + alto)));
					contorno.Append(Line.CreateBound(ToPoint(x + ancho, y + alto), ToPoint(x, y + alto)));
					contorno.Append(Line.CreateBound(ToPoint(x, y + alto), ToPoint(x, y)));
					FilledRegion.Create(_doc, GetOrCreateFilledRegionType(color, solido), _hoja.Id, new List<CurveLoop> { contorno });
				}
				catch (Exception) { }
			}

			public void DrawNorthArrow(double cx, double cy, double radio, XYZ norte)
			{
				// Only the XY part of the direction is used. A near-zero vector falls back to +Y,
				// so the arrow points up the sheet.
				double nx = norte.X;
				double ny = norte.Y;
				double largo = Math.Sqrt(nx * nx + ny * ny);
				if (largo < 1e-09)
				{
					nx = 0;
					ny = 1;
				}
				else
				{
					nx /= largo;
					ny /= largo;
				}
				DrawCircle(cx, cy, radio);
				// (px, py) is the direction turned 90°. The head's base lies 35% of the radius
				// along north and 30% to each side.
				double px = -ny;
				double py = nx;
				DrawLine(cx - nx * radio, cy - ny * radio, cx + nx * radio, cy + ny * radio);
				DrawLine(cx + nx * radio, cy + ny * radio, cx + nx * radio * 0.35 + px * radio * 0.3, cy + ny * radio * 0.35 + py * radio * 0.3);
				DrawLine(cx + nx * radio, cy + ny * radio, cx + nx * radio * 0.35 - px * radio * 0.3, cy + ny * radio * 0.35 - py * radio * 0.3);
				DrawLine(cx + nx * radio * 0.35 + px * radio * 0.3, cy + ny * radio * 0.35 + py * radio * 0.3,
					cx + nx * radio * 0.35 - px * radio * 0.3, cy + ny * radio * 0.35 - py * radio * 0.3);
				// The "N" label sits 5 mm beyond the tip, nudged left and up so it is roughly
				// centred there.
				DrawText(cx + nx * (radio + 5) - 1.6, cy + ny * (radio + 5) + 2, Resources.Messages.aBE(), 3.5, true);
			}

			public ElementId GetOrCreateTextType(double alturaMm, bool negrita)
			{
				// The name encodes the height and the bold flag. A type with that name already in
				// the document is reused, but its parameters are reset every time.
				string nombre = Resources.Messages.buQ() + alturaMm.ToString(Resources.Messages.XZ(), CultureInfo.InvariantCulture)
					+ Resources.Messages.acP() + (negrita ? Resources.Messages.aUd() : Resources.Messages.bu());
				if (_textos.TryGetValue(nombre, out ElementId id))
				{
					return id;
				}
				TextNoteType? tipo = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
					.FirstOrDefault(t => t.Name == nombre);
				if (tipo == null)
				{
					// The default text type is the source, or the first text type if there is no
					// default; at least one must exist.
					TextNoteType origen = _doc.GetElement(_doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType
						?? new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().First();
					tipo = (TextNoteType)origen.Duplicate(nombre);
				}
				// TEXT_SIZE is stored in feet, so the height in millimetres is converted; for
				// example, 3.5 mm becomes about 0.0115 ft.
				SetParameter(tipo, BuiltInParameter.TEXT_SIZE, alturaMm * Mm);
				SetParameter(tipo, BuiltInParameter.TEXT_FONT, Resources.Messages.aqp());
				SetParameter(tipo, BuiltInParameter.TEXT_STYLE_BOLD, negrita ? 1 : 0);
				SetParameter(tipo, BuiltInParameter.TEXT_BACKGROUND, 1);
				SetParameter(tipo, BuiltInParameter.TEXT_WIDTH_SCALE, 1d);
				_textos[nombre] = tipo.Id;
				return tipo.Id;
			}

			private ElementId GetOrCreateFilledRegionType(Color color, FillPatternElement solido)
			{
				// The name is built from the RGB values. With no match, the first filled region
				// type is duplicated, so at least one must exist.
				string nombre = string.Format(Resources.Messages.buq(), color.Red, color.Green, color.Blue);
				if (_rellenos.TryGetValue(nombre, out ElementId id))
				{
					return id;
				}
				List<FilledRegionType> tipos = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
				FilledRegionType tipo = tipos.FirstOrDefault(t => t.Name == nombre) ?? (FilledRegionType)tipos[0].Duplicate(nombre);
				// Existing types are overwritten too: solid foreground in the given colour, no
				// background, not masking.
				tipo.ForegroundPatternId = solido.Id;
				tipo.ForegroundPatternColor = color;
				tipo.BackgroundPatternId = ElementId.InvalidElementId;
				tipo.IsMasking = false;
				_rellenos[nombre] = tipo.Id;
				return tipo.Id;
			}

			private static void SetParameter(Element elemento, BuiltInParameter parametro, object valor)
			{
				// Missing or read-only parameters are skipped. Values that are not string, int or
				// double are ignored, and set failures are swallowed.
				Parameter p = elemento.get_Parameter(parametro);
				if (p == null || p.IsReadOnly)
				{
					return;
				}
				try
				{
					switch (valor)
					{
						case string texto:
							p.Set(texto);
							break;
						case int entero:
							p.Set(entero);
							break;
						case double real:
							p.Set(real);
							break;
					}
				}
				catch (Exception) { }
			}
		}
	}
}
