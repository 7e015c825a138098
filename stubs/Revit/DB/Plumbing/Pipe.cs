// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public PipeType PipeType => Document?.GetElement(TypeId) as PipeType;
        public ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>A pipe from startPoint to endPoint with a connector at each end.</summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (startPoint.DistanceTo(endPoint) < document.Application.ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The pipe is too short.");
            var pipe = new Pipe { SystemTypeId = systemTypeId, TypeId = pipeTypeId, ReferenceLevelId = levelId, Diameter = 0.25 };
            pipe.Location = new LocationCurve(Line.CreateBound(startPoint, endPoint));
            pipe.ConnectorManager = new ConnectorManager(pipe);
            XYZ along = (endPoint - startPoint).Normalize();
            pipe.ConnectorManager.Connectors.Insert(new Connector(pipe, startPoint, -along, pipe.Diameter / 2));
            pipe.ConnectorManager.Connectors.Insert(new Connector(pipe, endPoint, along, pipe.Diameter / 2));
            pipe.AddParameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, pipe.Diameter);
            return document.Add(pipe);
        }
    }
}
