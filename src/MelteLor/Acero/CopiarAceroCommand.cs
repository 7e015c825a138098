/*
 * Copies every rebar hosted by one chosen concrete element onto other elements of the same
 * category and type, placing each copy by the target's own local frame. The source comes from the
 * current selection or a pick, and its frame (HostPlacement), its dimensions in that frame
 * (HostGeometry) and, for columns with bars below them, the length of those bars are measured
 * once. After the user chooses the scope and whether to replace existing bars, each target is
 * checked by alinearADestino and comprobarEsperas. Its bars are then copied with the transform
 * target·source⁻¹ in a transaction of its own. All these transactions sit inside one group that is
 * kept only if at least one copy committed, and a report lists totals and the problem for each
 * skipped target.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Icons;
using Geometry;
using MelteLor.Comun;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelteLor.Acero {
	/// <summary>
	/// Copia toda la ARMADURA de un elemento a otros de la misma categoría y del mismo Tipo, colocándola según
	/// la posición y la orientación de cada destino. Un destino en espejo respecto al origen o con otras
	/// dimensiones (largo del eje, apoyos y huecos de las vigas, caja de la sección) se salta sin tocarlo; si
	/// el origen es un pilar con esperas, también el destino cuyas esperas tengan otro largo. La armadura que
	/// ya tenga un destino solo se sustituye si así se elige.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	public class CopiarAceroCommand : ComandoSeguro {
		private const string Titulo = "Copiar acero";

		/// <summary>
		/// Holgura para dar por buenas las cotas copiadas (pies)
		/// </summary>
		private static readonly double Tolerancia = Unidades.Mm(1);

		/// <summary>
		/// Categorías de elementos host aptos para armadura
		/// </summary>
		private static readonly BuiltInCategory[] Categorias = {
			BuiltInCategory.OST_StructuralColumns,
			BuiltInCategory.OST_StructuralFoundation,
			BuiltInCategory.OST_StructuralFraming
		};

		/// <summary>
		/// Returns Succeeded only when at least one target received copies. Every early exit
		/// (licence, pick or dialog cancelled, no bars, no frame, no targets) returns Cancelled,
		/// and only a missing active document returns Failed.
		/// </summary>
		protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements) {
			if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

			UIDocument uidoc = FormworkTools.GetActiveUIDocument(commandData, ref message);
			if (uidoc == null) return Result.Failed;

			Document doc = uidoc.Document;

			// si ya había un elemento host con armadura seleccionado, ese es el origen; si no, se pide
			Element origen = null;
			// A preselection is taken as the source only when exactly one element is selected and
			// it can host rebar and already hosts bars. Otherwise the user picks one that passes
			// the same test.
			List<Element> seleccion = uidoc.Selection.GetElementIds()
				.Select(doc.GetElement).Where(e => e != null).ToList();
			if (seleccion.Count == 1 && esElementoConArmadura(seleccion[0]) && armaduraDe(seleccion[0]).Count > 0) {
				origen = seleccion[0];
			}

			if (origen == null) {
				try {
					// Escape during the pick throws OperationCanceledException, which ends the
					// command as cancelled.
					Reference r = uidoc.Selection.PickObject(ObjectType.Element,
						new DelegateSelectionFilter(e => e != null && esElementoConArmadura(e) && armaduraDe(e).Count > 0), Resources.Messages.bwQ());
					origen = doc.GetElement(r);
				} catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
					return Result.Cancelled;
				}
			}
			if (origen == null) return Result.Cancelled;

			// The bar list is read once and reused for the diameter, the count shown in the dialog
			// and the ids copied into every target.
			List<Rebar> armaduraOrigen = armaduraDe(origen);
			if (armaduraOrigen.Count == 0) {
				TaskDialog.Show(Resources.Messages.bwq(), Resources.Messages.bwR());
				return Result.Cancelled;
			}
			// Without a frame for the source no transform can be built, so the command stops and
			// shows the reason returned in nota.
			HostPlacement geoOrigen = HostPlacement.FromElement(origen, out string nota);
			if (geoOrigen == null) {
				TaskDialog.Show(Resources.Messages.bwq(), Resources.Messages.bwr() + nombreDe(origen) + Resources.Messages.gH() + nota);
				return Result.Cancelled;
			}
			// Source dimensions are measured in the source's own frame so they compare directly
			// with each target's dimensions measured in its frame.
			HostGeometry geoDimsOrigen = HostGeometry.FromElement(origen, geoOrigen);

			// Largest model diameter among the source bars; a bar whose type can't be read counts
			// as 0. The same value is used to measure the source and every target, so their
			// lengths are comparable.
			double diametroMaximo = armaduraOrigen.Select(r => (doc.GetElement(r.GetTypeId()) as RebarBarType)?.BarModelDiameter ?? 0).DefaultIfEmpty(0).Max();
			// Stays null unless the source is a column with bars reaching more than 1 cm below it
			// and the length can be measured; null skips the length check for every target.
			double? largoOrigen = tieneEsperas(origen, armaduraOrigen) ? LargoArmadura(origen, diametroMaximo) : null;
			// Each bar set counts its Quantity, at least 1, e.g. sets with quantities 4, 6 and 1
			// give 11.
			int m2Origen = armaduraOrigen.Sum(r => Math.Max(1, r.Quantity));

			Formulario f = new Formulario(Resources.Messages.bwq(),
				string.Format(Resources.Messages.bwS(), nombreDe(origen), armaduraOrigen.Count, m2Origen) + Resources.Messages.bws());
			f.BotonAceptar = Resources.Messages.bwq();
			List<string> ambitos = new List<string> { Resources.Messages.bwT(), Resources.Messages.bwt(), Resources.Messages.bwU() };
			f.Opcion(Resources.Messages.BjS(), Resources.Messages.bwu(), ambitos, 0, true);
			f.Opcion(Resources.Messages.bIH(), Resources.Messages.bwV(), new[] { Resources.Messages.bwv(), Resources.Messages.bwW() }, 0, true);
			f.Nota(Resources.Messages.bww());
			if (!f.Mostrar(commandData.Application)) return Result.Cancelled;
			// Index 1 means a target's existing bars are deleted before copying; with index 0 such
			// targets are skipped and reported.
			bool sustituirAceros = f.LeerOpcion(Resources.Messages.bIH()) == 1;
			// 0: el usuario elige a mano · 1: todos los de la vista activa · 2: todos los del proyecto
			int ambito = f.LeerOpcion(Resources.Messages.BjS());

			List<Element> destinos;
			// Manual picks are filtered by category and host ability but not by type; a type
			// mismatch is caught later by alinearADestino and reported.
			if (ambito == 0) {
				try {
					destinos = uidoc.Selection.PickObjects(ObjectType.Element,
						new DelegateSelectionFilter(e => e.Id != origen.Id && e.Category?.Id == origen.Category?.Id && esElementoConArmadura(e)), Resources.Messages.bwX())
						.Select(doc.GetElement).Where(e => e != null).ToList();
				} catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
					return Result.Cancelled;
				}
			} else {
				// Scope 1 collects only elements in the active view and scope 2 the whole project;
				// both require the source's type through esDestino.
				FilteredElementCollector colector = ambito == 1 ? new FilteredElementCollector(doc, uidoc.ActiveView.Id) : new FilteredElementCollector(doc);
				destinos = colector
					.WhereElementIsNotElementType()
					.Where(e => esDestino(e, origen))
					.Where(esElementoConArmadura)
					.ToList();
			}
			if (destinos.Count == 0) {
				TaskDialog.Show(Resources.Messages.bwq(), ambito == 0 ? Resources.Messages.bwY() : Resources.Messages.bwx() + nombreDe(origen) + Resources.Messages.ge());
				return Result.Cancelled;
			}

			// la armadura que ya tenga cada destino se borra solo si se ha pedido sustituirla
			List<string> problemas = new List<string>();
			List<ElementId> copiados = new List<ElementId>();
			int m2Copiados = 0;
			int reemplazados = 0;
			int fallos = 0;
			// Ids of the source bars, copied as one set into each target.
			List<ElementId> idsOrigen = armaduraOrigen.Select(r => r.Id).ToList();

			// Every target gets its own transaction inside this group; at the end the group
			// becomes a single undo step if anything was copied, and is rolled back otherwise.
			using (TransactionGroup taskgroup = new TransactionGroup(doc, Resources.Messages.bwy())) {
				taskgroup.Start();
				foreach (Element destino in destinos) {
					// The length check runs only when type, mirroring and dimensions already
					// match, and only if the source has bars below it.
					string faltaCota = alinearADestino(destino, origen, geoOrigen, geoDimsOrigen, out HostPlacement geoDestino);
					if (faltaCota.Length == 0 && largoOrigen.HasValue) {
						faltaCota = comprobarEsperas(destino, largoOrigen.Value, diametroMaximo);
					}
					// A target without a frame or with any reported difference counts as a failure
					// and is left untouched.
					if (geoDestino == null || faltaCota.Length > 0) {
						fallos++;
						problemas.Add(nombreDe(destino) + Resources.Messages.gH() + faltaCota);
						continue;
					}

					List<Rebar> previas = armaduraDe(destino);
					if (previas.Count > 0 && !sustituirAceros) {
						fallos++;
						problemas.Add(string.Format(Resources.Messages.bwZ(), nombreDe(destino), previas.Count));
						continue;
					}

					using (Transaction t = new Transaction(doc, Resources.Messages.bwz() + nombreDe(destino))) {
						t.Start();
						FormworkTools.SuppressWarnings(t);
						try {
							// Old bars are deleted inside the same transaction, so a later failure
							// or rollback restores them.
							if (previas.Count > 0) doc.Delete(previas.Select(r => r.Id).ToList());

							// The inverse maps model points into the source frame, and the target
							// frame maps them back out. A bar placed at local (2, 0, 1) on the
							// source therefore lands at local (2, 0, 1) on the target, whatever
							// the target's position and rotation.
							Transform t0 = geoDestino.Transformada * geoOrigen.Transformada.Inverse;
							// Returned ids that are not Rebar are skipped below.
							ICollection<ElementId> nuevos = ElementTransformUtils.CopyElements(doc, idsOrigen, doc, t0, new CopyPasteOptions());
							int m2 = 0;
							foreach (ElementId id in nuevos) {
								Rebar r = doc.GetElement(id) as Rebar;
								if (r == null) continue;
								// Each copy is rehosted to the target whenever its host is not
								// already the target.
								if (r.GetHostId() != destino.Id) r.SetHostId(doc, destino.Id);
								m2 += Math.Max(1, r.Quantity);
							}

							// Totals are added only after a successful commit, so a commit that
							// doesn't succeed leaves them unchanged.
							if (t.Commit() == TransactionStatus.Committed) {
								copiados.Add(destino.Id);
								m2Copiados += m2;
								if (previas.Count > 0) reemplazados++;
							} else {
								fallos++;
								problemas.Add(nombreDe(destino) + Resources.Messages.bXA());
							}
						} catch (Exception ex) {
							// An exception rolls back the open transaction, undoing any deletion
							// of old bars; the message is cut to 100 characters for the report.
							if (t.HasStarted() && !t.HasEnded()) t.RollBack();
							fallos++;
							problemas.Add(nombreDe(destino) + Resources.Messages.gH() + FormworkTools.TruncateText(ex.Message, 100));
						}
					}
				}
				if (copiados.Count > 0) taskgroup.Assimilate(); else taskgroup.RollBack();
			}

			// The targets that received bars are left selected.
			if (copiados.Count > 0) uidoc.Selection.SetElementIds(copiados);

			// With no copies the summary names the source and the number of candidate targets.
			// Otherwise it gives the copied count, the bar total, and the replaced and failed
			// counts when they are above zero.
			string resumen = copiados.Count == 0
				? string.Format(Resources.Messages.bXD(), nombreDe(origen), destinos.Count)
				: string.Format(Resources.Messages.bXa(), nombreDe(origen), copiados.Count)
					+ (copiados.Count == 1 ? Resources.Messages.oc() : Resources.Messages.Bhw())
					+ string.Format(Resources.Messages.bXB(), m2Copiados)
					+ (reemplazados > 0 ? string.Format(Resources.Messages.bXb(), reemplazados) : Resources.Messages.bu())
					+ Resources.Messages.ge()
					+ (fallos > 0 ? string.Format(Resources.Messages.bXC(), fallos) : Resources.Messages.bu())
					+ Resources.Messages.bXc();
			Informe.Mostrar(Resources.Messages.bwq(), resumen, problemas);
			return copiados.Count > 0 ? Result.Succeeded : Result.Cancelled;
		}

		/// <summary>
		/// ¿Es un destino válido para copiarle el acero del origen?
		/// </summary>
		private static bool esDestino(Element e, Element origen) {
			// Null, the source itself and other categories are rejected before the type ids are
			// compared; a null category on both sides counts as equal.
			if (e == null || e.Id == origen.Id || e.Category?.Id != origen.Category?.Id) return false;
			return e.GetTypeId() == origen.GetTypeId();
		}

		private static bool esElementoConArmadura(Element e) {
			// The category id is compared numerically with the three host categories; the element
			// must also be outside any group and accepted by RebarHostData.IsValidHost.
			return e.Category != null && Categorias.Any(c => (long)c == e.Category.Id.Value)
				&& e.GroupId == ElementId.InvalidElementId // un elemento dentro de un grupo no admite armadura
				&& RebarHostData.IsValidHost(e);
		}

		private static List<Rebar> armaduraDe(Element e) {
			// An element without host data yields an empty list rather than null, so callers can
			// test Count directly.
			RebarHostData rhd = RebarHostData.GetRebarHostData(e);
			return rhd != null ? rhd.GetRebarsInHost().ToList() : new List<Rebar>();
		}

		/// <summary>
		/// Comprueba que el destino sea del mismo Tipo que el origen, que no esté en espejo respecto a él y que
		/// sus dimensiones coincidan. Devuelve el problema encontrado (vacío si no hay ninguno) y la colocación
		/// del destino
		/// </summary>
		private static string alinearADestino(Element destino, Element origen, HostPlacement geoOrigen, HostGeometry dimsOrigen, out HostPlacement geoDestino) {
			// geoDestino stays null on a type mismatch, and the caller treats a null frame as a
			// failure.
			geoDestino = null;
			if (destino.GetTypeId() != origen.GetTypeId()) return Resources.Messages.bXd();
			string nota;
			geoDestino = HostPlacement.FromElement(destino, out nota);
			if (geoDestino == null) return nota;
			// A mirrored target would reflect the bar layout, so its mirroring must equal the
			// source's; only point-placed family instances ever set Espejo.
			if (geoDestino.Espejo != geoOrigen.Espejo) return Resources.Messages.bXE();
			HostGeometry dd = HostGeometry.FromElement(destino, geoDestino);
			string diff = dimsOrigen.Compare(dd);
			if (diff.Length <= 0) return Resources.Messages.bu();
			// Otherwise the differences found by Compare are wrapped in the returned message.
			return Resources.Messages.bXe() + diff + Resources.Messages.GS();
		}

		/// <summary>
		/// ¿Es un pilar con barras que asoman más de 1 cm por debajo de su cara inferior (esperas)?
		/// </summary>
		private static bool tieneEsperas(Element e, List<Rebar> armadura) {
			// Bars count as protruding when their bounding box bottom is more than 1 cm below the
			// column's bounding box bottom.
			if (e.Category?.Id.Value != (long)BuiltInCategory.OST_StructuralColumns) return false;
			BoundingBoxXYZ caja = e.get_BoundingBox(null);
			if (caja == null) return false;
			return armadura.Any(r => {
				BoundingBoxXYZ cajaB = r.get_BoundingBox(null);
				return cajaB != null && cajaB.Min.Z < caja.Min.Z - Unidades.Cm(1);
			});
		}

		/// <summary>
		/// Largo de las esperas de un pilar: desde su cara inferior hasta la cota de las barras en el elemento
		/// sobre el que apoya, para el diámetro dado. Null si no es un pilar o no se puede medir (pies)
		/// </summary>
		private static double? LargoArmadura(Element e, double diametro) {
			// Measured from the column's lowest point down to the bar level computed for the
			// element found under its location point at that height. For example, a column bottom
			// at 10.0 ft and a bar level at 8.5 ft give 1.5 ft.
			if (e.Category?.Id.Value != (long)BuiltInCategory.OST_StructuralColumns) return null;
			LocationPoint ubicacion = e.Location as LocationPoint;
			BoundingBoxXYZ caja = e.get_BoundingBox(null);
			if (ubicacion == null || caja == null) return null;
			double z = caja.Min.Z;
			try {
				Element apoyo = RebarGenerationService.FindElementAtPoint(e.Document, new XYZ(ubicacion.Point.X, ubicacion.Point.Y, z), z);
				double? cotaBarras = RebarGenerationService.ComputeBarTopForElement(e.Document, apoyo, diametro, null, null);
				return cotaBarras.HasValue ? z - cotaBarras.Value : (double?)null;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Compara el largo de las esperas del destino con el del origen. Devuelve el problema (vacío si coinciden)
		/// </summary>
		private static string comprobarEsperas(Element destino, double largoOrigen, double diametro) {
			// A target whose length can't be measured is rejected with the source length in the
			// message; lengths more than 1 mm apart are rejected showing both.
			double? largo = LargoArmadura(destino, diametro);
			if (!largo.HasValue) {
				return Resources.Messages.bXF() + FormatMm(largoOrigen) + Resources.Messages.bXf();
			}
			if (Math.Abs(largo.Value - largoOrigen) > Tolerancia) {
				return Resources.Messages.bXG() + FormatMm(largoOrigen) + Resources.Messages.bXg() + FormatMm(largo.Value) + Resources.Messages.bXH();
			}
			return Resources.Messages.bu();
		}

		private static string nombreDe(Element e) {
			// Mark (if any), then type name and element id; a missing type falls back to the
			// element's own name.
			string marca = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? Resources.Messages.bu();
			string tipo = e.Document.GetElement(e.GetTypeId())?.Name ?? e.Name;
			return (marca.Length > 0 ? marca + Resources.Messages.Hm() : Resources.Messages.bu()) + tipo + Resources.Messages.BGx() + e.Id.Value.ToString() + Resources.Messages.Sc();
		}

		internal static string FormatMm(double valor) {
			// Converts the foot value with Unidades.ACm, rounds to one decimal and writes a comma
			// as decimal separator whatever the culture.
			return Math.Round(Unidades.ACm(valor), 1).ToString(Resources.Messages.ic(), CultureInfo.InvariantCulture).Replace('.', ',');
		}

		/// <summary>
		/// Sistema de coordenadas local de un elemento host: origen y ejes (eje X a lo largo del elemento), si
		/// está en espejo y el largo de su eje (solo en elementos con curva de ubicación)
		/// </summary>
		private sealed class HostPlacement {
			/// <summary>
			/// Maps local coordinates to model coordinates; its inverse maps model points into the
			/// local frame used by HostGeometry and by the copy transform.
			/// </summary>
			public Transform Transformada { get; set; }

			public bool Espejo { get; set; }

			/// <summary>
			/// Set only for frames built from a location line, so PorEje is true only for those.
			/// </summary>
			public double LargoEje { get; set; }

			public bool PorEje => LargoEje > 0d;

			/// <summary>
			/// Tries three ways in order: a straight location line, a point-placed family instance,
			/// and finally the largest downward face of the solid.
			/// </summary>
			public static HostPlacement FromElement(Element e, out string nota) {
				nota = Resources.Messages.bu();
				if (e.Location is LocationCurve localizacion) {
					Line linea = localizacion.Curve as Line;
					if (linea == null) {
						nota = Resources.Messages.CgB();
						return null;
					}
					XYZ inicio = linea.GetEndPoint(0);
					XYZ eje = linea.Direction.Normalize();
					// World Z with its component along the axis removed, so it is perpendicular to
					// the axis. For example, axis (0.707, 0, 0.707) gives (-0.5, 0, 0.5) before
					// normalizing, and a vertical axis gives zero, so no frame can be built.
					XYZ arriba = XYZ.BasisZ - eje.Multiply(XYZ.BasisZ.DotProduct(eje));
					if (arriba.GetLength() < 1e-06) {
						nota = Resources.Messages.Cgb();
						return null;
					}
					arriba = arriba.Normalize();
					// Y = up × axis keeps the frame right-handed. The origin is the line's start
					// point, so reversing a beam's direction changes its frame.
					return new HostPlacement { Transformada = Base(inicio, eje, arriba.CrossProduct(eje), arriba), LargoEje = linea.Length };
				}
				if (e.Location is LocationPoint punto && e is FamilyInstance instancia) {
					Transform tr = instancia.GetTransform();
					// Only the plan part of the instance X axis is kept, so the frame always
					// stands on world Z and tilt of the instance is ignored.
					XYZ x = new XYZ(tr.BasisX.X, tr.BasisX.Y, 0d);
					if (x.GetLength() < 1e-06) {
						nota = Resources.Messages.CgC();
						return null;
					}
					x = x.Normalize();
					// The origin is the location point lowered to the bottom of the bounding box
					// when one exists.
					double z = e.get_BoundingBox(null)?.Min.Z ?? punto.Point.Z;
					XYZ origen = new XYZ(punto.Point.X, punto.Point.Y, z);
					// Triple product of the instance axes; a negative value means the instance is
					// mirrored.
					bool espejo = tr.BasisX.CrossProduct(tr.BasisY).DotProduct(tr.BasisZ) < 0d;
					return new HostPlacement { Transformada = Base(origen, x, XYZ.BasisZ.CrossProduct(x), XYZ.BasisZ), Espejo = espejo };
				}
				return DeCaraInferior(e, out nota);
			}

			/// <summary>
			/// Ejes a partir de la mayor cara inferior del sólido: X según su lado más largo, origen en el centro
			/// de la cara a la cota más baja
			/// </summary>
			private static HostPlacement DeCaraInferior(Element e, out string nota) {
				nota = Resources.Messages.bu();
				// Downward faces are those whose normal Z is below -0.99; the largest by area is
				// used.
				PlanarFace cara = FormworkTools.GetSolids(e, FormworkTools.CreateGeometryOptions())
					.SelectMany(s => s.Faces.OfType<PlanarFace>())
					.Where(c => c.FaceNormal.Z < -0.99)
					.OrderByDescending(c => c.Area)
					.FirstOrDefault();
				if (cara == null) {
					nota = Resources.Messages.Cgc();
					return null;
				}
				List<XYZ> lados = new List<XYZ>();
				List<XYZ> puntos = new List<XYZ>();
				// Points from every edge loop set the extent, while only straight edges supply
				// candidate directions.
				foreach (EdgeArray bucle in cara.EdgeLoops) {
					foreach (Edge arista in bucle) {
						Curve curva = arista.AsCurve();
						puntos.AddRange(arista.Tessellate());
						if (curva is Line linea) {
							lados.Add(linea.GetEndPoint(1) - linea.GetEndPoint(0));
						}
					}
				}
				if (lados.Count == 0) {
					nota = Resources.Messages.CgD();
					return null;
				}
				double mayor = lados.Max(v => v.GetLength());
				// Edges within 0.1 cm of the longest count as ties, and among them the plan
				// direction closest to +X wins, giving a repeatable axis. For example, a square
				// face with edges along (1,0) and (0,1) picks (1,0).
				XYZ x = lados.Where(v => v.GetLength() > mayor - Unidades.Cm(0.1))
					.Select(DireccionHorizontal)
					.OrderBy(v => Math.Abs(Math.Atan2(v.Y, v.X)))
					.First();
				XYZ y = XYZ.BasisZ.CrossProduct(x);
				double minX = puntos.Min(p => p.DotProduct(x));
				double maxX = puntos.Max(p => p.DotProduct(x));
				double minY = puntos.Min(p => p.DotProduct(y));
				double maxY = puntos.Max(p => p.DotProduct(y));
				double minZ = puntos.Min(p => p.Z);
				// Centre of the face's extent along the chosen axes, at its lowest Z.
				XYZ origen = x.Multiply((minX + maxX) / 2d) + y.Multiply((minY + maxY) / 2d) + XYZ.BasisZ.Multiply(minZ);
				return new HostPlacement { Transformada = Base(origen, x, y, XYZ.BasisZ) };
			}

			/// <summary>
			/// Proyección horizontal normalizada, orientada hacia X positivo (o hacia Y positivo si es paralela a Y)
			/// </summary>
			private static XYZ DireccionHorizontal(XYZ v) {
				XYZ h = new XYZ(v.X, v.Y, 0d).Normalize();
				// Vectors pointing to negative X, or to negative Y when X is near zero, are
				// flipped so an edge and its reverse give the same direction.
				if (h.X < -1e-06 || Math.Abs(h.X) <= 1e-06 && h.Y < 0d) {
					h = h.Negate();
				}
				return h;
			}

			/// <summary>
			/// The axes are stored as given without a check; every caller passes unit, mutually
			/// perpendicular axes.
			/// </summary>
			private static Transform Base(XYZ origen, XYZ x, XYZ y, XYZ z) {
				Transform t = Transform.Identity;
				t.Origin = origen;
				t.BasisX = x;
				t.BasisY = y;
				t.BasisZ = z;
				return t;
			}
		}

		/// <summary>
		/// Dimensiones de un elemento host en su sistema local: caja, largo del eje y, en vigas, hasta dónde
		/// llegan los apoyos de cada extremo (Cara0, Cara1) y los huecos ocupados por pilares o muros intermedios
		/// </summary>
		private sealed class HostGeometry {
			/// <summary>
			/// Min and Max bound all tessellated solid edge points in the local frame.
			/// </summary>
			public XYZ Min { get; private set; } = XYZ.Zero;

			public XYZ Max { get; private set; } = XYZ.Zero;

			public double LargoEje { get; private set; }

			/// <summary>
			/// Stays true when no points were found; Compare then reports the pair as not
			/// comparable.
			/// </summary>
			public bool Vacia { get; private set; } = true;

			public bool EsViga { get; private set; }

			/// <summary>
			/// Along local X, where the free span starts and ends after trimming end supports; the
			/// defaults are 0 and the axis length.
			/// </summary>
			public double Cara0 { get; private set; }

			public double Cara1 { get; private set; }

			/// <summary>
			/// X ranges of intermediate supports, sorted by start before being stored so Compare
			/// can pair them in order.
			/// </summary>
			public List<(double, double)> Interiores { get; private set; } = new List<(double, double)>();

			public static HostGeometry FromElement(Element e, HostPlacement colocacion) {
				bool esViga = e.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming;
				Transform aLocal = colocacion.Transformada.Inverse;
				double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
				double[] max = { double.MinValue, double.MinValue, double.MinValue };
				bool hayPuntos = false;
				foreach (Solid solido in FormworkTools.GetSolids(e, FormworkTools.CreateGeometryOptions())) {
					foreach (Edge arista in solido.Edges) {
						foreach (XYZ p in arista.Tessellate()) {
							XYZ local = aLocal.OfPoint(p);
							// local[i] reads X, Y and Z by index, growing the box one coordinate
							// at a time.
							for (int i = 0; i < 3; i++) {
								double v = local[i];
								if (v < min[i]) min[i] = v;
								if (v > max[i]) max[i] = v;
							}
							hayPuntos = true;
						}
					}
				}
				if (!hayPuntos) {
					return new HostGeometry { LargoEje = colocacion.LargoEje, EsViga = esViga };
				}
				double cara0 = 0d;
				double cara1 = colocacion.LargoEje;
				List<(double, double)> interiores = new List<(double, double)>();
				// Supports are searched only for framing with a location line; any exception
				// resets them to their defaults, so the comparison still runs on the box.
				if (esViga && colocacion.PorEje) {
					try {
						ApoyosYHuecos(e, aLocal, colocacion.LargoEje, min, max, out cara0, out cara1, interiores);
					} catch (Exception) {
						cara0 = 0d;
						cara1 = colocacion.LargoEje;
						interiores.Clear();
					}
				}
				return new HostGeometry {
					Min = new XYZ(min[0], min[1], min[2]),
					Max = new XYZ(max[0], max[1], max[2]),
					LargoEje = colocacion.LargoEje,
					Vacia = false,
					EsViga = esViga,
					Cara0 = cara0,
					Cara1 = cara1,
					Interiores = interiores.OrderBy(x => x.Item1).ToList()
				};
			}

			/// <summary>
			/// Busca los pilares y muros que tocan la viga a la altura de su cara inferior: los de los extremos
			/// acortan su tramo libre (cara0, cara1) y los intermedios se apuntan como huecos interiores
			/// </summary>
			private static void ApoyosYHuecos(Element e, Transform aLocal, double largo, double[] min, double[] max, out double cara0, out double cara1, List<(double, double)> interiores) {
				cara0 = 0d;
				cara1 = largo;
				double holgura = Unidades.Cm(1d);
				BoundingBoxXYZ caja = e.get_BoundingBox(null);
				if (caja == null) return;
				XYZ margen = new XYZ(Unidades.Cm(2d), Unidades.Cm(2d), Unidades.Cm(2d));
				// Candidates are columns and walls whose boxes meet the beam's box grown by 2 cm
				// in every direction.
				BoundingBoxIntersectsFilter filtroCaja = new BoundingBoxIntersectsFilter(new Outline(caja.Min - margen, caja.Max + margen));
				ElementMulticategoryFilter filtroCategorias = new ElementMulticategoryFilter(new List<BuiltInCategory> {
					BuiltInCategory.OST_StructuralColumns,
					BuiltInCategory.OST_Walls
				});
				foreach (Element otro in new FilteredElementCollector(e.Document).WherePasses(filtroCategorias).WhereElementIsNotElementType().WherePasses(filtroCaja)) {
					if (otro.Id == e.Id) continue;
					BoundingBoxXYZ c = otro.get_BoundingBox(null);
					if (c == null) continue;
					// The eight corners of the candidate's box are moved into the beam frame and
					// boxed again, giving a local extent that can be larger than the element when
					// the candidate is turned.
					List<XYZ> esquinas = new[] {
						new XYZ(c.Min.X, c.Min.Y, c.Min.Z), new XYZ(c.Max.X, c.Min.Y, c.Min.Z),
						new XYZ(c.Min.X, c.Max.Y, c.Min.Z), new XYZ(c.Max.X, c.Max.Y, c.Min.Z),
						new XYZ(c.Min.X, c.Min.Y, c.Max.Z), new XYZ(c.Max.X, c.Min.Y, c.Max.Z),
						new XYZ(c.Min.X, c.Max.Y, c.Max.Z), new XYZ(c.Max.X, c.Max.Y, c.Max.Z)
					}.Select(aLocal.OfPoint).ToList();
					double x0 = esquinas.Min(p => p.X);
					double x1 = esquinas.Max(p => p.X);
					double y0 = esquinas.Min(p => p.Y);
					double y1 = esquinas.Max(p => p.Y);
					double z0 = esquinas.Min(p => p.Z);
					double z1 = esquinas.Max(p => p.Z);
					// A candidate is skipped when it lies outside the beam's width, doesn't span
					// the beam's bottom level within 1 cm, or is longer than half the beam along
					// its axis.
					if (y1 < min[1] - holgura || y0 > max[1] + holgura || z0 > min[2] + holgura || z1 < min[2] - holgura || x1 - x0 > 0.5 * largo) continue;
					// For example, a 20 ft beam with columns spanning 0–1 ft and 19–21 ft gets
					// Cara0 = 1 and Cara1 = 19. A candidate lying wholly between the ends becomes
					// a gap.
					if (x0 <= holgura && x1 >= -holgura) {
						cara0 = Math.Max(cara0, x1);
					} else if (x0 <= largo + holgura && x1 >= largo - holgura) {
						cara1 = Math.Min(cara1, x0);
					} else if (x0 > 0d && x1 < largo) {
						interiores.Add((x0, x1));
					}
				}
			}

			/// <summary>
			/// Diferencias entre estas dimensiones (las del origen) y las de otro elemento; vacío si coinciden
			/// </summary>
			public string Compare(HostGeometry otra) {
				// Compares from the source side, so whether an axis exists depends on this
				// geometry.
				if (Vacia || otra.Vacia) return Resources.Messages.Cgd();
				List<string> diferencias = new List<string>();
				bool porEje = LargoEje > 0d;
				if (porEje && Math.Abs(LargoEje - otra.LargoEje) > Tolerancia) {
					diferencias.Add(Resources.Messages.CgE() + FormatMm(LargoEje) + Resources.Messages.bXg() + FormatMm(otra.LargoEje) + Resources.Messages.iE());
				}
				if (porEje && (EsViga || otra.EsViga)) {
					// End supports are compared first; gaps are compared only when the ends agree,
					// so at most one of these two messages is added.
					if (Math.Abs(Cara0 - otra.Cara0) > Tolerancia || Math.Abs(Cara1 - otra.Cara1) > Tolerancia) {
						diferencias.Add(Resources.Messages.Cge() + FormatMm(Cara1 - Cara0) + Resources.Messages.bXg() + FormatMm(otra.Cara1 - otra.Cara0) + Resources.Messages.CgF());
					} else if (Interiores.Count != otra.Interiores.Count
						|| Interiores.Zip(otra.Interiores, (a, b) => Math.Abs(a.Item1 - b.Item1) > Tolerancia || Math.Abs(a.Item2 - b.Item2) > Tolerancia).Any(d => d)) {
						diferencias.Add(string.Format(Resources.Messages.Cgf(), Interiores.Count, otra.Interiores.Count));
					}
				}
				string[] ejes = { Resources.Messages.XG(), Resources.Messages.Gm(), Resources.Messages.GP() };
				// Hosts with an axis skip local X here, since the axis length and supports already
				// cover it.
				for (int i = porEje ? 1 : 0; i < 3; i++) {
					double medida = Max[i] - Min[i];
					double otraMedida = otra.Max[i] - otra.Min[i];
					// Size and position along each local axis must both match within tolerance,
					// e.g. the same depth shifted by 2 cm still differs.
					if (Math.Abs(medida - otraMedida) > Tolerancia || Math.Abs(Min[i] - otra.Min[i]) > Tolerancia || Math.Abs(Max[i] - otra.Max[i]) > Tolerancia) {
						diferencias.Add(ejes[i] + Resources.Messages.bv() + FormatMm(medida) + Resources.Messages.bXg() + FormatMm(otraMedida) + Resources.Messages.iE());
					}
				}
				return string.Join(Resources.Messages.gX(), diferencias);
			}
		}

		/// <summary>
		/// Wraps a predicate as a pick filter; a predicate that throws makes the element
		/// unselectable.
		/// </summary>
		private sealed class DelegateSelectionFilter : ISelectionFilter {
			private readonly Func<Element, bool> _sirve;

			public DelegateSelectionFilter(Func<Element, bool> sirve) {
				_sirve = sirve;
			}

			public bool AllowElement(Element elem) {
				try {
					return _sirve(elem);
				} catch {
					return false;
				}
			}

			public bool AllowReference(Reference reference, XYZ position) {
				return false;
			}
		}
	}
}
