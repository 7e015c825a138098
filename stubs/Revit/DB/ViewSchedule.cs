// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var schedule = new ViewSchedule();
            schedule.Definition.CategoryId = categoryId;
            return document.Add(schedule);
        }
    }
}
