/*
 * Holds the geometry extracted from a wall-type element: local frame, outline, section values,
 * elevations, nodes and detected top and bottom boundaries. Derived members compute the height,
 * the clear levels and a shape classification from these stored values. PointAt maps local points
 * to model coordinates, and SelectionLabel and Describe format text through Resources.Messages.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Geometria extraida de un elemento tipo placa.
    /// </summary>
    public sealed class PlacaGeometry
    {
        /// <summary>
        /// Identificador de Revit del elemento.
        /// </summary>
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Nombre del elemento en Revit.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Nombre del tipo del elemento.
        /// </summary>
        public string TypeName { get; set; } = string.Empty;

        /// <summary>
        /// Texto para la lista: cota a metros y nombre.
        /// </summary>
        public string SelectionLabel => string.Format(
            Resources.Messages.WC(),
            BaseElevation * 0.3048,
            Name);

        /// <summary>
        /// Sistema de coordenadas local de la placa.
        /// </summary>
        public Transform LocalSystem { get; set; } = Transform.Identity;

        /// <summary>
        /// Contorno en coordenadas locales.
        /// </summary>
        public IReadOnlyList<XYZ> Outline { get; set; } = System.Array.Empty<XYZ>();

        /// <summary>
        /// Espesor (pies).
        /// </summary>
        public double Thickness { get; set; }

        /// <summary>
        /// Área de la sección transversal (pies²).
        /// </summary>
        public double SectionArea { get; set; }

        /// <summary>
        /// Longitud desarrollada del contorno.
        /// </summary>
        public double DevelopedLength { get; set; }

        /// <summary>
        /// Cota de nivel inferior (pies).
        /// </summary>
        public double BaseElevation { get; set; }

        /// <summary>
        /// Cota del nivel superior (pies); Height = TopElevation - BaseElevation.
        /// </summary>
        public double TopElevation { get; set; }

        /// <summary>
        /// Altura de planta del elemento en pies.
        /// </summary>
        public double Height => TopElevation - BaseElevation;

        /// <summary>
        /// Recubrimiento en pies.
        /// </summary>
        public double Cover { get; set; }

        /// <summary>
        /// Si un mismo recubrimiento aplica a todo el perimetro.
        /// </summary>
        public bool CoverIsUniform { get; set; } = true;

        /// <summary>
        /// Nodos del contorno.
        /// </summary>
        public IReadOnlyList<PlacaNode> Nodes { get; set; } = System.Array.Empty<PlacaNode>();

        /// <summary>
        /// Niveles asociados al elemento.
        /// </summary>
        public IReadOnlyList<LevelMark> Levels { get; set; } = System.Array.Empty<LevelMark>();

        /// <summary>
        /// Caras superiores detectadas por geometria.
        /// </summary>
        public ColumnBoundary TopBoundary { get; set; } = new ColumnBoundary();

        /// <summary>
        /// Caras inferiores detectadas por geometria.
        /// </summary>
        public ColumnBoundary BottomBoundary { get; set; } = new ColumnBoundary();

        /// <summary>
        /// Nivel libre inferior.
        /// </summary>
        public double ClearBottom =>
            BottomBoundary.IsDetected ? BottomBoundary.Elevation : BaseElevation;

        /// <summary>
        /// Nivel libre superior.
        /// </summary>
        public double ClearTop =>
            TopBoundary.IsDetected ? TopBoundary.Elevation : TopElevation;

        /// <summary>
        /// Altura libre respecto a losas vecinas.
        /// </summary>
        public double ClearHeight => ClearTop - ClearBottom;

        /// <summary>
        /// Fracción de relleno.
        /// </summary>
        public double Fill { get; set; }

        /// <summary>
        /// Clasificación de la forma según el número de extremos libres y del resto de nodos.
        /// </summary>
        public string Shape
        {
            get
            {
                // Nodes are split into free ends and all others, and the two counts pick the
                // label.
                int extremosLibres = Nodes.Count(node => node.Kind == PlacaNodeKind.FreeEnd);
                int restantes = Nodes.Count - extremosLibres;

                // For example, 3 free ends and 1 other node select Wd. An empty Nodes list gives 0
                // remaining nodes and selects Wc. Counts not listed fall to We.
                return restantes switch
                {
                    0 => Resources.Messages.Wc(),
                    1 when extremosLibres <= 2 => Resources.Messages.WD(),
                    1 when extremosLibres == 3 => Resources.Messages.Wd(),
                    2 when extremosLibres == 2 => Resources.Messages.WE(),
                    _ => Resources.Messages.We()
                };
            }
        }

        /// <summary>
        /// Transforma un punto local y una altura absoluta al modelo.
        /// </summary>
        public XYZ PointAt(XYZ local, double elevation)
        {
            // X and Y come from the local frame, but Z uses the global Z axis and ignores local.Z.
            // For example, with origin (10,5,0), unit X and Y bases, local (2,3) and elevation
            // BaseElevation+4, the result is (12,8,4).
            return LocalSystem.Origin
                + LocalSystem.BasisX * local.X
                + LocalSystem.BasisY * local.Y
                + XYZ.BasisZ * (elevation - BaseElevation);
        }

        /// <summary>
        /// Resumen apto para ventana y reportes.
        /// </summary>
        public string Describe()
        {
            // The area goes through FeetToCm twice so that a square-foot value scales by the
            // squared length factor. The height in centimetres is divided by 100 to give metres.
            return string.Format(
                Resources.Messages.WF(),
                Name,
                Units.FeetToCm(Thickness),
                Units.FeetToCm(Units.FeetToCm(SectionArea)),
                Nodes.Count,
                Units.FeetToCm(Height) / 100.0);
        }
    }
}
