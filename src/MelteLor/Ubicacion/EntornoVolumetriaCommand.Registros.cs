/*
 * Holds the data records the command passes between its steps, plus small filter and accessor
 * methods for Revit levels, direct shapes, curves, solids, views, space records and coordinate
 * pairs. CacheDelegados exposes one shared instance whose methods match the signatures of its
 * static Func fields, so a method can be bound to a field once and reused in queries. The four
 * record classes compare by value over every field and hash the same fields. Each one prints
 * itself as a label followed by its labelled fields in braces, and each offers Clone and
 * Deconstruct. Coordinate lists are passed by reference throughout: constructors, Clone and
 * Deconstruct all hand over the same list instance rather than a copy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace MelteLor.Ubicacion
{
    public partial class EntornoVolumetriaCommand : MelteLor.Comun.ComandoSeguro
    {
        [Serializable]
        private sealed partial class CacheDelegados
        {
            /// <summary>
            /// Static delegate slots that start out null and hold whatever is later assigned to
            /// them. Each slot matches the signature of one of the instance methods below, for
            /// example LevelElevation with GetElevation and LevelProjectElevation with
            /// GetAbsoluteProjectElevation.
            /// </summary>
            public static Func<Level, double> LevelElevation;

            public static Func<Level, double> LevelProjectElevation;

            public static Func<DirectShape, bool> OwnDirectShape;

            public static Func<DirectShape, ElementId> DirectShapeId;

            public static Func<Curve, XYZ> CurveStart;

            /// <summary>
            /// PointX/PointY and PointXValue/PointYValue share one signature, and GetX/GetY and
            /// GetXOrdinate/GetYOrdinate return the same coordinates, so any of these slots bound
            /// to those methods yields identical values.
            /// </summary>
            public static Func<XYZ, double> PointX;

            public static Func<XYZ, double> PointY;

            public static Func<XYZ, double> PointXValue;

            public static Func<XYZ, double> PointYValue;

            public static Func<Curve, XYZ> CurveAnchor;

            public static Func<Solid, double> SolidVolume;

            public static Func<Solid, Solid> TranslatedSolid;

            /// <summary>
            /// ExcludedSpace and StandardSpace share the SpaceRecord signature of ShouldKeepSpace
            /// and IsStandardSpace. Those two methods test overlapping sets of Tipo values, so
            /// binding a slot to the other method reverses the filter for most records.
            /// </summary>
            public static Func<SpaceRecord, bool> ExcludedSpace;

            public static Func<LabeledPolygon, bool> ExcludedShape;

            public static Func<SpaceRecord, bool> StandardSpace;

            public static Func<View3D, bool> NonTemplateView3D;

            public static Func<List<ValueTuple<double, double>>, bool> ValidContour;

            public static Func<char, bool> IsAllowedChar;

            /// <summary>
            /// Eight slots with one tuple signature. The tuple methods further down return Item1 or
            /// Item2 unchanged, so whatever is bound here yields one of the two components.
            /// </summary>
            public static Func<ValueTuple<double, double>, double> TupleX;

            public static Func<ValueTuple<double, double>, double> TupleY;

            public static Func<ValueTuple<double, double>, double> TupleXValue;

            public static Func<ValueTuple<double, double>, double> TupleYValue;

            public static Func<ValueTuple<double, double>, double> TupleXOrdinate;

            public static Func<ValueTuple<double, double>, double> TupleYOrdinate;

            public static Func<ValueTuple<double, double>, double> TupleXSource;

            public static Func<ValueTuple<double, double>, double> TupleYSource;

            public static Func<Curve, XYZ> CurveEnd;

            public static Func<AppearanceAssetElement, bool> HasAppearanceAsset;

            public static Func<Asset, bool> IsVisualAsset;

            public static Func<string, bool> IsNonEmptyString;

            public static Func<View3D, bool> NamedView3D;

            public static Func<ViewFamilyType, bool> IsViewFamilyType;

            /// <summary>
            /// Created once when the class is initialised and then shared. None of its methods
            /// reads instance state, so binding them to the static fields through this instance
            /// gives the same results as calling them on any other instance.
            /// </summary>
            public static readonly CacheDelegados Instance = new CacheDelegados();

            internal double GetElevation(Level nivel)
            {
                return nivel.Elevation;
            }

            /// <summary>
            /// Only the magnitude is kept, so a level with ProjectElevation -3.5 and one with 3.5
            /// both give 3.5. Ordering by this value therefore ignores which side of zero a level
            /// lies on.
            /// </summary>
            internal double GetAbsoluteProjectElevation(Level nivel)
            {
                return Math.Abs(nivel.ProjectElevation);
            }

            /// <summary>
            /// Uses ordinal, case-sensitive string equality between the shape's ApplicationId and a
            /// resource string. A null ApplicationId or any other text returns false, as long as
            /// the resource string itself is not null.
            /// </summary>
            internal bool IsOwnDirectShape(DirectShape e)
            {
                return e.ApplicationId == Resources.Messages.bAO();
            }

            internal ElementId GetDirectShapeId(DirectShape e)
            {
                return e.Id;
            }

            /// <summary>
            /// Index 0 of GetEndPoint is the curve's start point. GetCurveAnchor and GetCurveOrigin
            /// below return exactly the same point.
            /// </summary>
            internal XYZ GetCurveStart(Curve c)
            {
                return c.GetEndPoint(0);
            }

            internal double GetX(XYZ p)
            {
                return p.X;
            }

            internal double GetY(XYZ p)
            {
                return p.Y;
            }

            internal double GetXOrdinate(XYZ p)
            {
                return p.X;
            }

            internal double GetYOrdinate(XYZ p)
            {
                return p.Y;
            }

            internal XYZ GetCurveAnchor(Curve c)
            {
                return c.GetEndPoint(0);
            }

            /// <summary>
            /// Reads Solid.Volume directly, in Revit internal units, with no checks for empty
            /// solids.
            /// </summary>
            internal double GetSolidVolume(Solid solido)
            {
                return solido.Volume;
            }

            /// <summary>
            /// SolidUtils.CreateTransformed returns a new solid and leaves solido unchanged. The
            /// translation is 0.03280839895013123 along Z only, so a solid whose bottom face sat at
            /// z = 0 ends with that face at z = 0.03280839895013123, and its X and Y stay the same.
            /// </summary>
            internal Solid TranslateSolid(Solid solido)
            {
                return SolidUtils.CreateTransformed(solido, Transform.CreateTranslation(new XYZ(0, 0, 0.03280839895013123)));
            }

            /// <summary>
            /// Keeps a space only when Area is false and Tipo matches none of four resource
            /// strings. Area = true returns false at once. Area = false with Tipo equal to the
            /// third string sets flag to true and returns false. Area = false with any other Tipo,
            /// including null, returns true.
            /// </summary>
            internal bool ShouldKeepSpace(SpaceRecord via)
            {
                bool result = !via.Area;
                if (result)
                {
                    string text = via.Tipo;
                    bool flag;
                    // The first three strings are the same ones IsStandardSpace accepts. The
                    // fourth is tested only here, so a space of that type is dropped by this
                    // filter but is not counted as standard either.
                    if (!(text == Resources.Messages.bqu()) && !(text == Resources.Messages.bqV()) && !(text == Resources.Messages.bqv()) && !(text == Resources.Messages.arr()))
                    {
                        flag = false;
                    }
                    else
                    {
                        flag = true;
                    }
                    result = !flag;
                }
                return result;
            }

            /// <summary>
            /// Returns false when Tipo equals any of three resource strings, and true otherwise,
            /// including for a null Tipo. The comparisons are ordinal and case-sensitive, so a
            /// label that differs only in letter case is kept.
            /// </summary>
            internal bool ShouldKeepShape(LabeledPolygon poligono)
            {
                string tipo = poligono.Tipo;
                bool flag;
                if (!(tipo == Resources.Messages.bRH()) && !(tipo == Resources.Messages.bRh()))
                {
                    flag = tipo == Resources.Messages.bRI();
                }
                else
                {
                    flag = true;
                }
                return !flag;
            }

            /// <summary>
            /// True only for the first three types that ShouldKeepSpace excludes. Area is not read
            /// here, so a record with Area set can still count as standard.
            /// </summary>
            internal bool IsStandardSpace(SpaceRecord via)
            {
                string tipo = via.Tipo;
                return tipo == Resources.Messages.bqu() || tipo == Resources.Messages.bqV() || tipo == Resources.Messages.bqv();
            }

            /// <summary>
            /// Templates are rejected before the name is read. The name must equal the resource
            /// string exactly, including letter case.
            /// </summary>
            internal bool IsNamedView(View3D v3)
            {
                return !v3.IsTemplate && v3.Name == Resources.Messages.bSH();
            }

            /// <summary>
            /// Requires four or more tuples: a list of three returns false and a list of four
            /// returns true. A null list throws instead of returning false.
            /// </summary>
            internal bool HasMinimumPoints(List<ValueTuple<double, double>> v)
            {
                return v.Count >= 4;
            }

            /// <summary>
            /// string.IndexOf(char) compares ordinally, so only the exact characters that occur in
            /// the resource string are rejected, and letter case matters.
            /// </summary>
            internal bool IsNotExcludedChar(char c)
            {
                return Resources.Messages.BxO().IndexOf(c) < 0;
            }

            /// <summary>
            /// The tuple accessors return Item1 or Item2 unchanged. The GetTuple and Ordinate variants
            /// are duplicates and give identical results.
            /// </summary>
            internal double GetFirstItem(ValueTuple<double, double> p)
            {
                return p.Item1;
            }

            internal double GetTupleX(ValueTuple<double, double> p)
            {
                return p.Item1;
            }

            internal double GetSecondItem(ValueTuple<double, double> p)
            {
                return p.Item2;
            }

            internal double GetTupleY(ValueTuple<double, double> p)
            {
                return p.Item2;
            }

            internal double GetFirstItemOrdinate(ValueTuple<double, double> p)
            {
                return p.Item1;
            }

            internal double GetTupleXOrdinate(ValueTuple<double, double> p)
            {
                return p.Item1;
            }

            internal double GetSecondItemOrdinate(ValueTuple<double, double> p)
            {
                return p.Item2;
            }

            internal double GetTupleYOrdinate(ValueTuple<double, double> p)
            {
                return p.Item2;
            }

            internal XYZ GetCurveOrigin(Curve c)
            {
                return c.GetEndPoint(0);
            }
        }

#if false // copia de la huella: el record de EntornoVolumetriaCommand.Modelo.cs es el que se compila
        private sealed partial class BuildingFootprint : IEquatable<BuildingFootprint>
        {
            /// <summary>
            /// Nullable, and included in equality, hashing, printing and Deconstruct like every
            /// other field. A null value prints as nothing, because Nullable&lt;double&gt;.ToString
            /// returns an empty string when there is no value.
            /// </summary>
            public double? AlturaSat
            {
                get
                {
                    return heightSat;
                }
                set
                {
                    heightSat = value;
                }
            }

            /// <summary>
            /// Output order is a type label, a second resource text, the labelled fields, a space
            /// and a closing brace. AppendFields always returns true, so the space before the brace
            /// is always written.
            /// </summary>
            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(Resources.Messages.buo());
                stringBuilder.Append(Resources.Messages.JL());
                if (this.AppendFields(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }

            private bool AppendFields(StringBuilder stringBuilder)
            {
                // Throws InsufficientExecutionStackException when the stack is close to exhausted,
                // so deeply nested ToString calls fail cleanly instead of overflowing the stack.
                RuntimeHelpers.EnsureSufficientExecutionStack();
                stringBuilder.Append(Resources.Messages.avG());
                stringBuilder.Append(this.Id.ToString());
                stringBuilder.Append(Resources.Messages.Btk());
                stringBuilder.Append(this.Contorno);
                stringBuilder.Append(Resources.Messages.aOH());
                // Numbers are formatted with ToString under the current culture, so the decimal
                // separator in the printed text depends on the machine's regional settings.
                stringBuilder.Append(this.Altura.ToString());
                stringBuilder.Append(Resources.Messages.buP());
                stringBuilder.Append(this.Pisos.ToString());
                stringBuilder.Append(Resources.Messages.ahR());
                stringBuilder.Append(this.Nombre);
                stringBuilder.Append(Resources.Messages.CfZ());
                stringBuilder.Append(this.Uso);
                stringBuilder.Append(Resources.Messages.Cfz());
                stringBuilder.Append(this.Microsoft.ToString());
                stringBuilder.Append(Resources.Messages.CGA());
                stringBuilder.Append(this.FuenteIa);
                stringBuilder.Append(Resources.Messages.CGa());
                stringBuilder.Append(this.AlturaSat.ToString());
                return true;
            }

            public static bool operator !=(EntornoVolumetriaCommand.BuildingFootprint left, EntornoVolumetriaCommand.BuildingFootprint right)
            {
                return !(left == right);
            }

            /// <summary>
            /// Reference equality is checked first, so two nulls or the same instance are equal. A
            /// null left side with a non-null right side is unequal. Otherwise the typed Equals
            /// decides.
            /// </summary>
            public static bool operator ==(EntornoVolumetriaCommand.BuildingFootprint left, EntornoVolumetriaCommand.BuildingFootprint right)
            {
                return (object)left == (object)right || ((object)left != null && left.Equals(right));
            }

            /// <summary>
            /// Combines the hash of every field: each step multiplies the running value by a fixed
            /// constant and adds the next hash, and under the default unchecked context the
            /// arithmetic wraps on overflow. The contour list is hashed by reference, since
            /// List&lt;T&gt; keeps object's GetHashCode, which matches the reference comparison in
            /// Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return ((((((((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.buildingId)) * -1521134295 + EqualityComparer<List<ValueTuple<double, double>>>.Default.GetHashCode(this.contour)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(this.height)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(this.floors)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.usage)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.microsoftFlag)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.fuenteIa)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(this.heightSat);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as EntornoVolumetriaCommand.BuildingFootprint);
            }

            /// <summary>
            /// Equal only when both share the same EqualityContract and every field matches.
            /// Nullable numbers treat null and null as equal, strings compare ordinally, and the
            /// contour compares by reference, so two footprints with identical points in separate
            /// lists are not equal.
            /// </summary>
            public bool Equals(EntornoVolumetriaCommand.BuildingFootprint other)
            {
                return (object)this == (object)other || ((object)other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(this.buildingId, other.buildingId) && EqualityComparer<List<ValueTuple<double, double>>>.Default.Equals(this.contour, other.contour) && EqualityComparer<double?>.Default.Equals(this.height, other.height) && EqualityComparer<double?>.Default.Equals(this.floors, other.floors) && EqualityComparer<string>.Default.Equals(this.name, other.name) && EqualityComparer<string>.Default.Equals(this.usage, other.usage) && EqualityComparer<bool>.Default.Equals(this.microsoftFlag, other.microsoftFlag) && EqualityComparer<string>.Default.Equals(this.fuenteIa, other.fuenteIa) && EqualityComparer<double?>.Default.Equals(this.heightSat, other.heightSat));
            }

            /// <summary>
            /// Makes a shallow copy through the private copy constructor: the new record shares the
            /// contour list, so adding a point through one record is visible through the other.
            /// </summary>
            public EntornoVolumetriaCommand.BuildingFootprint Clone()
            {
                return new EntornoVolumetriaCommand.BuildingFootprint(this);
            }

            private BuildingFootprint(EntornoVolumetriaCommand.BuildingFootprint original)
            {
                this.buildingId = original.buildingId;
                this.contour = original.contour;
                this.height = original.height;
                this.floors = original.floors;
                this.name = original.name;
                this.usage = original.usage;
                this.microsoftFlag = original.microsoftFlag;
                this.fuenteIa = original.fuenteIa;
                this.heightSat = original.heightSat;
            }

            /// <summary>
            /// Lets callers unpack all nine values with tuple syntax, in the order of the out
            /// parameters. The values are read through the public properties, not directly from the
            /// fields.
            /// </summary>
            public void Deconstruct(out long Id, out List<ValueTuple<double, double>> Contorno, out double? Altura, out double? Pisos, out string Nombre, out string Uso, out bool Microsoft, out string FuenteIa, out double? AlturaSat)
            {
                Id = this.Id;
                Contorno = this.Contorno;
                Altura = this.Altura;
                Pisos = this.Pisos;
                Nombre = this.Nombre;
                Uso = this.Uso;
                Microsoft = this.Microsoft;
                FuenteIa = this.FuenteIa;
                AlturaSat = this.AlturaSat;
            }
        }
#endif

        /// <summary>
        /// A numbered contour with a type label and a name, filtered by Tipo through
        /// ShouldKeepShape. Its equality, hashing, printing, Clone and Deconstruct follow the same
        /// pattern as BuildingFootprint, over four fields.
        /// </summary>
        private sealed class LabeledPolygon : IEquatable<EntornoVolumetriaCommand.LabeledPolygon>
        {
            private long id;

            private List<ValueTuple<double, double>> contour;
            private string kind;
            private string name;

            /// <summary>
            /// Stores the caller's list itself, not a copy, so later edits to that list change this
            /// polygon's contour but not its hash, because the list is hashed by reference.
            /// </summary>
            public LabeledPolygon(long Id, List<ValueTuple<double, double>> Contorno, string Tipo, string Nombre)
            {
                this.id = Id;
                this.contour = Contorno;
                this.kind = Tipo;
                this.name = Nombre;
            }

            /// <summary>
            /// Always typeof(LabeledPolygon). Equals requires both sides to report the same value
            /// here before it compares any field.
            /// </summary>
            private Type EqualityContract
            {
                get
                {
                    return typeof(LabeledPolygon);
                }
            }

            public long Id
            {
                get
                {
                    return this.id;
                }
                set
                {
                    this.id = value;
                }
            }

            public List<ValueTuple<double, double>> Contorno
            {
                get
                {
                    return this.contour;
                }
                set
                {
                    this.contour = value;
                }
            }

            public string Tipo
            {
                get
                {
                    return this.kind;
                }
                set
                {
                    this.kind = value;
                }
            }

            public string Nombre
            {
                get
                {
                    return this.name;
                }
                set
                {
                    this.name = value;
                }
            }

            /// <summary>
            /// Prints the same braced layout as BuildingFootprint: a label, a resource text, the
            /// fields, then a space and a brace.
            /// </summary>
            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(Resources.Messages.CGB());
                stringBuilder.Append(Resources.Messages.JL());
                if (this.AppendFields(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }

            private bool AppendFields(StringBuilder stringBuilder)
            {
                // Guards the stack before appending fields, as in the other records.
                RuntimeHelpers.EnsureSufficientExecutionStack();
                stringBuilder.Append(Resources.Messages.avG());
                stringBuilder.Append(this.Id.ToString());
                stringBuilder.Append(Resources.Messages.Btk());
                stringBuilder.Append(this.Contorno);
                stringBuilder.Append(Resources.Messages.aGI());
                stringBuilder.Append(this.Tipo);
                stringBuilder.Append(Resources.Messages.ahR());
                stringBuilder.Append(this.Nombre);
                return true;
            }

            public static bool operator !=(EntornoVolumetriaCommand.LabeledPolygon left, EntornoVolumetriaCommand.LabeledPolygon right)
            {
                return !(left == right);
            }

            public static bool operator ==(EntornoVolumetriaCommand.LabeledPolygon left, EntornoVolumetriaCommand.LabeledPolygon right)
            {
                // Both null, or the same instance, compare equal; a null left operand with a
                // non-null right operand is unequal.
                return (object)left == (object)right || ((object)left != null && left.Equals(right));
            }

            public override int GetHashCode()
            {
                // Uses the same constant-and-add combination as BuildingFootprint over id, the
                // contour reference, kind and name. Null strings hash to 0 through
                // EqualityComparer<string>.Default.
                return (((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.id)) * -1521134295 + EqualityComparer<List<ValueTuple<double, double>>>.Default.GetHashCode(this.contour)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.kind)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.name);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as EntornoVolumetriaCommand.LabeledPolygon);
            }

            public bool Equals(EntornoVolumetriaCommand.LabeledPolygon other)
            {
                // The contour is compared by reference, so two polygons built from separate but
                // identical lists are unequal.
                return (object)this == (object)other || ((object)other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(this.id, other.id) && EqualityComparer<List<ValueTuple<double, double>>>.Default.Equals(this.contour, other.contour) && EqualityComparer<string>.Default.Equals(this.kind, other.kind) && EqualityComparer<string>.Default.Equals(this.name, other.name));
            }

            public EntornoVolumetriaCommand.LabeledPolygon Clone()
            {
                // The copy shares the contour list with the original.
                return new EntornoVolumetriaCommand.LabeledPolygon(this);
            }

            private LabeledPolygon(EntornoVolumetriaCommand.LabeledPolygon original)
            {
                this.id = original.id;
                this.contour = original.contour;
                this.kind = original.kind;
                this.name = original.name;
            }

            /// <summary>
            /// Unpacks Id, Contorno, Tipo and Nombre, in that order, from the properties.
            /// </summary>
            public void Deconstruct(out long Id, out List<ValueTuple<double, double>> Contorno, out string Tipo, out string Nombre)
            {
                Id = this.Id;
                Contorno = this.Contorno;
                Tipo = this.Tipo;
                Nombre = this.Nombre;
            }
        }

        /// <summary>
        /// Holds a point list, a row flag, and nullable height and crown values for one tree
        /// record. Equality treats two null heights or two null crowns as equal.
        /// </summary>
        private sealed class Arbol : IEquatable<EntornoVolumetriaCommand.Arbol>
        {
            private List<ValueTuple<double, double>> points;
            private bool row;
            private double? height;
            private double? crown;

            /// <summary>
            /// Keeps the caller's point list by reference, so the record and the caller see the
            /// same list.
            /// </summary>
            public Arbol(List<ValueTuple<double, double>> Puntos, bool Fila, double? Altura, double? Copa)
            {
                this.points = Puntos;
                this.row = Fila;
                this.height = Altura;
                this.crown = Copa;
            }

            private Type EqualityContract
            {
                get
                {
                    return typeof(Arbol);
                }
            }

            public List<ValueTuple<double, double>> Puntos
            {
                get
                {
                    return this.points;
                }
                set
                {
                    this.points = value;
                }
            }

            public bool Fila
            {
                get
                {
                    return this.row;
                }
                set
                {
                    this.row = value;
                }
            }

            public double? Altura
            {
                get
                {
                    return this.height;
                }
                set
                {
                    this.height = value;
                }
            }

            public double? Copa
            {
                get
                {
                    return this.crown;
                }
                set
                {
                    this.crown = value;
                }
            }

            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(Resources.Messages.CGb());
                stringBuilder.Append(Resources.Messages.JL());
                if (this.AppendFields(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }

            /// <summary>
            /// Fila prints through bool.ToString as True or False. A null Altura or Copa prints as
            /// an empty string.
            /// </summary>
            private bool AppendFields(StringBuilder stringBuilder)
            {
                RuntimeHelpers.EnsureSufficientExecutionStack();
                stringBuilder.Append(Resources.Messages.bpl());
                stringBuilder.Append(this.Puntos);
                stringBuilder.Append(Resources.Messages.CGC());
                stringBuilder.Append(this.Fila.ToString());
                stringBuilder.Append(Resources.Messages.aOH());
                stringBuilder.Append(this.Altura.ToString());
                stringBuilder.Append(Resources.Messages.CGc());
                stringBuilder.Append(this.Copa.ToString());
                return true;
            }

            public static bool operator !=(EntornoVolumetriaCommand.Arbol left, EntornoVolumetriaCommand.Arbol right)
            {
                return !(left == right);
            }

            public static bool operator ==(EntornoVolumetriaCommand.Arbol left, EntornoVolumetriaCommand.Arbol right)
            {
                return (object)left == (object)right || ((object)left != null && left.Equals(right));
            }

            public override int GetHashCode()
            {
                // Hashes the points list by reference together with the flag and both nullable
                // values, using the same constant-and-add pattern.
                return (((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<List<ValueTuple<double, double>>>.Default.GetHashCode(this.points)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.row)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(this.height)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(this.crown);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as EntornoVolumetriaCommand.Arbol);
            }

            public bool Equals(EntornoVolumetriaCommand.Arbol other)
            {
                // Points compare by reference, so equal coordinates held in two separate lists do
                // not make two trees equal.
                return (object)this == (object)other || ((object)other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<List<ValueTuple<double, double>>>.Default.Equals(this.points, other.points) && EqualityComparer<bool>.Default.Equals(this.row, other.row) && EqualityComparer<double?>.Default.Equals(this.height, other.height) && EqualityComparer<double?>.Default.Equals(this.crown, other.crown));
            }

            public EntornoVolumetriaCommand.Arbol Clone()
            {
                // A shallow copy: the clone shares the points list with the original.
                return new EntornoVolumetriaCommand.Arbol(this);
            }

            private Arbol(EntornoVolumetriaCommand.Arbol original)
            {
                this.points = original.points;
                this.row = original.row;
                this.height = original.height;
                this.crown = original.crown;
            }

            public void Deconstruct(out List<ValueTuple<double, double>> Puntos, out bool Fila, out double? Altura, out double? Copa)
            {
                Puntos = this.Puntos;
                Fila = this.Fila;
                Altura = this.Altura;
                Copa = this.Copa;
            }
        }

        /// <summary>
        /// A typed latitude/longitude pair. Unlike the other records it holds no list, so Clone
        /// produces a copy that is fully independent of the original.
        /// </summary>
        private sealed class GeoPoint : IEquatable<EntornoVolumetriaCommand.GeoPoint>
        {
            private string kind;
            private double lat2;
            private double lon2;

            /// <summary>
            /// Stores the type label and both coordinates as given, without range checks, so
            /// out-of-range latitudes are accepted unchanged.
            /// </summary>
            public GeoPoint(string Tipo, double Lat, double Lon)
            {
                this.kind = Tipo;
                this.lat2 = Lat;
                this.lon2 = Lon;
            }

            private Type EqualityContract
            {
                get
                {
                    return typeof(GeoPoint);
                }
            }

            public string Tipo
            {
                get
                {
                    return this.kind;
                }
                set
                {
                    this.kind = value;
                }
            }

            public double Lat
            {
                get
                {
                    return this.lat2;
                }
                set
                {
                    this.lat2 = value;
                }
            }

            public double Lon
            {
                get
                {
                    return this.lon2;
                }
                set
                {
                    this.lon2 = value;
                }
            }

            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(Resources.Messages.CGD());
                stringBuilder.Append(Resources.Messages.JL());
                if (this.AppendFields(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }

            private bool AppendFields(StringBuilder stringBuilder)
            {
                RuntimeHelpers.EnsureSufficientExecutionStack();
                stringBuilder.Append(Resources.Messages.CGd());
                stringBuilder.Append(this.Tipo);
                stringBuilder.Append(Resources.Messages.CGE());
                // Lat and Lon print with the current culture's number format.
                stringBuilder.Append(this.Lat.ToString());
                stringBuilder.Append(Resources.Messages.CGe());
                stringBuilder.Append(this.Lon.ToString());
                return true;
            }

            public static bool operator !=(EntornoVolumetriaCommand.GeoPoint left, EntornoVolumetriaCommand.GeoPoint right)
            {
                return !(left == right);
            }

            public static bool operator ==(EntornoVolumetriaCommand.GeoPoint left, EntornoVolumetriaCommand.GeoPoint right)
            {
                return (object)left == (object)right || ((object)left != null && left.Equals(right));
            }

            public override int GetHashCode()
            {
                // Combines kind and both coordinates with the same constant-and-add pattern. A
                // null kind contributes 0.
                return ((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.kind)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.lat2)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.lon2);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as EntornoVolumetriaCommand.GeoPoint);
            }

            public bool Equals(EntornoVolumetriaCommand.GeoPoint other)
            {
                // Coordinates compare exactly: 40.0 and 40.0000001 differ, so points reached
                // through different arithmetic may not be equal. double.Equals treats NaN as equal
                // to NaN.
                return (object)this == (object)other || ((object)other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this.kind, other.kind) && EqualityComparer<double>.Default.Equals(this.lat2, other.lat2) && EqualityComparer<double>.Default.Equals(this.lon2, other.lon2));
            }

            public EntornoVolumetriaCommand.GeoPoint Clone()
            {
                // Because every field is a string or a double, the clone shares no mutable state
                // with the original.
                return new EntornoVolumetriaCommand.GeoPoint(this);
            }

            private GeoPoint(EntornoVolumetriaCommand.GeoPoint original)
            {
                this.kind = original.kind;
                this.lat2 = original.lat2;
                this.lon2 = original.lon2;
            }

            /// <summary>
            /// Unpacks Tipo, Lat and Lon, in that order.
            /// </summary>
            public void Deconstruct(out string Tipo, out double Lat, out double Lon)
            {
                Tipo = this.Tipo;
                Lat = this.Lat;
                Lon = this.Lon;
            }
        }
    }
}
