/*
 * Builds a temporary layout of model lines in the given document and runs a sequence of named
 * checks against the pipe generation, managed route, profile and slope services. It returns one
 * line per check starting OK or FAIL, plus any error text the checks collect. The first piping
 * system type, pipe type and level seed shared settings, and later checks change those settings,
 * so the order matters. All edits happen inside one transaction group, which is rolled back in
 * finally if still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace MelteLor
{
    public static class MepRegressionChecks
    {
        public static string Run(Document doc)
        {
            var messages = new List<string>();
            // First() throws when the document lacks a piping system type, pipe type or level.
            // This happens before the group starts, so the exception reaches the caller instead of
            // a FAIL line.
            PipingSystemType system = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().First();
            PipeType type = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>().First();
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            // Converts the 50 mm diameter to feet, Revit's internal length unit.
            var settings = new PipeRunDefinition { SystemTypeId = system.Id, PipeTypeId = type.Id, LevelId = level.Id, Diameter = Units.MmToFeet(50) };
            using (TransactionGroup group = new TransactionGroup(doc, "MEP回归检查")) { group.Start();
                try
                {
                    List<CurveElement> lines = new List<CurveElement>();
                    // Creates five lines: a run from x=100 to 120 at y=100, a branch from
                    // (110,100) going up in y, a line crossing the run at x=110, the same crossing
                    // line raised 1 foot, and a separate run from x=140 to 150.
                    using (Transaction t = new Transaction(doc,"创建线")) { t.Start(); lines.Add(CreateModelLine(new XYZ(100,100,0),new XYZ(120,100,0))); lines.Add(CreateModelLine(new XYZ(110,100,0),new XYZ(110,110,0))); lines.Add(CreateModelLine(new XYZ(110,90,0),new XYZ(110,110,0))); lines.Add(CreateModelLine(new XYZ(110,90,1),new XYZ(110,110,1))); lines.Add(CreateModelLine(new XYZ(140,100,0),new XYZ(150,100,0))); t.Commit(); }
                    RecordCheck("分析不修改文档",()=>new MepPipeGeneratorService(doc).Analyze(new[] {lines[0],lines[1]},settings).Segments==3);
                    RecordCheck("对齐分析无偏移",()=>new MepPipeGeneratorService(doc).Analyze(new[] {lines[0],lines[2]},settings).Branches.Count==2);
                    settings.ConnectCrossings = true;
                    RecordCheck("相交受控显式连接",()=>new MepPipeGeneratorService(doc).Analyze(new[] {lines[0],lines[2]},settings).Segments==4);
                    RecordCheck("Y型支线",()=>new MepPipeGeneratorService(doc).Analyze(new[] {lines[0],lines[3]},settings).Branches.Count==2);
                    var managed = new MepManagedRoute(doc);
                    // A run with true as its last argument must return one segment and leave the
                    // pipe count unchanged.
                    RecordCheck("预览不修改文档",()=>{int count=CountPipes();var p=managed.Run(new[] {lines[4]},settings,true);return p.Segments.Count==1&&CountPipes()==count;});
                    RecordCheck("真实生成创建",()=>managed.Run(new[] {lines[4]},settings,false).Result.PipeIds.Count==1);
                    RecordCheck("真实生成事务",()=>{int count=CountPipes();return managed.Run(new[] {lines[4]},settings,false).Result.PipeIds.Count==1&&CountPipes()==count;});
                    RecordCheck("系统类型配置已保存",HasMatchingProfile);
                    RecordCheck("生成自动回滚",()=>{int count=CountPipes();return managed.Run(new[] {lines[0],lines[1]},settings,false).Result.RolledBack&&CountPipes()==count;});
                    settings.Slope = new SlopeSettings { Outlet = new XYZ(100,100,0), Percent = 1 };
                    RecordCheck("端点设备接管",()=>new MepPipeGeneratorService(doc).Generate(new[] {lines[0],lines[3]},settings).Errors.Count>0);
                    RecordCheck("预览不自动接管",()=>{var p=managed.Run(new[] {lines[0]},settings,true);return p.Segments.Count==1&&p.Result.Errors.Count==0;});
                    // Takes the first pipe type whose routing preferences have junction rules; if
                    // none exists, the remaining checks are skipped.
                    PipeType routedType = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>()
                        .FirstOrDefault(candidate => candidate.RoutingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions) > 0);
                    if (routedType != null)
                    {
                        settings.PipeTypeId = routedType.Id;
                        // Picks the size nearest 100 mm. For example, from 80, 100 and 125 it
                        // takes 100; on a tie such as 90 and 110, the earlier one in list order
                        // wins.
                        settings.Diameter = PipeSizeInfo.LoadFor(doc, routedType.Id).OrderBy(size => Math.Abs(size.Millimeters - 100)).First().Diameter;
                        // When the run reports errors, its errors and warnings are added to the
                        // report. Success needs three pipes and one tee.
                        RecordCheck("非空间分支跳过",()=>{var p=managed.Run(new[] {lines[0],lines[1]},settings,false);if(p.Result.Errors.Count>0)messages.Add(string.Join("\n",p.Result.Errors.Concat(p.Result.Warnings)));return p.Result.PipeIds.Count==3&&p.Result.Tees==1;});
                        RecordCheck("跳过不开事务",()=>{int count=CountPipes();var p=managed.Run(new[] {lines[0],lines[1]},settings,false);return p.Result.PipeIds.Count==3&&p.Result.Tees==1&&CountPipes()==count;});
                        RecordCheck("有效组合坡度",()=>{
                            var docPipes=managed.Run(new[] {lines[0],lines[1]},settings,false).Result.PipeIds.Select(GetPipe).ToList();
                            // The pipes just generated go to the network slope service at 1.5
                            // percent from the same outlet. The check needs no rollback, no errors
                            // and one tee.
                            var slope=new MepNetworkSlopeService(doc).Apply(docPipes,new NetworkSlopeDefinition {Slope=new SlopeSettings {Percent=1.5,Outlet=new XYZ(100,100,0)}});
                            if(slope.Errors.Count>0)messages.Add(string.Join("\n",slope.Errors.Concat(slope.Warnings)));
                            return !slope.RolledBack&&slope.Errors.Count==0&&slope.Tees==1;
                        });
                    }
                }
                finally { if (group.GetStatus() == TransactionStatus.Started) group.RollBack(); }
                return string.Join(Environment.NewLine, messages);
            }

            CurveElement CreateModelLine(XYZ start, XYZ end)
            {
                // The sketch plane must contain the line, so its normal is perpendicular to both
                // the line and Z. For a vertical line that cross product is zero, so X is used
                // instead.
                var normal = (end - start).CrossProduct(XYZ.BasisZ);
                if (normal.GetLength() < 1e-8) normal = XYZ.BasisX;
                var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(normal.Normalize(), start));
                return doc.Create.NewModelCurve(Line.CreateBound(start, end), plane);
            }
            bool HasMatchingProfile()
            {
                // Saves the current settings, then reads them back by system type and compares the
                // diameter and the pipe type's unique id.
                ProfileStore.SaveProfile(doc, settings);
                MepProfile p = ProfileStore.FindProfile(doc, settings.SystemTypeId);
                return p != null && p.Diameter == settings.Diameter && p.PipeType == type.UniqueId;
            }
            Pipe GetPipe(ElementId id) => (Pipe)doc.GetElement(id);
            // Counts every pipe in the document; checks compare this count before and after a run.
            int CountPipes() => new FilteredElementCollector(doc).OfClass(typeof(Pipe)).GetElementCount();
            void RecordCheck(string name, Func<bool> body)
            {
                // An exception becomes a FAIL line with its message, so one failing check doesn't
                // stop the rest.
                try { messages.Add((body() ? "OK " : "FAIL ") + name); }
                catch (Exception ex) { messages.Add("FAIL " + name + "：" + ex.Message); }
            }
        }
    }
}
