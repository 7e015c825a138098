/*
 * Groups the diagram settings. Each one is fixed once through init, and any setting an initializer
 * leaves out keeps its default.
 */
#nullable enable

namespace MelteLor.Unifilar
{
    /// <summary>
    /// Parámetros del diagrama. Todo tiene valor por defecto.
    /// </summary>
    public sealed class OpcionesDiagrama
    {
        /// <summary>
        /// Defaults are held in readonly fields. C# lets the init accessors write them only during
        /// object initialization, so an options instance cannot change after it is created.
        /// </summary>
        private readonly double _AltoTexto = 2.5;
        private readonly string _UnidadPotencia = Literales.UnidadPotencia;
        /// <summary>
        /// The load table is included unless a caller explicitly sets CuadroDeCargas to false.
        /// </summary>
        private readonly bool _CuadroDeCargas = true;
        private readonly string _Origen = Literales.Origen;

        /// <summary>
        /// Altura del texto. Por defecto 2.5.
        /// </summary>
        public double AltoTexto
        {
            get { return _AltoTexto; }
            init { _AltoTexto = value; }
        }

        /// <summary>
        /// Unidad a añadir después de cada magnitud de potencia.
        /// </summary>
        public string UnidadPotencia
        {
            get { return _UnidadPotencia; }
            init { _UnidadPotencia = value; }
        }

        /// <summary>
        /// Si se incluye el cuadro de cargas. Por defecto sí.
        /// </summary>
        public bool CuadroDeCargas
        {
            get { return _CuadroDeCargas; }
            init { _CuadroDeCargas = value; }
        }

        /// <summary>
        /// Origen del diagrama.
        /// </summary>
        public string Origen
        {
            get { return _Origen; }
            init { _Origen = value; }
        }
    }
}
