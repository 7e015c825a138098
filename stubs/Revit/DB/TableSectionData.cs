// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class TableSectionData
    {
        public TableSectionData(List<string[]> cells) { Cells = cells; }
        internal List<string[]> Cells { get; }
        public int NumberOfRows => Cells.Count;
        public int NumberOfColumns => Cells.Count == 0 ? 0 : Cells[0].Length;
        public void SetCellText(int row, int column, string text) => Cells[row][column] = text;
    }
}
