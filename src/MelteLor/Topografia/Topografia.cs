/*
 * Option lists for survey point import and plan placement: the column order of the point file,
 * where the survey sits in the project, and how each point's elevation is taken. In absolute mode,
 * a point on a level at elevation 3 gets Z 3 instead of 0.
 */
using Autodesk.Revit.DB;

namespace MelteLor.Topografia
{
    /// <summary>
    /// The five-column orders differ only in whether north or east is read second, and picking the
    /// wrong one swaps those two coordinates. The three-column orders carry no point number and no
    /// description.
    /// </summary>
    public enum OrdenColumnas
    {
        /// <summary>Punto, Norte, Este, Elevación, Descripción.</summary>
        PNEZD,
        /// <summary>Punto, Este, Norte, Elevación, Descripción.</summary>
        PENZD,
        /// <summary>Norte, Este, Elevación.</summary>
        NEZ,
        /// <summary>Este, Norte, Elevación.</summary>
        ENZ,
        /// <summary>Código, Norte, Este, Elevación: el orden que se deduce del archivo.</summary>
        Automatico,
    }

    /// <summary>
    /// Modo de ubicaci&#243;n declarado por el operador.
    /// </summary>
    public enum ModoUbicacion
    {
        /// <summary>
        /// Centrado en el punto base.
        /// </summary>
        CentroEnPuntoBase,

        /// <summary>
        /// Centrado en el origen interno del proyecto.
        /// </summary>
        CentroEnOrigenInterno,

        /// <summary>
        /// Coordenadas ya compartidas.
        /// </summary>
        CoordenadasCompartidas,
    }

    /// <summary>
    /// C&#243;mo se mide la cota de cada punto del plano. El punto nace relativo al nivel
    /// &#250;nico del proyecto; en modo absoluto se le suma la cota propia de su nivel, lo que
    /// permite una planta sobre varias plataformas donde cada una tiene su nivel.
    /// </summary>
    public enum ModoCota
    {
        /// <summary>Cota Z&#160;=&#160;0: el punto nace en el nivel seleccionado del proyecto.</summary>
        RelativaAlNivel,
        /// <summary>Cota Z&#160;=&#160;cota del nivel asignado a cada punto en la captura.</summary>
        Absoluta,
    }
}
