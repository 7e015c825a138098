// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI
{
    /// <summary>
    /// A dialog. Nothing is shown: each Show records its title and text in Shown and answers with the
    /// next value of Answers (a test sets them), or Close/Cancel when none is left.
    /// </summary>
    public class TaskDialog
    {
        /// <summary>Stand-in only: every dialog shown, as "title: text".</summary>
        public static List<string> Shown { get; } = new();
        /// <summary>Stand-in only: the answers the next dialogs give, in order.</summary>
        public static Queue<TaskDialogResult> Answers { get; } = new();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string Id { get; set; } = "";
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExpandedContent { get; set; } = "";
        public string FooterText { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public List<(TaskDialogCommandLinkId Id, string Text)> CommandLinks { get; } = new();

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => CommandLinks.Add((id, mainContent));
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) => CommandLinks.Add((id, mainContent));

        public TaskDialogResult Show()
        {
            Shown.Add(Title + ": " + string.Join(" ", new[] { MainInstruction, MainContent }.Where(s => !string.IsNullOrEmpty(s))));
            return Answers.Count > 0 ? Answers.Dequeue() : CommandLinks.Count == 0 && CommonButtons.HasFlag(TaskDialogCommonButtons.Close) ? TaskDialogResult.Close : TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        public bool AllowCancellation { get; set; } = true;
    }
}
