/*
 * Records which rebars the slab generator wrote for each floor, finds them again, and absorbs
 * Revit warnings while they are written. Tag stores the floor's UniqueId on a rebar in an
 * extensible-storage entity. Find later collects the floor's hosted rebars and splits them by that
 * tag. Both go through Schema, so they share one schema. SlabWarningCollector works as an
 * IFailuresPreprocessor and copies warning texts into a list owned by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Which rebars belong to which slab.
    ///
    /// Each rebar the generator writes is tagged, in extensible storage, with the UniqueId of
    /// its floor, so the rebars of a floor can be found again by their host and by the tag.
    /// </summary>
    public static class SlabRebarOwnership
    {
        // One schema, one GUID.  The floor is recorded by its UniqueId.
        private static readonly Guid SchemaId = new Guid("5b8f2c6e-4f3a-4d9c-9a1e-7c2b8e6d4f10");
        private const string SchemaName = "MelteLorLosaAligeradaV1";
        private const string OwnerField = "Losa";

        private static Schema Schema()
        {
            // Lookup returns the schema already registered under this GUID, so the builder runs
            // only when no such schema exists yet, and every tag written and read uses the same
            // schema.
            Schema existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetDocumentation("Rebars written by the MelteLor slab generator.");
            // The single string field holds the floor's UniqueId rather than its ElementId. Tag
            // writes it and Find compares it as plain text.
            builder.AddSimpleField(OwnerField, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Tags <paramref name="rebar"/> as a rebar of <paramref name="floor"/>.
        /// </summary>
        public static void Tag(Rebar rebar, Floor floor)
        {
            // Like any change to the rebar, this needs an open transaction. Setting an entity of
            // this schema replaces any earlier one on the same rebar, so a rebar carries at most
            // one owner.
            Entity entity = new Entity(Schema());
            entity.Set<string>(OwnerField, floor.UniqueId);
            rebar.SetEntity(entity);
        }

        /// <summary>
        /// The rebars hosted by <paramref name="floor"/> that carry its tag, and the number of
        /// rebars hosted by it that do not.
        /// </summary>
        public static (List<ElementId>, int) Find(Document doc, Floor floor)
        {
            Schema schema = Schema();
            string uid = floor.UniqueId;

            List<ElementId> hosted = new List<ElementId>();
            int tagOnly = 0;

            // Only rebars whose host is this floor are visited, so a rebar tagged with this floor
            // but hosted elsewhere is neither returned nor counted.
            IEnumerable<Rebar> all = new FilteredElementCollector(doc)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>()
                .Where(r => r.GetHostId() == floor.Id);

            foreach (Rebar r in all)
            {
                Entity entity = r.GetEntity(schema);
                // IsValid is false when the rebar has no entity of this schema, so untagged rebars
                // and rebars tagged with another floor's UniqueId both go to the counter.
                if (entity.IsValid() && entity.Get<string>(OwnerField) == uid)
                {
                    hosted.Add(r.Id);
                }
                else
                {
                    tagOnly++;
                }
            }

            return (hosted, tagOnly);
        }
    }

    /// <summary>
    /// Collects warnings raised while the bars are being written.
    ///
    /// Each warning's text is added once to the sink, and the warning is removed so the
    /// transaction goes on.
    /// </summary>
    public sealed class SlabWarningCollector : IFailuresPreprocessor
    {
        private readonly List<string> _sink;

        public SlabWarningCollector(List<string> sink)
        {
            _sink = sink;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                // Errors and other severities are left in place for Revit's normal handling; only
                // warnings are recorded and removed.
                if (failure.GetSeverity() != FailureSeverity.Warning)
                    continue;

                string text = "Advertencia de Revit: " + failure.GetDescriptionText();
                // The list lookup keeps each text once across every call sharing this sink, so a
                // warning repeated for many bars is reported a single time.
                if (!_sink.Contains(text)) _sink.Add(text);
                // Deleting the warning keeps it out of the failure dialog, and returning Continue
                // lets the transaction go on.
                failuresAccessor.DeleteWarning(failure);
            }
            return FailureProcessingResult.Continue;
        }
    }
}
