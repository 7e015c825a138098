/*
 * Gathers helpers used around the add-in's Revit calls. One part chains an element's geometry
 * curves into closed loops and measures the largest loop's plan area, and another builds an
 * exception of Revit's own type through reflection. Extension methods report that custom stirrup
 * spacing cannot be created and expose property-line loops. AssemblyLoader hooks assembly
 * resolution and loads a native library, and it only helps loads that happen after its handler is
 * attached. The rest are small value helpers for clamping and hex formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor;

namespace Annotations
{
    // Reconstruye anillos cerrados a partir de las curvas de la geometría de
    // un elemento.
    internal static class CurveLoops
    {
        /// <summary>
        /// Distance in Revit internal units (feet) under which two endpoints count as the same
        /// point; it is also the shortest polyline segment kept.
        /// </summary>
        private const double Tolerancia = 0.001;

        internal static List<CurveLoop> GetCurveLoops(Element element)
        {
            var curves = new List<Curve>();
            // Non-visible geometry is included so that hidden curves also take part in the loops.
            CollectCurves(element.get_Geometry(new Options { IncludeNonVisibleObjects = true }), curves);

            var loops = new List<CurveLoop>();
            var remaining = new List<Curve>(curves);
            // Each outer pass starts a chain from the first remaining curve and grows it forward
            // from its end, removing every curve it uses, so each curve is consumed once, either
            // in a loop or in a dropped open chain.
            while (remaining.Count > 0)
            {
                var chain = new List<Curve> { remaining[0] };
                remaining.RemoveAt(0);

                bool extended = true;
                while (extended && remaining.Count > 0)
                {
                    extended = false;
                    XYZ end = chain[chain.Count - 1].GetEndPoint(1);
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        Curve curve = remaining[i];
                        // A curve joins if its start touches the chain end, and if only its end
                        // touches it is reversed so the chain keeps one direction. The loop breaks
                        // after one match so the chain end is read again before the next search.
                        if (curve.GetEndPoint(0).DistanceTo(end) < Tolerancia)
                        {
                            chain.Add(curve);
                        }
                        else if (curve.GetEndPoint(1).DistanceTo(end) < Tolerancia)
                        {
                            chain.Add(curve.CreateReversed());
                        }
                        else
                        {
                            continue;
                        }
                        remaining.RemoveAt(i);
                        extended = true;
                        break;
                    }
                }

                // A chain becomes a loop only with at least two curves whose last end returns to
                // the first start, so one curve alone never forms a loop. Open chains are dropped,
                // and Revit errors from CurveLoop.Create are swallowed, so such a chain yields no
                // loop.
                if (chain.Count >= 2
                    && chain[chain.Count - 1].GetEndPoint(1).DistanceTo(chain[0].GetEndPoint(0)) < Tolerancia)
                {
                    try
                    {
                        loops.Add(CurveLoop.Create(chain));
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException)
                    {
                    }
                }
            }
            return loops;
        }

        // Área del mayor anillo, en planta.
        internal static double GetFootprintArea(Element element)
        {
            // Stays 0 when the element has no closed loop.
            double largest = 0;
            foreach (CurveLoop loop in GetCurveLoops(element))
            {
                var points = new List<XYZ>();
                foreach (Curve curve in loop)
                {
                    // The last tessellation point of each curve is skipped because it equals the
                    // next curve's first, so the points form one closed polygon without repeats.
                    IList<XYZ> tessellated = curve.Tessellate();
                    for (int i = 0; i < tessellated.Count - 1; i++)
                    {
                        points.Add(tessellated[i]);
                    }
                }

                // Shoelace formula on X and Y only, with the modulo closing back to the first
                // point: a square (0,0),(2,0),(2,2),(0,2) sums to 8, giving an area of 4 square
                // feet. Abs makes the loop direction irrelevant.
                double sum = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    XYZ current = points[i];
                    XYZ next = points[(i + 1) % points.Count];
                    sum += current.X * next.Y - next.X * current.Y;
                }
                largest = Math.Max(largest, Math.Abs(sum) / 2);
            }
            return largest;
        }

        private static void CollectCurves(GeometryElement geometry, List<Curve> curves)
        {
            if (geometry == null)
            {
                return;
            }

            foreach (GeometryObject item in geometry)
            {
                // Only bound curves are kept; geometry instances are expanded recursively,
                // polylines become line segments, and any other object such as a solid is ignored.
                if (item is Curve curve && curve.IsBound)
                {
                    curves.Add(curve);
                }
                else if (item is GeometryInstance instance)
                {
                    CollectCurves(instance.GetInstanceGeometry(), curves);
                }
                else if (item is PolyLine polyLine)
                {
                    IList<XYZ> coordinates = polyLine.GetCoordinates();
                    for (int i = 0; i < coordinates.Count - 1; i++)
                    {
                        // Segments no longer than the tolerance are skipped rather than turned
                        // into lines.
                        if (coordinates[i].DistanceTo(coordinates[i + 1]) > Tolerancia)
                        {
                            curves.Add(Line.CreateBound(coordinates[i], coordinates[i + 1]));
                        }
                    }
                }
            }
        }
    }

    internal static class ExceptionFactory
    {
        // Crea la excepción propia de Revit; si no se puede, una estándar.
        internal static Exception CreateException(string message)
        {
            // Reflection looks up non-public constructors of FunctionId and of Revit's
            // InvalidOperationException. If either is missing or any step throws, the System
            // exception with the same message is returned, so a caller always gets an exception
            // back.
            try
            {
                Type functionIdType = typeof(Autodesk.Revit.Exceptions.FunctionId);
                object functionId = functionIdType
                    .GetConstructor(
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] { typeof(string), typeof(int), typeof(string) },
                        null)
                    ?.Invoke(new object[]
                    {
                        Resources.Messages.FunctionIdPlaceholder(),
                        0,
                        Resources.Messages.FunctionIdPlaceholder()
                    });
                ConstructorInfo constructor = typeof(Autodesk.Revit.Exceptions.InvalidOperationException)
                    .GetConstructor(
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] { functionIdType, typeof(string) },
                        null);
                if (functionId != null)
                {
                    if (constructor?.Invoke(new object[] { functionId, message }) is Exception exception)
                    {
                        return exception;
                    }
                }
            }
            catch (Exception)
            {
            }
            return new System.InvalidOperationException(message);
        }
    }

    internal static class RevitExtensions
    {
        internal const string SinCustomSpacing = "Los estribos con varios espaciamientos en un solo conjunto (CustomSpacing) necesitan Revit 2027. En esta versión de Revit ese reparto no se puede crear.";

        public static bool SupportsCustomSpacing(Document document, string name)
        {
            // Always false whatever the document or name.
            return false;
        }

        // En esta versión las armaduras con espaciado a medida no se pueden colocar.
        public static void ThrowCustomSpacingUnsupported(this RebarShapeDrivenAccessor accessor, string name, double spacing, bool first, bool second, bool third)
        {
            // Never returns and ignores all its arguments; the thrown exception is Revit's
            // InvalidOperationException when reflection succeeds and the System one otherwise.
            throw ExceptionFactory.CreateException(Resources.Messages.StirrupCustomSpacing2025());
        }

        public static bool HasCurveLoops(this PropertyLine line)
        {
            // Builds every loop only to test whether there is at least one.
            return CurveLoops.GetCurveLoops(line).Count > 0;
        }

        // Anillos cerrados de la línea de propiedad.
        public static IList<CurveLoop> GetCurveLoops(this PropertyLine line)
        {
            return CurveLoops.GetCurveLoops(line);
        }

        // Área máxima de los anillos, para el informe.
        public static double GetArea(PropertyLine line)
        {
            // Largest loop area in square feet, or 0 when there is no loop.
            return CurveLoops.GetFootprintArea(line);
        }
    }

    internal static class ArrayExtensions
    {
        public static IEnumerable<T> Reversed<T>(this T[] items)
        {
            // Yields the array from last to first without changing it.
            return System.Linq.Enumerable.Reverse(items);
        }
    }

    // Resuelve los ensamblados que viajan junto al binario del complemento y
    // carga la librería nativa de la carpeta correspondiente a la arquitectura.
    internal static class AssemblyLoader
    {
        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        /// <summary>
        /// The handler captures the add-in's own folder; if that folder cannot be found, neither
        /// the resolver nor the native library is set up.
        /// </summary>
        internal static void RegisterResolver()
        {
            string carpeta;
            try
            {
                carpeta = Path.GetDirectoryName(typeof(AssemblyLoader).Assembly.Location);
            }
            catch (Exception)
            {
                return;
            }

            if (string.IsNullOrEmpty(carpeta))
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => ResolveAssembly(carpeta, args);

            try
            {
                // The path combines the add-in folder, a native folder, an architecture folder
                // chosen by process bitness, a subfolder and the library name.
                string nativePath = Path.Combine(new[]
                {
                    carpeta,
                    Resources.Messages.NativeFolder(),
                    Environment.Is64BitProcess ? Resources.Messages.NativeArchX64() : Resources.Messages.NativeArchX86(),
                    Resources.Messages.NativeSubfolder(),
                    Resources.Messages.NativeLibraryName()
                });
                // Loads only if no module of that name is already in the process and the file
                // exists; the LoadLibrary result and any exception are ignored.
                if (GetModuleHandle(Resources.Messages.NativeLibraryName()) == IntPtr.Zero && File.Exists(nativePath))
                {
                    LoadLibrary(nativePath);
                }
            }
            catch (Exception)
            {
            }
        }

        private static Assembly ResolveAssembly(string carpeta, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                // Empty names and names ending in the ResourcesSuffix text return null, leaving
                // them to the runtime's normal lookup.
                if (string.IsNullOrEmpty(name)
                    || name.EndsWith(Resources.Messages.ResourcesSuffix(), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                string path = Path.Combine(carpeta, name + Resources.Messages.DllExtension());
                if (!File.Exists(path))
                {
                    return null;
                }

                // An assembly already loaded from the same path is returned instead of being
                // loaded again through LoadFrom.
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!loaded.IsDynamic && string.Equals(loaded.Location, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return loaded;
                    }
                }
                return Assembly.LoadFrom(path);
            }
            catch (Exception)
            {
                // Any failure returns null, meaning this handler could not resolve the name.
                return null;
            }
        }
    }

    internal static class WallAttachmentExtensions
    {
        /// <summary>
        /// SetAttachment makes no change, and GetAttachments always returns a new empty list.
        /// </summary>
        public static void SetAttachment(this Wall wall, ElementId targetId, AttachmentLocation location)
        {
        }

        public static IList<ElementId> GetAttachments(this Wall wall, AttachmentLocation location)
        {
            return new List<ElementId>();
        }
    }

    internal static class ValueHelpers
    {
        public static double Clamp(double A_0, double A_1, double A_2)
        {
            // Gives the lower bound when below it, the upper bound when above it and the value
            // otherwise, so Clamp(1.0000001, -1, 1) gives 1; the bounds' order is not checked.
            return (A_0 < A_1) ? A_1 : ((A_0 > A_2) ? A_2 : A_0);
        }
        public static float Clamp(float A_0, float A_1, float A_2)
        {
            return (A_0 < A_1) ? A_1 : ((A_0 > A_2) ? A_2 : A_0);
        }
        public static int Clamp(int A_0, int A_1, int A_2)
        {
            return (A_0 < A_1) ? A_1 : ((A_0 > A_2) ? A_2 : A_0);
        }
        public static long Clamp(long A_0, long A_1, long A_2)
        {
            return (A_0 < A_1) ? A_1 : ((A_0 > A_2) ? A_2 : A_0);
        }

        public static string ToHexString(byte[] A_0)
        {
            var hex = new StringBuilder(A_0.Length * 2);
            // Each byte is formatted with the culture-invariant format text from Resources, and
            // the builder is sized for two characters per byte.
            foreach (var b in A_0) { hex.Append(b.ToString(Resources.Messages.HexByteFormat(), CultureInfo.InvariantCulture)); }
            return hex.ToString();
        }
    }
}

namespace MelteLor
{
    /// <summary>Where a wall is attached; WallAttachmentExtensions takes it.</summary>
    internal enum AttachmentLocation
    {
        Top
    }
}
