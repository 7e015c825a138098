/*
 * Runs a self-check against one fixed test model. It reads a wall family instance and builds a
 * sample section sketch with boundary bars and a perimeter tie. It then tries tie layouts A
 * (Variable false) and B (Variable true) twice: first through the section sketch service inside a
 * transaction, then through the full rebar service inside transaction groups. Every change is
 * rolled back, and a text report of expected versus actual counts, warnings and failures is
 * returned. The early checks return a single message instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor;

public static class PlacaOwnScheduleChecks
{
	public static string Run(Document doc)
	{
		if (doc.Title != "Flat_Bar_Rebar_Rule_Test_Model")
		{
			return "Not on test file";
		}
		StringBuilder report = new StringBuilder();
		// Rebar count before any change. It is reported beside the final count, so any Rebar left
		// over after the rollbacks shows up in the report.
		int elementCount = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).GetElementCount();

		Element element = doc.GetElement(new ElementId(3191612L));
		FamilyInstance familyInstance;
		// Stops unless the element is a family instance that belongs to no group.
		if ((familyInstance = element as FamilyInstance) == null || familyInstance.GroupId != ElementId.InvalidElementId)
		{
			return "MSLab band 已不在主 rule file。";
		}
		// In a workshared model, an element owned by another user cannot be edited, so the check
		// stops here.
		if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, element.Id) == CheckoutStatus.OwnedByOtherUser)
		{
			return "MSLab band 在目前 workset 沒有完整 checkout，不能做自產 Rebar 試驗。";
		}
		PlacaGeometry geometry;
		string error;
		if (!PlacaSectionReader.TryRead(familyInstance, 4.0, out geometry, out error))
		{
			return error;
		}

		PlacaRebarDefinition placaRebarDefinition = PlacaRebarDefinition.CreateDefault(doc, geometry);
		// Only the first boundary zone from the solver is sketched, using that node's own
		// longitudinal and tie bar types.
		BoundaryElementLayout node = PlacaRebarSolver.Solve(geometry, placaRebarDefinition).BoundaryElements.First();
		BoundaryElementDefinition boundaryElementDefinition = placaRebarDefinition.For(node.NodeIndex);
		SectionSketch sketch = new SectionSketch(geometry.Outline.Select((XYZ point) => new SectionPoint(point.X, point.Y)).ToList(), geometry.Cover);
		foreach (XYZ barPosition in node.BarPositions)
		{
			sketch.AddBar(barPosition.X, barPosition.Y, boundaryElementDefinition.LongitudinalBarType, SketchBarRole.Boundary);
		}
		SketchTie sketchTie = SectionSketchFactory.AddPerimeterTie(sketch, boundaryElementDefinition.TieBarType, boundaryElementDefinition.TieHookType);
		if (sketchTie == null)
		{
			return "sketch 無法加入外圍箍筋。";
		}
		// Any validation message ends the check, with all messages joined by line breaks.
		IReadOnlyList<string> values = SectionSketchGeometry.Validate(sketch);
		if (values.Count > 0)
		{
			return string.Join("\n", values);
		}
		Transaction transaction = new Transaction(doc, "placa layout schedule A/B tie assignment/preview");
		try
		{
			transaction.Start();
			try
			{
				SectionFrame frame = new SectionFrame(geometry.PointAt(XYZ.Zero, geometry.BaseElevation), geometry.LocalSystem.BasisX, geometry.LocalSystem.BasisY);
				// The first pass uses a uniform 15 cm distribution (A) and the second a variable
				// one (B).
				bool[] previewModes = new bool[2] { false, true };
				foreach (bool previewVariable in previewModes)
				{
					SketchTieDistribution distribution = new SketchTieDistribution
					{
						SpacingCm = 15.0,
						Variable = previewVariable
					};
					// The expected bar count is the sum of the runs' Count values, and it is
					// logged beside the Rebar's actual NumberOfBarPositions.
					IReadOnlyList<StirrupRun> runs = distribution.Solve(geometry.BaseElevation, geometry.TopElevation, geometry.Cover, sketchTie.BarType.BarModelDiameter);
					CustomSpacingFormula.Layout layout = CustomSpacingFormula.Build(runs);
					SectionSketchOptions options = new SectionSketchOptions
					{
						CreateLongitudinal = false,
						ApplyTieLayout = delegate(Rebar rebar)
						{
							using (RebarShapeDrivenAccessor accessor = rebar.GetShapeDrivenAccessor())
							{
								RevitExtensions.ThrowCustomSpacingUnsupported(accessor, layout.Formula, layout.ArrayLength, true, true, true);
								report.AppendLine((previewVariable ? "B tie assignment/preview:" : "A tie assignment/preview:") + " formula=" + layout.Formula + "; expectedBars=" + runs.Sum((StirrupRun run) => run.Count) + "; actualBars=" + rebar.NumberOfBarPositions);
								doc.Regenerate();
								report.AppendLine("  保存告警後：" + rebar.NumberOfBarPositions);
								// With a single run, the layout is also set directly as number
								// with spacing, and the count is logged again after regenerating.
								if (runs.Count == 1)
								{
									accessor.SetLayoutAsNumberWithSpacing(runs[0].Count, runs[0].Spacing, true, true, true);
									doc.Regenerate();
									report.AppendLine("  只置 B regenerate 告警後：" + rebar.NumberOfBarPositions);
								}
							}
						}
					};
					// The service receives one run of Count 1 at the first run's start elevation.
					// The tie layout itself is applied in the ApplyTieLayout callback, and
					// longitudinal bars are not created.
					SectionSketchResult sectionSketchResult = new SectionSketchRebarService(doc).Generate(familyInstance, sketch, frame, geometry.BaseElevation, geometry.TopElevation, new StirrupRun[1]
					{
						new StirrupRun
						{
							StartElevation = runs[0].StartElevation,
							Count = 1
						}
					}, options);
					IReadOnlyList<string> warnings = sectionSketchResult.Warnings;
					report.AppendLine("section tie accessor preview warnings: " + string.Join(" / ", warnings));
				}
			}
			catch (Exception ex)
			{
				report.AppendLine("section tie accessor preview 失敗；rollback：" + ex);
			}
			finally
			{
				// The whole first phase is rolled back here, on success or failure, before the
				// transaction groups start.
				if (transaction.HasStarted() && !transaction.HasEnded())
				{
					transaction.RollBack();
				}
			}
			bool[] placementModes = new bool[2] { false, true };
			foreach (bool placementVariable in placementModes)
			{
				using (TransactionGroup transactionGroup = new TransactionGroup(doc, "楔形梯形配置測試"))
				{
					transactionGroup.Start();
					try
					{
						sketchTie.Distribution = new SketchTieDistribution
						{
							SpacingCm = 15.0,
							Variable = placementVariable
						};
						placaRebarDefinition.Sketches.Clear();
						// The distribution is set on the original sketch's tie just above, and a
						// clone then becomes the only sketch stored for this wall.
						placaRebarDefinition.Sketches.Add(geometry.ElementId, sketch.Clone());
						int expectedTies = sketchTie.Distribution.Solve(geometry.BaseElevation, geometry.TopElevation, geometry.Cover, sketchTie.BarType.BarModelDiameter).Sum((StirrupRun run) => run.Count);
						PlacaRebarResult placaRebarResult = new PlacaRebarService(doc).Generate(new List<PlacaGeometry> { geometry }, placaRebarDefinition);
						int actualTiePieces = placaRebarResult.HorizontalPieces + placaRebarResult.BoundaryTiePieces + placaRebarResult.CrossTiePieces;
						// Horizontal, boundary-tie and cross-tie pieces together must equal the
						// solved tie count. A mismatch throws and is logged as a failure, and the
						// group is rolled back either way.
						if (actualTiePieces != expectedTies)
						{
							throw new InvalidOperationException("sketch 試驗的實際橫箍編號數量與距離階梯公式不符。");
						}
						report.AppendLine("sketch placement " + (placementVariable ? "B" : "A") + ": expectedTies=" + expectedTies + "; actualTiePieces=" + actualTiePieces + "; warnings=" + placaRebarResult.Warnings.Count);
					}
					catch (Exception ex)
					{
						report.AppendLine("sketch placement 失敗；rollback：" + ex);
					}
					finally
					{
						if (transactionGroup.HasStarted() && !transactionGroup.HasEnded())
						{
							transactionGroup.RollBack();
						}
					}
				}
			}
			int finalElementCount = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).GetElementCount();
			report.AppendLine("placa schedule 後 Rebar 數量：preview=" + elementCount + "；變更後=" + finalElementCount + "；交易將回復。");
			return report.ToString();
		}
		finally
		{
			if (transaction != null)
			{
				((IDisposable)transaction).Dispose();
			}
		}
	}
}
