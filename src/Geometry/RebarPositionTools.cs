/*
 * Enumerates every existing bar position of a Rebar or RebarInSystem as a BarPosition carrying
 * host element, index, bar type, centerline curves, summed length and a stirrup flag.
 * GroupRebarsByHost collects both reinforcement kinds from a document and buckets them under the
 * id returned by GetRebarHostId. GetLongestCenterline works on a BarPosition to pick its longest
 * straight segment. Enumeration is lazy, so nothing is computed until the caller iterates.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry{
internal static class RebarPositionTools{

	/// <summary> Coordenadas (Elemento,Posición,TipoBarra,Eje,Largo,Estribo) de las barras individuales de una <see cref="Rebar"/> o <see cref="RebarInSystem"/>.</summary>
	/// <param name="Elemento">Una <see cref="Rebar"/> o <see cref="RebarInSystem"/>.</param>
	/// <exception cref="Exception">Si ocurre un error.</exception>
	
	internal static IEnumerable<BarPosition> EnumerateBarPositions(Element Elemento){
		if(Elemento is Rebar Rebar){
			var TipoBarra = Rebar.Document.GetElement(Rebar.GetTypeId())as RebarBarType;
			if(TipoBarra == null)yield break;

			var Doc = Rebar.Document;
			var Forma = (Doc.GetElement(Rebar.GetShapeId()) as RebarShape);
			// The stirrup flag is true only when the shape exists and its style is StirrupTie, and
			// it is shared by all positions of this bar.
			bool Estribo = Forma != null && Forma.RebarStyle == RebarStyle.StirrupTie;

			for(int i = 0;i < Rebar.NumberOfBarPositions;i++ ){
				// Positions excluded from the set still count toward NumberOfBarPositions, so they
				// are skipped rather than ending the loop.
				if(!Rebar.DoesBarExistAtPosition(i))continue;

				List<Curve>Eje;
				try {
					Eje = Rebar.GetTransformedCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, i).ToList();
				}
				catch {continue;}

				yield return new BarPosition(Elemento:Rebar, Posicion:i, Tipo:TipoBarra, Centerline:Eje, Largo:Eje.Sum(cu => cu.Length), Estribo);
			}
		}
		else if(Elemento is RebarInSystem RebarInSystem){
			var TipoBarra = Elemento.Document.GetElement(RebarInSystem.GetTypeId())as RebarBarType;
			if(TipoBarra == null)yield break;

			List<Curve>Eje;
			try {
				Eje = RebarInSystem.GetCenterlineCurves(false, false, false).ToList();
			}
			catch{yield break;}

			for(int i = 0;i < RebarInSystem.NumberOfBarPositions;i++ ){
				if(!RebarInSystem.DoesBarExistAtPosition(i))continue;
				var tr = RebarInSystem.GetBarPositionTransform(i);
				// Each position gets transformed copies of the shared base curves.
				var Eje2 = Eje.Select(cu=> cu.CreateTransformed(tr)).ToList();
				// System bars never report as stirrups.
				yield return new BarPosition(Elemento:RebarInSystem, Posicion:i, Tipo:TipoBarra, Centerline:Eje2, Largo:Eje2.Sum(cu => cu.Length), Estribo:false);
			}
		}
	}
	
	internal static Line GetLongestCenterline(BarPosition BarPosition){
		// Arcs and other curve kinds are ignored, and null is returned when the bar has no
		// straight segment.
		return BarPosition.Centerline.OfType<Line>().OrderByDescending(l => l.Length).FirstOrDefault();
	}

	internal static ElementId GetRebarHostId(Element Elemento){
		// Any other element kind maps to InvalidElementId.
		return Elemento is Rebar r ? r.GetHostId() : Elemento is RebarInSystem rs ? rs.GetHostId() : ElementId.InvalidElementId;
	}

	/// <summary> Arma un diccionario cuyas claves son el <see cref="ElementId"/> del huésped y el valor es una lista de elementos alojados en el huésped. Pueden ser <see cref="Rebar"/> o <see cref="RebarInSystem"/>.</summary>
	/// <param name="Doc">Revit <see cref="Document"/>.</param>
	/// <exception cref="Exception">Si ocurre un error.</exception>

	internal static Dictionary<ElementId, List<Element>>GroupRebarsByHost(Document Doc){
		var primero = new Dictionary<ElementId, List<Element>>();

		var colector = new FilteredElementCollector(Doc)
			.WherePasses(new ElementMulticlassFilter(new List<Type>{typeof(Rebar), typeof(RebarInSystem)}))
			.WhereElementIsNotElementType();

		foreach(var Elemento in colector){
			var HuéspedId = GetRebarHostId(Elemento);
			// The first element seen for a host creates that host's list.
			if(!primero.TryGetValue(HuéspedId, out var List))primero[HuéspedId] = List = new List<Element>();
			List.Add(Elemento);
		}

		return primero;
	}

	internal sealed record BarPosition(Element Elemento, int Posicion, RebarBarType Tipo, List<Curve> Centerline, double Largo, bool Estribo);
}}
