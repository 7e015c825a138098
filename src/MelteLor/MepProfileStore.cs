/*
 * Keeps one pipe profile per piping system type in the project file. The profiles live as a JSON
 * dictionary, keyed by the system type's UniqueId, in a single string field of an
 * extensible-storage entity on Project Information. Reads and writes both reload the whole
 * dictionary. Saving changes one entry and then rewrites the entire JSON inside its own
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using MelteLor;

namespace MelteLor
{
    public sealed record MepProfile(string PipeType, double Diameter, bool Slope, double Percent);
}

namespace App.Icons
{
    internal static class ProfileStore
    {
        /// <summary>
        /// A fixed GUID lets later sessions find data already written. The schema is built only
        /// when it is not yet registered.
        /// </summary>
        private static Schema GetSchema()
        {
            Guid id = new("E993484B-5A28-4C32-94D7-6F977E48F226");
            Schema? existing = Schema.Lookup(id);
            if (existing != null) return existing;
            SchemaBuilder builder = new(id);
            builder.SetSchemaName("MelteLorMepProfiles");
            builder.AddSimpleField("Json", typeof(string));
            return builder.Finish();
        }

        private static Dictionary<string, MepProfile> Load(Document document, Schema schema)
        {
            Entity entity = document.ProjectInformation.GetEntity(schema);
            // A project with no stored entity yields an empty dictionary rather than an error.
            if (!entity.IsValid()) return new();
            return JsonSerializer.Deserialize<Dictionary<string, MepProfile>>(entity.Get<string>("Json")) ?? new();
        }

        public static MepProfile? FindProfile(Document document, ElementId systemTypeId)
            => Load(document, GetSchema()).TryGetValue(document.GetElement(systemTypeId).UniqueId, out MepProfile? value) ? value : null;

        public static void SaveProfile(Document document, PipeRunDefinition item)
        {
            Schema schema = GetSchema();
            Dictionary<string, MepProfile> values = Load(document, schema);
            // A run with no slope is stored with Slope false and Percent set to 1.0.
            values[document.GetElement(item.SystemTypeId).UniqueId] = new(document.GetElement(item.PipeTypeId).UniqueId,
                item.Diameter, item.Slope != null, item.Slope?.Percent ?? 1.0);
            MepManagedRoute.ValidateEditable(document.ProjectInformation);
            using Transaction transaction = new(document, "Ayarlar");
            transaction.Start();
            // A new entity replaces the old one whole. Loading first is what keeps the other
            // systems' profiles.
            Entity entity = new(schema);
            entity.Set("Json", JsonSerializer.Serialize(values));
            document.ProjectInformation.SetEntity(entity);
            // A commit that does not succeed throws, so the caller never assumes the profile was
            // saved.
            if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Ayarlar kaydedilemedi.");
        }
    }
}
