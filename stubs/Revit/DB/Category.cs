// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps one Category per built-in category in a static table shared across every document,
    /// along with per-instance styles, line weights and patterns.
    /// </summary>
    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> Todas = new();

        public Category(BuiltInCategory builtInCategory, string name = null)
        {
            BuiltInCategory = builtInCategory;
            Name = name ?? builtInCategory.ToString();
            Id = new ElementId((long)builtInCategory);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }

        /// <summary>
        /// This stub ignores the document argument, so all documents share one object per built-in
        /// category, unlike Revit, where categories belong to a document.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            lock (Todas) return Todas.TryGetValue(categoryId, out var c) ? c : Todas[categoryId] = new Category(categoryId);
        }
        public bool AllowsBoundParameters { get; set; } = true;
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        /// <summary>The category's style (one per kind), made on first request.</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
            => _estilos.TryGetValue(graphicsStyleType, out var g) ? g : _estilos[graphicsStyleType] = new GraphicsStyle { Name = Name, GraphicsStyleType = graphicsStyleType, GraphicsStyleCategory = this };
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _estilos = new();
        public List<Category> SubCategories { get; } = new();
        private static long _siguienteSub = -9000000;
        internal Category(Category parent, string name)
        {
            BuiltInCategory = parent.BuiltInCategory; Name = name; Parent = parent;
            Id = new ElementId(System.Threading.Interlocked.Decrement(ref _siguienteSub));
        }
        public Category Parent { get; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        private readonly Dictionary<GraphicsStyleType, int> _grosores = new();
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) => _grosores[graphicsStyleType] = lineWeight;
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => _grosores.TryGetValue(graphicsStyleType, out var g) ? g : null;
        private readonly Dictionary<GraphicsStyleType, ElementId> _patrones = new();
        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) => _patrones[graphicsStyleType] = linePatternId;
        public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) => _patrones.TryGetValue(graphicsStyleType, out var id) ? id : ElementId.InvalidElementId;
    }
}
