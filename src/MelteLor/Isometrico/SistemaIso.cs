/*
 * Defines the objects that carry a pipework system into an isometric drawing: pipe runs, connected
 * fixtures, fittings drawn as catalogue symbols, reference levels and the drawing options. Every
 * property is init-only, so an object's values are fixed once its initializer has run. Runs and
 * fixtures link through node ids, where -1 means no node, and each element carries a ClaseSistema
 * that defaults to Otro. NivelIso is a positional record compared by value, while the other types
 * are sealed classes compared by reference.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MelteLor.Isometrico
{
    /// <summary>
    /// Tramo de un sistema de tuberías ya normalizado a pies, que es lo que necesita la isometría.
    /// </summary>
    /// <param name="Id">ElementId numérico del tramo en Revit, identificador estable.</param>
    /// <param name="PointA">Extremo inicial del tramo.</param>
    /// <param name="PointB">Extremo final del tramo.</param>
    /// <param name="Diametro">Diámetro del tramo en pies.</param>
    /// <param name="Pendiente">Pendiente del tramo como fracción vertical sobre horizontal.</param>
    /// <param name="NudoA">Id del nudo en el extremo A, o -1 si no existe.</param>
    /// <param name="NudoB">Id del nudo en el extremo B, o -1 si no existe.</param>
    /// <param name="Clase">Sistema de Revit al que pertenece el tramo.</param>
    public sealed class TramoIso
    {
        /// <summary>
        /// TramoIso is a class, so two instances with the same Id are still different objects under
        /// ==. Matching runs therefore has to go through Id.
        /// </summary>
        public long Id
        {
            get; init;
        }

        /// <summary>
        /// Nothing here orders A and B, so a run's direction depends only on how its two ends were
        /// filled in. An end left unset reads as the all-zero Punto3.
        /// </summary>
        public Punto3 PointA
        {
            get; init;
        }

        public Punto3 PointB
        {
            get; init;
        }

        /// <summary>
        /// Held in feet, like the coordinates, whatever OpcionesIso.Unidad says. That unit governs
        /// only how diameters appear in labels.
        /// </summary>
        public double Diametro
        {
            get; init;
        }

        /// <summary>
        /// As a ratio, 0.02 means 0.02 ft of vertical change for every foot of horizontal run.
        /// </summary>
        public double Pendiente
        {
            get; init;
        }

        /// <summary>
        /// With the -1 default, a run built without NudoA has no node at that end. ToleranciaUnion
        /// in OpcionesIso is the distance within which such loose ends are joined.
        /// </summary>
        public long NudoA
        {
            get; init;
        } = -1;

        public long NudoB
        {
            get; init;
        } = -1;

        /// <summary>
        /// Takes ClaseSistema.Otro when the initializer leaves it out.
        /// </summary>
        public ClaseSistema Clase
        {
            get; init;
        } = ClaseSistema.Otro;
    }

    /// <summary>Aparato conectado a un sistema, con su punto de conexión y su caja 3D.</summary>
    /// <param name="Id">ElementId numérico del aparato en Revit.</param>
    /// <param name="Nombre">Nombre descriptivo del aparato.</param>
    /// <param name="Punto">Punto de conexión del aparato sobre la red.</param>
    /// <param name="Nudo">Id del nudo que el aparato aporta a la red, o -1 si no existe.</param>
    /// <param name="Tipo">Tipo del aparato, o null si no se pudo determinar.</param>
    /// <param name="Clase">Sistema de Revit al que pertenece el aparato.</param>
    /// <param name="Frente">Vector frontal del aparato en el plano horizontal.</param>
    /// <param name="Centro">Centro de la caja 3D del aparato, o null si no hubo caja.</param>
    /// <param name="CajaMin">Esquina mínima de la caja 3D del aparato, o null si no hubo caja.</param>
    /// <param name="CajaMax">Esquina máxima de la caja 3D del aparato, o null si no hubo caja.</param>
    /// <param name="PisoZ">Cota Z del piso del nivel, o null si no se calculó.</param>
    public sealed class AparatoIso
    {
        public long Id
        {
            get; init;
        }

        /// <summary>
        /// Starts as an empty string rather than null, unless an initializer sets it explicitly.
        /// </summary>
        public string Nombre
        {
            get; init;
        } = string.Empty;

        public Punto3 Punto
        {
            get; init;
        }

        /// <summary>
        /// -1 follows the same no-node rule as NudoA and NudoB on the runs.
        /// </summary>
        public long Nudo
        {
            get; init;
        } = -1;

        /// <summary>
        /// Nullable, so an undetermined type stays distinct from every real TipoAparato value.
        /// </summary>
        public TipoAparato? Tipo
        {
            get; init;
        }

        public ClaseSistema Clase
        {
            get; init;
        } = ClaseSistema.Otro;

        /// <summary>
        /// Not nullable, so a front left unset is the zero vector, whose Largo is 0.
        /// </summary>
        public Punto3 Frente
        {
            get; init;
        }

        /// <summary>
        /// Centro, CajaMin and CajaMax are set independently. Nothing here requires them to be all
        /// present or all null, or CajaMin to lie below CajaMax.
        /// </summary>
        public Punto3? Centro
        {
            get; init;
        }

        public Punto3? CajaMin
        {
            get; init;
        }

        public Punto3? CajaMax
        {
            get; init;
        }

        public double? PisoZ
        {
            get; init;
        }
    }

    /// <summary>Accesorio de un sistema que se dibuja con un signo de catálogo.</summary>
    /// <param name="Id">ElementId numérico del accesorio en Revit.</param>
    /// <param name="Tipo">Signo del catálogo que representa al accesorio.</param>
    /// <param name="Punto">Punto del signo.</param>
    /// <param name="Direccion">Dirección del signo; el vector cero significa sin dirección.</param>
    /// <param name="Clase">Sistema de Revit al que pertenece el accesorio.</param>
    public sealed class AccesorioIso
    {
        public long Id
        {
            get; init;
        }

        public TipoSimbolo Tipo
        {
            get; init;
        }

        public Punto3 Punto
        {
            get; init;
        }

        /// <summary>
        /// A Direccion left unset also reads as the zero vector, which means no direction.
        /// Comparing it with default(Punto3), or its Largo with 0, tells the two cases apart.
        /// </summary>
        public Punto3 Direccion
        {
            get; init;
        }

        public ClaseSistema Clase
        {
            get; init;
        } = ClaseSistema.Otro;
    }

    /// <summary>Nivel de referencia con su nombre y su cota.</summary>
    /// <param name="Nombre">Nombre del nivel en el modelo.</param>
    /// <param name="Z">Cota Z del nivel en pies.</param>
    /// <param name="Cota">Cota del nivel en las unidades del proyecto, o null si no se calculó.</param>
    public sealed record NivelIso(string Nombre, double Z, double? Cota = null);

    /// <summary>Opciones de configuración de un dibujo isométrico.</summary>
    /// <param name="Giro">Cuartos de vuelta del plano horizontal: 0, 1, 2 o 3.</param>
    /// <param name="Escala">Escala base del dibujo.</param>
    /// <param name="AltoTexto">Alto de texto.</param>
    /// <param name="FactorAncho">Factor de ancho de texto, sin dimensiones.</param>
    /// <param name="LargoMinimoRotulo">Longitud mínima en pies para rotular un tramo.</param>
    /// <param name="ToleranciaUnion">Tolerancia en pies para unir extremos de tramos sin nudo.</param>
    /// <param name="Flechas">Si se dibujan las puntas de flecha en los tramos.</param>
    /// <param name="Unidad">Unidad de los diámetros que aparecen en las etiquetas.</param>
    /// <param name="Titulo">Título del dibujo.</param>
    /// <param name="Subtitulo">Subtítulo del dibujo.</param>
    /// <param name="Aparatos">Si se dibujan las cajas de cota de los aparatos.</param>
    /// <param name="Montantes">Si se dibujan además los montantes verticales.</param>
    /// <param name="LargoMontante">Longitud en pies del montante de los aparatos sin punto de red.</param>
    /// <param name="Niveles">Niveles de referencia con su nombre y su cota.</param>
    /// <param name="MarcarNiveles">Si se marcan las líneas de nivel.</param>
    /// <param name="Longitudes">Si se anotan las longitudes de los tramos.</param>
    /// <param name="LlavesRamal">Si se dibujan las llaves de ramal.</param>
    /// <param name="Leyenda">Si se dibuja la leyenda de símbolos.</param>
    public sealed class OpcionesIso
    {
        /// <summary>
        /// The init accessor accepts any int, and nothing in this class limits it to the four
        /// documented values.
        /// </summary>
        public int Giro
        {
            get; init;
        } = 0;

        /// <summary>
        /// With no initializer, an OpcionesIso already describes a complete drawing: scale 50,
        /// width factor 1, fixtures, risers and legend on, and arrows, level marks, lengths and
        /// branch valves off.
        /// </summary>
        public double Escala
        {
            get; init;
        } = 50;

        public double AltoTexto
        {
            get; init;
        } = 0.008202099737532808;

        public double FactorAncho
        {
            get; init;
        } = 1;

        public double LargoMinimoRotulo
        {
            get; init;
        } = 0.984251968503937;

        /// <summary>
        /// Shares its default value with LargoMinimoRotulo, but the two are separate settings and
        /// can be changed independently.
        /// </summary>
        public double ToleranciaUnion
        {
            get; init;
        } = 0.984251968503937;

        public bool Flechas
        {
            get; init;
        }

        /// <summary>
        /// Without an initializer it takes the default of the UnidadDiametro enum, which is its
        /// zero value.
        /// </summary>
        public UnidadDiametro Unidad
        {
            get; init;
        }

        public string Titulo
        {
            get; init;
        } = string.Empty;

        public string Subtitulo
        {
            get; init;
        } = string.Empty;

        public bool Aparatos
        {
            get; init;
        } = true;

        public bool Montantes
        {
            get; init;
        } = true;

        public double LargoMontante
        {
            get; init;
        } = 6.561679790026246;

        /// <summary>
        /// Defaults to a shared empty array instead of null, so it can be enumerated without a
        /// check. Through IReadOnlyList the whole list is supplied at construction rather than
        /// added to later.
        /// </summary>
        public IReadOnlyList<NivelIso> Niveles
        {
            get; init;
        } = System.Array.Empty<NivelIso>();

        public bool MarcarNiveles
        {
            get; init;
        }

        public bool Longitudes
        {
            get; init;
        }

        public bool LlavesRamal
        {
            get; init;
        }

        public bool Leyenda
        {
            get; init;
        } = true;
    }
}
