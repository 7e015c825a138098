/*
 * Turns a laid-out list of blocks into model elements on the slab. Place first deletes the tagged
 * blocks that a previous run left for the same floor. For each block it then gets a shared type
 * from EnsureType, which builds the solid with Shape and the material from ResolveMaterial, and
 * places an instance through the slab frame. Types are cached per call under the name TypeName
 * gives, and later calls find them again by name in the document. Counts, volumes and new element
 * ids are written into the result passed in.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Geometry;

namespace MelteLor;

/// <summary>
/// Models the masonry blocks that a <see cref="SlabLayout"/> lays between the ribs of a ribbed slab.
/// </summary>
/// <remarks>
/// Each block is a DirectShape instance of a DirectShapeType shared by every block of the same size.
/// The instances carry the floor's UniqueId, so a later run removes and replaces them.
/// </remarks>
public sealed class SlabBrickService
{
    /// <summary>
    /// Together with the floor's UniqueId in ApplicationDataId, this marks which DirectShapes
    /// belong to which floor, so Place can find and delete them on the next run.
    /// </summary>
    public const string ApplicationId = "MelteLor.LadrilloTecho";
    public const string MaterialName = "Ladrillo de techo (MelteLor)";

    private readonly Document _doc;

    public SlabBrickService(Document document)
    {
        _doc = document ?? throw new ArgumentNullException(nameof(document));
    }

    /// <summary>
    /// Removes the previous blocks of this floor and deposits those of <paramref name="layout"/>.
    /// </summary>
    public void Place(SlabGeometry geometry, SlabRebarDefinition definition, SlabLayout layout, SlabRebarResult result)
    {
        Floor floor = geometry.Floor;
        string owner = floor.UniqueId;

        // Deletion runs before the empty-layout check, so a run with no blocks still clears the
        // blocks of an earlier run; ReplacedBricks is left untouched when nothing is found.
        List<ElementId> previous = new FilteredElementCollector(_doc)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>()
            .Where(d => d.ApplicationId == ApplicationId && d.ApplicationDataId == owner)
            .Select(d => d.Id)
            .ToList();
        if (previous.Count > 0)
        {
            _doc.Delete(previous);
            result.ReplacedBricks = previous.Count;
        }

        if (layout.Bricks.Count == 0)
        {
            return;
        }

        ElementId category = new(BuiltInCategory.OST_GenericModel);
        ElementId materialId = ResolveMaterial();

        DirectShapeLibrary library = DirectShapeLibrary.GetDirectShapeLibrary(_doc);
        // Per-call cache keyed by type name, so each distinct size runs the document-wide search
        // in EnsureType only once.
        Dictionary<string, (ElementId TypeId, string DefinitionKey)> types = new();

        SlabFrame frame = geometry.Frame;
        double height = layout.BrickHeight;
        // Every block of this floor gets the same comment: the prefix followed by the floor's
        // element id.
        string code = LadrillosCode.Prefijo + floor.Id.Value;

        foreach (SlabBrick brick in layout.Bricks)
        {
            // Whole blocks of one metope width share a type, while every distinct cut length adds
            // a type of its own.
            string typeName = TypeName(brick, definition.Bricks.Length, height);
            if (!types.TryGetValue(typeName, out (ElementId TypeId, string DefinitionKey) kind))
            {
                kind = EnsureType(typeName, brick.Length, brick.Width, height, materialId, category, library);
                types[typeName] = kind;
            }

            // The block's own X, Y and Z are mapped onto the frame's U, V and normal, so the
            // length runs along the metope, the width that Shape centres on Y is centred on Cross,
            // and the base sits at the slab's bottom depth.
            Transform transform = Transform.Identity;
            transform.Origin = frame.Point(brick.Start, brick.Cross, geometry.BottomDepth);
            transform.BasisX = frame.U;
            transform.BasisY = frame.V;
            transform.BasisZ = frame.Normal;

            DirectShape shape = DirectShape.CreateElementInstance(_doc, kind.TypeId, category, kind.DefinitionKey, transform);
            // Reassigns the shared type when the created instance reports a different type id.
            if (shape.GetTypeId() != kind.TypeId)
            {
                shape.SetTypeId(kind.TypeId);
            }

            shape.ApplicationId = ApplicationId;
            shape.ApplicationDataId = owner;

            // Tagging is skipped, not failed, when the parameter is missing or read-only.
            Parameter comments = shape.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (comments is not null && !comments.IsReadOnly)
            {
                comments.Set(code);
            }

            result.BrickIds.Add(shape.Id);
            if (brick.IsCut)
            {
                result.CutBricks++;
            }
            else
            {
                result.WholeBricks++;
            }
            // Sizes are in feet, as the centimetre conversions show, so this sums cubic feet; a
            // cut block counts only its cut length.
            result.BrickVolume += brick.Length * brick.Width * height;
        }

        Parameter volume = floor.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
        Parameter area = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
        // A missing parameter leaves 0 instead of failing.
        result.SlabVolume = volume?.AsDouble() ?? 0;
        result.SlabArea = area?.AsDouble() ?? 0;
    }

    /// <summary>The type a block is placed as: one per distinct size.</summary>
    public static string TypeName(SlabBrick brick, double wholeLength, double height)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // Sizes are rounded to one decimal of a centimetre. Example: whole length 30, width 30 and
        // height 12 cm give "Ladrillo techo 30 x 30 x 12", and a 12.5 cm cut piece appends " /
        // corte 12.5".
        string name = string.Format(c, "Ladrillo techo {0:0.#} x {1:0.#} x {2:0.#}",
            Units.FeetToCm(wholeLength), Units.FeetToCm(brick.Width), Units.FeetToCm(height));
        return brick.IsCut
            ? name + string.Format(c, " / corte {0:0.#}", Units.FeetToCm(brick.Length))
            : name;
    }

    private (ElementId TypeId, string DefinitionKey) EnsureType(
        string name, double length, double width, double height,
        ElementId materialId, ElementId category, DirectShapeLibrary library)
    {
        // Searches the whole document by name, so a type made by an earlier run or for another
        // floor is reused, and an existing type keeps the shape it was created with.
        DirectShapeType type = new FilteredElementCollector(_doc)
            .OfClass(typeof(DirectShapeType))
            .Cast<DirectShapeType>()
            .FirstOrDefault(t => t.Name == name);

        if (type is null)
        {
            type = DirectShapeType.Create(_doc, name, category);
            type.SetShape(Shape(length, width, height, materialId));
        }

        // The key comes from the type's UniqueId, so it stays the same across runs, and it is
        // registered only when the library does not already map it to this type.
        string key = "MelteLor.LadrilloTecho." + type.UniqueId;
        if (library.FindDefinitionType(key) != type.Id)
        {
            library.AddDefinitionType(key, type.Id);
        }

        return (type.Id, key);
    }

    /// <summary>
    /// A block in its own frame: its length runs along X, its width is centred on Y and its
    /// height rises along Z.
    /// </summary>
    private static IList<GeometryObject> Shape(double length, double width, double height, ElementId materialId)
    {
        // Example: a 30 cm wide block spans Y from -15 to +15 cm, and its rectangle runs X from 0
        // to its length before it is extruded up by height.
        double half = width / 2.0;
        XYZ[] points =
        {
            new(0, -half, 0), new(length, -half, 0), new(length, half, 0), new(0, half, 0)
        };

        var loop = new List<Curve>
        {
            Line.CreateBound(points[0], points[1]),
            Line.CreateBound(points[1], points[2]),
            Line.CreateBound(points[2], points[3]),
            Line.CreateBound(points[3], points[0])
        };

        Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(
            new List<CurveLoop> { CurveLoop.Create(loop) },
            XYZ.BasisZ,
            height,
            new SolidOptions(materialId, ElementId.InvalidElementId));

        return new List<GeometryObject> { solid };
    }

    private ElementId ResolveMaterial()
    {
        // Found by exact name; an existing material only has its appearance applied again, while a
        // new one also gets its colour and class first.
        Material existing = new FilteredElementCollector(_doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .FirstOrDefault(m => m.Name == MaterialName);

        if (existing is not null)
        {
            MaterialAppearance.ApplyAppearance(_doc, existing,
                new[] { ParameterRegistry.EngineVersionParameter, ParameterRegistry.MaterialTagParameter });
            return existing.Id;
        }

        ElementId created = Material.Create(_doc, MaterialName);
        // If the new id does not resolve to a Material, the id is still returned, without colour
        // or appearance.
        if (_doc.GetElement(created) is Material material)
        {
            material.Color = new Color(0xB8, 0x5C, 0x38);
            material.MaterialClass = "ladrillo techo";
            MaterialAppearance.ApplyAppearance(_doc, material,
                new[] { ParameterRegistry.EngineVersionParameter, ParameterRegistry.MaterialTagParameter });
        }

        return created;
    }
}
