/*
 * Regenerates or previews a pipe network from selected lines inside one Revit transaction group.
 * Run checks editability, exact match with any earlier tagged network, overlap with untagged pipes
 * and downstream connections before changing anything. It then deletes the tagged elements, calls
 * the generator and builds labelled segments. A preview or failed run rolls the group back;
 * otherwise new pipes and fittings are stamped with the line key and the group becomes one undo
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;

namespace MelteLor;

public sealed record MepPreviewSegment(XYZ Start, XYZ End, string Text, bool Gravity, bool Conflict = false);

/// <summary>
/// Returned even after a rollback, so Segments keeps coordinates captured before the changes were
/// undone.
/// </summary>
public sealed class MepRoutePreview
{
    public PipeRunResult Result { get; set; } = new();
    public List<MepPreviewSegment> Segments{get;}=[];
}

/// <summary>Runs MEP generation or preview under Revit transaction lifecycle.</summary>
public sealed class MepManagedRoute
{
    /// <summary>
    /// Throws for an element that is invalid, pinned, in a group, or in a workshared document owned
    /// by another user.
    /// </summary>
    internal static void ValidateEditable(Element e){
        if(!e.IsValidObject||e.Pinned||e.GroupId!=ElementId.InvalidElementId||e.Document.IsWorkshared&&WorksharingUtils.GetCheckoutStatus(e.Document,e.Id)==CheckoutStatus.OwnedByOtherUser)
            throw new InvalidOperationException("选中的线条或现有管道不能编辑。ID:"+e.Id.Value);}
    static readonly Guid SchemaId=new("D6F3A8A2-7B4E-4A43-9B85-5E618F3A0001");
    /// <summary>
    /// Reuses the schema already registered in the session, else builds one with a single string
    /// field for the source-line key.
    /// </summary>
    static Schema GetSchema(){
        Schema s=Schema.Lookup(SchemaId);
        if(s!=null)return s;
        SchemaBuilder b=new(SchemaId);
        b.SetSchemaName("MelteLorManagedRoute");
        b.AddSimpleField("SourceKeys",typeof(string));
        return b.Finish();
    }
    readonly Document _doc;public MepManagedRoute(Document doc)=>_doc=doc;
    /// <summary>
    /// Compares the exact runtime type, so subclasses such as Pipe never qualify; null gives false.
    /// </summary>
    internal static bool IsRouteCandidate(Element? e)=>e?.GetType()==typeof(Element)&&(e.Category?.BuiltInCategory.ToString()=="OST_Conduit"||e.Category?.BuiltInCategory.ToString()=="OST_FabricationPipework");
    public MepRoutePreview Run(IReadOnlyList<CurveElement> lines, PipeRunDefinition settings, bool preview)
    {
        if(settings.DeleteSourceLines) throw new InvalidOperationException("管网重生成不能删除原始管道；拓扑由管道和连接件共同定义。");
        // Distinct UniqueIds sorted and joined with '|' give the same key whatever the selection
        // order.
        foreach(CurveElement line in lines)ValidateEditable(line);var schema=GetSchema();string marker=string.Join("|",lines.Select(l=>l.UniqueId).Distinct().OrderBy(x=>x));
        var distinctMarkers=marker.Split('|').ToHashSet();
        var old=new FilteredElementCollector(_doc).WhereElementIsNotElementType().Where(e=>e.GetEntity(schema).IsValid()).ToList();var stale=new List<Element>();
        // An element tagged with any selected id must carry exactly this key, so a run replaces a
        // whole earlier network or nothing.
        foreach(var e in old){string value=e.GetEntity(schema).Get<string>("SourceKeys");if(!value.Split('|').Any(distinctMarkers.Contains))continue;if(value!=marker)throw new InvalidOperationException("当前选区与已有生成网络不属于同一完整管网，请一次性选择全部管网线条，禁止部分重生成");stale.Add(e);}
        foreach(Element e in stale)ValidateEditable(e);
        // Ids the cleanup delete may remove: the tagged elements plus dependents passing
        // IsRouteCandidate.
        var previousIds=stale.Select(e=>e.Id).ToHashSet();var allow=new HashSet<ElementId>(previousIds.Concat(stale.SelectMany(e=>e.GetDependentElements(null)).Where(id=>IsRouteCandidate(_doc.GetElement(id)))));
        // Each line end is projected onto the axis of an untagged straight pipe; an end over 1e-5
        // ft off it means not collinear. Otherwise overlap is min(length, max(ta,tb)) minus max(0,
        // min(ta,tb)): a 10 ft pipe with ta 8 and tb 15 gives 10 minus 8, 2 ft, which exceeds the
        // short-curve tolerance and throws.
        foreach(Pipe pipe in new FilteredElementCollector(_doc).OfClass(typeof(Pipe)))if(!previousIds.Contains(pipe.Id)&&pipe.Location is LocationCurve loc&&loc.Curve is Line axis)
            foreach(CurveElement selected in lines)if(selected.GeometryCurve is Line line){XYZ origin=axis.GetEndPoint(0);XYZ direction=axis.Direction;XYZ a=line.GetEndPoint(0),b=line.GetEndPoint(1);double ta=(a-origin).DotProduct(direction),tb=(b-origin).DotProduct(direction);if(a.DistanceTo(origin+ta*direction)>1e-5||b.DistanceTo(origin+tb*direction)>1e-5)continue;if(Math.Min(axis.Length,Math.Max(ta,tb))-Math.Max(0,Math.Min(ta,tb))>_doc.Application.ShortCurveTolerance)throw new InvalidOperationException("选中线条"+selected.Id.Value+"覆盖现有管道"+pipe.Id.Value+"。请取消勾选“移除现有管道、过渡件、设备与管件”，再使用贴合连接管网/冲突：原图线不会被修改，仅新建连接件和同步管件。");}
        // A tagged element end-connected to anything untagged would lose a live link, so the run
        // stops before any change.
        foreach(Element existing in stale)
        {
            var manager=(existing as Pipe)?.ConnectorManager??(existing as FamilyInstance)?.MEPModel?.ConnectorManager;
            if(manager==null)continue;foreach(Connector own in manager.Connectors)foreach(Connector external in own.AllRefs)
                if(external.ConnectorType==ConnectorType.End&&external.Owner.Id!=existing.Id&&!previousIds.Contains(external.Owner.Id)&&own.IsConnectedTo(external))
                    throw new InvalidOperationException("当前重生成会替换的某根管道仍连接下游管网或设备。必须选择上游节点，由附属管道替换移除的整段。");
        }
        TransactionGroup group=new(_doc,preview?"管线生成预览":"生成机电管网");
        try
        {
            group.Start();
            try
            {
                if(stale.Count>0)
                {
                    // Type names are read before deletion, since deleted ids can no longer be
                    // resolved for the message.
                    var dependentTypes=stale.SelectMany(e=>e.GetDependentElements(null)).Distinct().ToDictionary(id=>id,id=>_doc.GetElement(id)?.GetType().FullName??"<missing>");
                    using Transaction delete=new(_doc,"彻底清理上一轮 MEP 生成");delete.Start();var deleted=_doc.Delete(previousIds.ToList());
                    // Any deleted id outside the allowed set aborts the run.
                    var unexpected=deleted.Where(id=>!allow.Contains(id));if(unexpected.Any())throw new InvalidOperationException("清理上一轮生成时，Revit 自动删除了本禁改对象："+string.Join(",",deleted.Where(id=>!previousIds.Contains(id)).Select(id=>$"{CollectionExtensions.GetValueOrDefault(dependentTypes,id,"<missing>")}#{id.Value}")));
                    if(delete.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("无法提交清理事务，请勿编辑禁改图元后重试。");
                }
                // Correction runs only when requested and the generator neither rolled back nor
                // reported errors.
                var result=new MepPipeGeneratorService(_doc).Generate(lines,settings);if(settings.CheckCorrectionClearance&&!result.RolledBack&&result.Errors.Count==0)MepCorrectionPlanner.Execute(_doc,result);
                var response=new MepRoutePreview{Result=result};response.Segments.AddRange(result.PreviewSegments);
                // Labels are built only when the generator gave no preview segments; then the loop
                // exits at once.
                foreach(ElementId id in result.PipeIds){
 // Gradient is vertical change over horizontal length: 0.02 ft over 1 ft gives 2%. Zero horizontal
 // length gets the device-connection label; elevations go from feet to metres.
 if(result.PreviewSegments.Count>0)break;Pipe? pipe=_doc.GetElement(id) as Pipe;if(pipe?.Location is not LocationCurve loc)continue;var start=loc.Curve.GetEndPoint(0);var end=loc.Curve.GetEndPoint(1);double dx=end.X-start.X,dy=end.Y-start.Y;double length=Math.Sqrt(dx*dx+dy*dy);string gradient=length>1e-6?$"{Math.Abs(end.Z-start.Z)/length*100:0.###}%":"设备连接";response.Segments.Add(new MepPreviewSegment(start,end,$"始{Units.FeetToMm(start.Z)/1000:F2}m,终{Units.FeetToMm(end.Z)/1000:F2}m · {gradient}",settings.Slope!=null));
                }
                // The rollback removes the new elements, so the id lists are cleared.
                if(preview||result.RolledBack||result.Errors.Count>0){group.RollBack();result.PipeIds.Clear();result.FittingIds.Clear();return response;}
                using(Transaction tag=new(_doc,"记录机电算法管道")){
 // The key stamped here is what lets the next run with the same lines find and replace these
 // elements.
 tag.Start();foreach(ElementId id in result.PipeIds.Concat(result.FittingIds)){var entity=new Entity(schema);entity.Set("SourceKeys",marker);_doc.GetElement(id).SetEntity(entity);}if(tag.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("最终无法落定");
                }
                var assimilation=group.Assimilate();if(assimilation!=TransactionStatus.Committed)throw new InvalidOperationException("事务已提交到临时状态，但 Revit 没有完成集成提交。请撤销操作。");
                return response;
            }catch{if(group.GetStatus()==TransactionStatus.Started)group.RollBack();throw;}
        }finally{group?.Dispose();}
    }
}

public sealed class NetworkSlopeDefinition
{
    public SlopeSettings Slope {get;set;}=new();
    public double JoinTolerance{get;set;}=Units.MmToFeet(2);
    public double CollinearTolerance{get;set;}=PipeRunDefinition.Degrees(.05);
    public double AlignTolerance{get;set;}=PipeRunDefinition.Degrees(2);
    public double MaxAlignmentShift{get;set;}=Units.MmToFeet(25);
    public bool AlignThroughRuns{get;set;}=true;
    public bool RebuildFittings{get;set;}=true;
    /// <summary>
    /// Only slope errors and a negative join tolerance are reported; the other tolerances are not
    /// checked.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {var errors=new List<string>(Slope.Validate());if(JoinTolerance<0)errors.Add("连接容差不能小于0mm。");return errors;}
}
