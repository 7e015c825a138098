// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Ceiling : HostObject
    {
        /// <summary>Stand-in only: the outline and slope given at creation.</summary>
        public IList<CurveLoop> Contorno { get; private set; }
        public double Pendiente { get; private set; }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var ceiling = document.Add(new Ceiling { TypeId = ceilingTypeId, LevelId = levelId, Contorno = profile.ToList() });
            ceiling.AddParameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, 0.0);
            return ceiling;
        }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId, Line slopeArrow, double slope)
        {
            Ceiling ceiling = Create(document, profile, ceilingTypeId, levelId);
            ceiling.Pendiente = slope;
            return ceiling;
        }
    }
}
