/*
 * Keeps one list of intersectors per element id, so each element's geometry and its lazily built
 * box and outline caches are created once; an empty list is cached too, so failed elements are not
 * read again.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Annotations
{
    /// <summary>
    /// Solids cached per element id.
    /// </summary>
    internal sealed class SolidCache
    {
        public List<SolidIntersector> GetSolids(Element host)
        {
            if (!_concrete.TryGetValue(host.Id.Value, out List<SolidIntersector>? list))
            {
                list = SolidIntersector.FromElement(host);
                _concrete[host.Id.Value] = list;
            }

            return list;
        }

        public Dictionary<long, ElementSpan> Bodies { get; } = new();

        readonly Dictionary<long, List<SolidIntersector>> _concrete = new();
    }
}
