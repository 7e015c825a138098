/*
 * Option lists for a site-location plan: code-compliance state, how the site outline is drawn, the
 * map source, which OpenStreetMap features are kept, line weights and the kind of work.
 */
using Autodesk.Revit.DB;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Estado del cumplimiento de la norma.
    /// </summary>
    public enum EstadoNorma
    {
        /// <summary>Sin evaluar.</summary>
        SinEvaluar,
        /// <summary>Verde: todo cumple la norma.</summary>
        Cumple,
        /// <summary>Amarilla: hay incumplimiento.</summary>
        Revisar,
    }

    public enum ModoEsquema
    {
        /// <summary>La silueta se dibuja a mano, como hasta ahora.</summary>
        Lineas,
        /// <summary>Una imagen pintada a mano del predio y su tipo: sombras reales y volumen.</summary>
        Imagen,
    }

    /// <summary>
    /// Satelital is the first member and so the default provider.
    /// </summary>
    public enum ProveedorMapa
    {
        /// <summary>Ortofoto: casas, veredas y accesos reales.</summary>
        Satelital,
        /// <summary>Mapa vectorial libre y neutro, mantenido por OpenStreetMap.</summary>
        OpenStreetMap,
    }

    public enum ClaseOsm
    {
        /// <summary>Tramo de calle (highway=residential|tertiary|secondary|primary).</summary>
        Via,
        /// <summary>Perimetro edificado (building=house|yes|apartments|...).</summary>
        Edificio,
        /// <summary>Area verde publica (leisure=park|garden o landuse=grass).</summary>
        Parque,
        /// <summary>Colegio; sigue siendo un recinto cerrado (building=school).</summary>
        Colegio,
        /// <summary>Barrio o urbanizacion con nombre; se rotula como los edificios.</summary>
        Barrio,
    }

    /// <summary>
    /// A three-step Grosor, separate from the two-step one in MelteLor.Unifilar; code that imports
    /// both namespaces must qualify the name.
    /// </summary>
    public enum Grosor { Fina, Media, Gruesa }

    /// <summary>Tipo de obra MINVU.</summary>
    public enum TipoObra { Nueva, Ampliacion, Remodelacion }
}
