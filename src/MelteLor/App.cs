/*
 * Builds the add-in's ribbon tab when the host starts. Static tables of CommandItem records
 * describe every button, and OnStartup groups them into panels through AddPanel, which turns each
 * CommandItem, PulldownItem, SplitItem or StackedItem into ribbon controls. While the ribbon is
 * built, RegisterIfReleased checks each top-level id against EnLanzamiento. For released ids it
 * adds the command type names to ComandosDisponibles; for the rest, DisableItem dims the control.
 * Every created button is kept in Botones so that OnThemeChanged can swap its images when the host
 * switches UI theme, and OnShutdown removes that subscription and stops the services started at
 * the end of OnStartup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using MelteLor.Unifilar;

namespace MelteLor
{
    /// <summary>
    /// Entry point the host calls through IExternalApplication: OnStartup once when it loads the
    /// add-in, OnShutdown when it closes. All ribbon state lives in static fields, so the instance
    /// itself carries nothing between the two calls.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Title of the ribbon tab. AddPanel passes the literal "MelteLor" rather than this
        /// constant, so the two must stay equal, or panels would be requested on a tab that
        /// CreateRibbonTab never made.
        /// </summary>
        public const string TabName = "MelteLor";
        // Régimen comercial: solo los comandos de los elementos de este conjunto se ejecutan.
        // El resto de pestañas, paneles y botones figura en la cinta, pero atenuado (ver el helper
        // de corte abajo).
        internal const bool SoloLanzamiento = true;
        /// <summary>
        /// Matched ordinally (case-sensitive) against the Id of top-level ribbon entries only. A
        /// listed pulldown or split id releases every child it holds: "meltelor.acero.columna" is
        /// absent here but still runs because its parent "meltelor.rebar" is present. Listing a
        /// child's own id has no effect when that child sits inside a pulldown or split. The nine
        /// ids here all appear as top-level entries in OnStartup.
        /// </summary>
        private static readonly HashSet<string> EnLanzamiento = new HashSet<string>(StringComparer.Ordinal)
        {
            "meltelor.rebar",                           // Acero
            "meltelor.planoencof",                      // Encofrado
            "meltelor.hrr.mtr",                         // Metrados
            "meltelor.unirgeometria",                   // Unir geometría
            "meltelor.recorrido",                       // Recorrido virtual
            "meltelor.ia.familia",                      // Familia desde ficha
            "meltelor.ia.cuenta",                       // Cuenta y créditos MelteLor
            "meltelor.importar.etabs",                  // Importar ETABS
            "meltelor.ubicacion.entornovolumetria",     // Entorno y volumetría
        };

        /// <summary>Nombres completos de los comandos efectivamente disponibles y ejecutables.</summary>
        internal static readonly HashSet<string> ComandosDisponibles = new(StringComparer.Ordinal);
        // Botones registrados para actualizar sus iconos al cambiar el tema.
        private static readonly List<RibbonButton> Botones = new List<RibbonButton>();

        /// <summary>
        /// One push button. Id serves at once as the ribbon control name, the key looked up in
        /// EnLanzamiento and the key passed to GlyphPalette, so changing it affects all three.
        /// Texto may contain a newline to split the label over two lines. Comando's FullName
        /// becomes the class the host instantiates when the button is pressed, so that type must
        /// live in the assembly that OnStartup passes as assemblyPath.
        /// </summary>
        private sealed record CommandItem(
            string Id,
            string Texto,
            string Tooltip,
            string Descripcion,
            Type Comando,
            string Icono32,
            string Icono16);

        /// <summary>
        /// A drop-down holding several CommandItems. Release is decided by the pulldown's own Id
        /// only, so its Items are enabled or dimmed together. Its children are always built with
        /// single-line labels.
        /// </summary>
        private sealed record PulldownItem(
            string Id,
            string Texto,
            string Tooltip,
            string Descripcion,
            string Icono32,
            string Icono16,
            CommandItem[] Items);

        /// <summary>
        /// Rendered as a split button with no tooltip or icons of its own. The first item keeps its
        /// label as given and shows on the button face. Later items are flattened to one line. As
        /// with PulldownItem, only the split's Id is checked for release.
        /// </summary>
        private sealed record SplitItem(
            string Id,
            string Texto,
            CommandItem[] Items);

        /// <summary>
        /// Two or three CommandItems stacked in one panel column, each released or dimmed by its
        /// own Id. AddPanel handles only these two lengths: with one item array[1] does not exist,
        /// and items past the third receive no ribbon control.
        /// </summary>
        private sealed record StackedItem(CommandItem[] Items);

        /// <summary>
        /// Referenced by position from OnStartup. Index 0 becomes a standalone button in the
        /// "Administración de proyectos" panel. Indexes 1 and 2 are stacked in "Gestión
        /// Documentación". Reordering this array therefore changes which commands appear where.
        /// </summary>
        private static readonly CommandItem[] Productividad = new CommandItem[]
        {
            new CommandItem("meltelor.unirgeometria", "Unir\ngeometría",
                "Unir geometría",
                "Une geometrías intersecadas (forjados, muros, nodos estructurales) en Sólido o Cavidad.",
                typeof(General.UnirGeometriaCommand),
                "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.cotasejes", "Cotas de\nejes",
                "Cotas de ejes",
                "Genera las cotas lineales entre ejes y asigna al área actual o a 3 áreas según un parámetro.",
                typeof(General.CotasEjesCommand),
                "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.numerar", "Numerar",
                "Numerar",
                "Numera la planificación seleccionada con un parámetro de texto, p. ej. el índice de apuntalamiento.",
                typeof(General.NumerarCommand),
                "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        /// <summary>
        /// Also referenced by position. Indexes 0 and 2 form the "meltelor.carpetas" split, and
        /// index 1 joins the stack in "Gestión Documentación". Reordering silently swaps buttons
        /// between those two groups.
        /// </summary>
        private static readonly CommandItem[] HerrDocumentacion = new CommandItem[]
        {
            new CommandItem("meltelor.doc.planoslote", "Planos\ndel lote", "Planos del lote",
                "Crea los planos del lote (plano de ubicación, planos A-01/02/… y planos B-01/02/…) a partir de plantillas, creando automáticamente las disciplinas que les falten.",
                typeof(Documentacion.PlanosLoteCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.renombrarlote", "Renombrar\nlote", "Renombrar planos del lote",
                "Renombra masivamente los planos del lote: actualiza el número (Sheet Number) y el nombre (Sheet Name) desde una tabla editable, manteniendo las vistas asociadas.",
                typeof(Documentacion.RenombrarLoteCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.codificar", "Codificar\nplanos", "Codificar planos",
                "Asigna a cada plano de lámina su número y nombre (Sheet Number / Sheet Name) desde una tabla editable, sin alterar los planos del lote.",
                typeof(Documentacion.CodificarLaminasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        // Herramientas: Metrados
        private static readonly CommandItem[] HerrMetrados = new CommandItem[]
        {
            new CommandItem("meltelor.mtr.excel.madera", "Metrado\nautomático", "Metrado automático",
                "Calcula automáticamente los metrados (Madera) de las pestañas parametrizables seleccionadas, a partir del modelo.",
                typeof(Metrados.MetradoExcelCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.mtr.parametros", "Parámetros\nde metrado", "Parámetros de metrado",
                "Define los parámetros de las tablas de metrado: los parámetros del proyecto y las columnas, pestañas, secciones y filas de cada grupo.",
                typeof(Metrados.ParametrosMetradoCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.mtr.excel", "Metrados\nExcel", "Metrados Excel",
                "Importa un metrado desde un Excel (pares Unicel/Descripción/Und/UNICELs), crea las tablas en el proyecto (Rebar / partición / combinación) y las rellena a partir del Plan BIM.",
                typeof(Metrados.TablasExcelCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.mtr.tablas", "Tablas\nde metrado", "Tablas de metrado",
                "Crea las tablas de planificación (Rebar estándar) con el formato de metrado: una tabla por Tipo de 'Elemento estructural'.",
                typeof(Metrados.TablasMetradoCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        // Herramientas: Valorización
        private static readonly CommandItem[] HerrValorizacion = new CommandItem[]
        {
            new CommandItem("meltelor.val.presupuesto", "Preparar\npresupuesto", "Preparar presupuesto",
                "Importa el presupuesto desde un Excel: conserva solo eAPU-S10C como formato y el resto se elimina del presupuesto.",
                typeof(Valorizacion.PresupuestoValorizacionCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.val.avanzar", "Marcar\navance", "Marcar avance",
                "Marca el avance del presupuesto: por APU o por fecha de construcción del modelo.",
                typeof(Valorizacion.MarcarAvanceCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.val.exportar", "Exportar\nExcel", "Exportar Excel",
                "Exporta el presupuesto con los valores de metrado (TOTAL) a un Excel.",
                typeof(Valorizacion.ExportarValorizacionCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        /// <summary>
        /// Feeds the "meltelor.rebar" pulldown. That id is in EnLanzamiento, so every command type
        /// listed here is registered in ComandosDisponibles, including those whose own ids appear
        /// nowhere in the release set.
        /// </summary>
        private static readonly CommandItem[] Acero = new CommandItem[]
        {
            new CommandItem("meltelor.acero.columna", "Columna",
                "Armado de columna", "Genera armadura de columna con varillado, estribado con traslapo, grafiles y despieces.",
                typeof(GenerateColumnRebarCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.acero.zapata", "Zapata",
                "Armado de zapata", "Genera armadura de zapata con varillado y despieces.",
                typeof(GenerateFoundationRebarCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.acero.placa", "Muro\nShear",
                "Armado de muro", "Genera armadura horizontal y vertical en muros estructurales seleccionados.",
                typeof(GeneratePlacaRebarCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.acero.sobrecimiento", "Sobrecimiento",
                "Armado de sobrecimiento", "Genera una tabla de armado del sobrecimiento con el tipo de muro, los estribos y el acero corrugado.",
                typeof(MelteLor.Acero.SobrecimientoArmadoCommand),
                "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.acero.viga", "Viga",
                "Armado de viga", "Genera armadura longitudinal y de estribos en vigas seleccionadas.",
                typeof(GenerateBeamRebarCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.acero.losa", "Losa",
                "Armado de losa", "Genera armadura simple en losas y forjados seleccionados.",
                typeof(GenerateSlabRebarCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.acero.losamaciza", "Losa maciza",
                "Losa maciza", "Crea losas macizas ya armadas: coloca la losa con su acero, parentada a un elemento de apoyo (muro o viga).",
                typeof(MelteLor.Acero.LosaMacizaCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.acero.escalera", "Escalera",
                "Armado de escalera", "Crea una escalera maciza de concreto con su acero: coloca la losa parentada a sus dos apoyos más largos.",
                typeof(MelteLor.Acero.EscaleraArmadoCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.acero.muroContencion", "Muro de\ncontención",
                "Muro de contención", "Crea un muro de contención en L con su armadura vertical y horizontal doble cara, ancladas al pie.",
                typeof(MelteLor.Acero.MuroContencionCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.acero.copiar", "Copiar acero",
                "Copiar acero", "Copia el armado de un columna, viga, losa, escalera o muro a otros del mismo tipo.",
                typeof(MelteLor.Acero.CopiarAceroCommand),
                "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        /// <summary>
        /// Feeds the "meltelor.planoacero" pulldown. That id is not in EnLanzamiento, so the whole
        /// drop-down is dimmed and none of these command types are registered.
        /// </summary>
        private static readonly CommandItem[] HerrPlanosAcero = new CommandItem[]
        {
            new CommandItem("meltelor.doc.doblado", "Detalle\nde armado", "Detalle de armado",
                "Crea láminas de despieces (doblado y armado) con todos los componentes de armado seleccionados.",
                typeof(Documentacion.LaminasDetalleCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.acero.cuadroestruct", "Cuadro\nestructural", "Cuadro estructural",
                "Crea un Cuadro estructural: una tabla de planificación por componente estructural seleccionado (columnas, muros, zapatas, vigas, losas y elementos enlazados).",
                typeof(MelteLor.Acero.CuadroEstructuralCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.eleacerovigas", "Elevaciones\nde vigas", "Elevaciones de vigas de acero",
                "Crea las elevaciones de cada viga del modelo, con su armado, en una lámina según el área del proyecto.",
                typeof(Documentacion.ElevacionesVigasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.seccionescol", "Secciones\nde columnas", "Secciones de columnas de acero",
                "Crea las secciones de columnas representativas (tipográfica y líneas de referencia) en una lámina, según el área del proyecto.",
                typeof(Documentacion.SeccionesColumnasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.acero.despiece", "Despiece de\nvarillas", "Despiece de varillas",
                "Crea las láminas de despiece de varillas ancladas al armado, con la longitud real de cada una.",
                typeof(MelteLor.Acero.DespieceVarillasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.plantasencof", "Planta de\nencofrado", "Planta de encofrado",
                "Crea borradores de plantas de planta arquitectónica: por cada nivel de losas, duplica la vista Encofrado, la recorta a los muros y vigas seleccionados y los vuelve semitransparentes; retira el topógrafo del anotation crop.",
                typeof(Documentacion.PlantasEncofradoCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.plantaacerolosas", "Planta de acero\nlosas", "Planta de acero de losas",
                "Crea borradores de plantas de acero de losas en plantas de planta arquitectónica: duplica la vista en planta de cada nivel, la nombra Acero de losas y muestra solo las losas macizas.",
                typeof(Documentacion.PlantaAceroLosasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.plantacimentac", "Planta de\ncimentación", "Planta de cimentación",
                "Crea la vista en planta de cimentación con las zapatas y los cimientos de acero, y márcalo a la lámina de la planta del primer piso.",
                typeof(Documentacion.PlantaCimentacionCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.esp_est", "Especificaciones\nestruc.", "Especificaciones de estructuras de concreto",
                "Crea una lámina de especificaciones de construcción de estructuras de concreto a partir de la plantilla del proyecto.",
                typeof(Documentacion.EspecificacionesEstructurasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.laminaescaleras", "Escaleras", "Láminas de escaleras de acero",
                "Crea una lámina por cada escalera de acero, con su armado (o por las seleccionadas).",
                typeof(Documentacion.LaminaEscalerasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.doc.memeest", "Memoria de\ncálculo", "Memoria de cálculo",
                "Sustituye en la memoria de cálculo las tablas del modelo (cada elemento estructural y los parámetros de Metrados).",
                typeof(Documentacion.MemoriaEstructurasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        /// <summary>
        /// Feeds the "meltelor.sanit" pulldown, which is not released. MetradoInstalacionesCommand
        /// and PlantasInstalacionesCommand also appear in HerrElectricas under different ids, so
        /// the same command type can back several buttons as long as each Id is distinct.
        /// </summary>
        private static readonly CommandItem[] Sanitarias = new CommandItem[]
        {
            new CommandItem("meltelor.sanit.prep", "Preparar", "Preparar insert",
                "Prepara la vinculación MEP del dwg: asigna sistema, material y tamaños por defecto a cada línea.",
                typeof(Instalaciones.PrepararInstalacionesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.sanit.build", "Crear\ntuberías", "Construir red",
                "Construye tuberías por tramo, conecta accesorios, acopla derivaciones y aplica pendiente.",
                typeof(CreatePipesFromLinesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.sanit.slope", "Cota\nsanitaria", "Calcular cotas sanitarias",
                "Calcula las cotas sanitarias (altura del eje inicial y final) de una red con colector procedente del CAD: al colector proporciona las cotas por bajada / cima de eje de cada tramo.",
                typeof(ApplyNetworkSlopeCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.sanit.isometrico", "Isométrico\nsanitario", "Isométrico sanitario",
                "Genera el isométrico interactivo de la red sanitaria seleccionada y lo devuelve en los datos.",
                typeof(Isometrico.IsometricoSanitarioCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.sanit.dotacion", "Cálculo\nhidráulico", "Cálculo hidráulico",
                "Calcula la dotación de agua (UD y QEMAX/QMD) de cada ambiente y edificio.",
                typeof(Instalaciones.DotacionAguaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.sanit.metrado", "Metrado\nhidráulico", "Metrados",
                "Exporta la lista de metrados de tuberías, conexiones y aparatos a Excel.",
                typeof(Instalaciones.MetradoInstalacionesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.sanit.plantas", "Plantas de\ninstalación", "Plantas de instalación",
                "Crea borradores de plantas de instalaciones (locales/ambientes): duplica la vista en planta de cada acabado seleccionado y quita las tuberías del anotation crop.",
                typeof(Documentacion.PlantasInstalacionesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.sanit.rotulos", "Rótulos de\ntuberías", "Rótulos de tuberías",
                "Crea espaciadores concéntricos y rótulos de paso por cada tubo por tramo, con etiquetas de dimensión de tubo o canalización.",
                typeof(Instalaciones.RotulosRedCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.sanit.cajas", "Cajas de\nrevisión", "Cajas de revisión",
                "Genera las tapas de caja de revisión prefabricada, con la etiqueta del código del tramo que accede.",
                typeof(Instalaciones.CajasRegistroCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.docs.lamsanit", "Plano de\nlámina", "Plano de lámina",
                "Crea el detalle de plano de lámina sanitario (isométrico, leyenda y ficha técnica) a partir de una plantilla.",
                typeof(Documentacion.LaminasISCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.docs.plaSan", "Planos\nsanitarios", "Planos sanitarios",
                "Crea borradores de planos sanitarios con la planta de cada nivel y el isométrico del sistema, en la lámina, en los ~4 mínimos del proyecto.",
                typeof(Documentacion.PlanosSanitariosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        /// <summary>
        /// Feeds the "meltelor.planoencof" pulldown. That id is released, so all eight formwork
        /// command types are registered together.
        /// </summary>
        private static readonly CommandItem[] HerrEncofrado = new CommandItem[]
        {
            new CommandItem("meltelor.cimentacion.encofrado.zapatas", "Encofrado\nZapatas",
                "Encofrado de zapatas", "Genera encofrado de zapatas con formato NTP 399.006.",
                typeof(Encofrado.EncofradoZapatasCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.cimentacion.encofrado.vigas", "Encofrado\nVigas Cim.",
                "Encofrado de vigas de cimentación", "Genera encofrado de vigas de cimentación con formato NTP 399.006.",
                typeof(Encofrado.EncofradoVigasCimentacionCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.cimentacion.encofrado.pilares", "Encofrado\nPilares",
                "Encofrado de pilares/placas", "Genera encofrado de pilares y placas con formato NTP 399.006.",
                typeof(Encofrado.EncofradoPilaresPlacasCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.cimentacion.encofrado.muros", "Encofrado\nMuros",
                "Encofrado de muros", "Genera encofrado de muros seleccionados con segmentos escalonados de 2.40 m como máximo.",
                typeof(Encofrado.EncofradoMurosCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.cimentacion.encofrado.vigaslosas", "Encofrado\nVigas",
                "Encofrado de vigas", "Genera encofrado de vigas con laterales y perímetro restado al fondo.",
                typeof(Encofrado.EncofradoVigasCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.cimentacion.encofrado.losas", "Encofrado\nLosas",
                "Encofrado de losas", "Genera encofrado de losas con segmentos escalonados de 0.75 m x 2.40 m.",
                typeof(Encofrado.EncofradoLosasCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.cimentacion.encofrado.escaleras", "Encofrado\nEscaleras",
                "Encofrado de escaleras", "Genera encofrado de escaleras alternando pisos de 0.75 m y 2.40 m como máximo.",
                typeof(Encofrado.EncofradoEscalerasCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
            new CommandItem("meltelor.cimentacion.encofrado.unir", "Unir\nEncofrado",
                "Unir encofrados", "Une los encofrados seleccionados manteniendo la parentela con el acero.",
                typeof(Encofrado.UnirEncofradosCommand),
                "Icons/Rentedor_Rebar_Column_32.png", "Icons/Rentedor_Rebar_Column_16.png"),
        };

        /// <summary>
        /// Feeds the "meltelor.elect" pulldown, which is not released. Ids here must differ from
        /// those in Sanitarias even where the command type is shared, because the Id becomes the
        /// ribbon control name.
        /// </summary>
        private static readonly CommandItem[] HerrElectricas = new CommandItem[]
        {
            new CommandItem("meltelor.elec.salidas", "Salidas por\nambiente", "Salidas por ambiente",
                "Compara ambientes y etiquetas E-, VO-, LT- y SI-, creando una planificación con los resultados.",
                typeof(Electricas.SalidasPorAmbienteCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.elec.circuitos", "Asignar\ncircuitos", "Asignar circuitos",
                "Distribuye los circuitos (CT-1, CP-1 o CT-3, CP-3) entre los tableros seleccionados, balanceando el número de circuitos y con un circuito de reserva.",
                typeof(Electricas.CircuitosTableroCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.elec.unifilar", "Unifilar\nsistema", "Diagrama unifilar",
                "Genera el diagrama unifilar eléctrico del sistema, en schematic view.",
                typeof(Unifilar.DiagramaUnifilarCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.electricas.montantes", "Insertar\nMontantes CT", "Insertar Montantes CT",
                "Inserta montantes y correderas de Cobre Tipo TW para las instalaciones eléctricas.",
                typeof(Instalaciones.MontantesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.elec.pozotierra", "Pozo a\ntierra", "Pozo a tierra",
                "Inserta los pozos a tierra de protección y uso, con su parentesco.",
                typeof(Instalaciones.PozoTierraCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.elec.metrado", "Metrado\neléctrico", "Metrados",
                "Exporta la lista de metrados de cables, conexiones y aparatos a Excel.",
                typeof(Instalaciones.MetradoInstalacionesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.elec.plantas", "Plantas de\ninstalación", "Plantas de instalación",
                "Crea borradores de plantas de instalaciones (locales/ambientes): duplica la vista en planta de cada acabado seleccionado y quita las tuberías del anotation crop.",
                typeof(Documentacion.PlantasInstalacionesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.elec.tubos", "Circuitos Tubos", "Circuitos Tubos",
                "Crea las etiquetas de Circuitos (circ), un circuito por tubería/canalización de cada vista, en hojuelas de 3 columnas, ordenadas por piso y tablero.",
                typeof(Electricas.CircuitosTubosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.elec.unitubos", "Unifilar Tubos", "Unifilar Tubos",
                "Crea borradores de planos unifilares de instalaciones: duplica las vistas de salidas según el encabezado de cada une, traza los caminos del tablero y los ordena en una cuadrícula de 9 columnas.",
                typeof(Electricas.UnifilarTubosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        /// <summary>
        /// Feeds the "meltelor.acabados" pulldown in the Arquitectura panel, which is not released,
        /// so every entry is dimmed as one group.
        /// </summary>
        private static readonly CommandItem[] HerrAcabados = new CommandItem[]
        {
            new CommandItem("meltelor.acabados.todos", "Acabados\nCasa", "Acabados de la casa",
                "Crea los cuadros de acabados de la casa (interiores y exteriores) a partir del espacio de cada ambiente o de los ambientes donde está cada piso, cada muro, cada puerta y cada guarda.",
                typeof(Acabados.AcabadosCasaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.CrearRooms", "Ambientes", "Crear ambientes",
                "Crea los ambientes (rooms) del proyecto a partir de los muros existentes y les asigna un número, con la interfaz de Room Tag.",
                typeof(Acabados.CrearRoomsCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.acabados.int", "Acabados\nInteriores", "Tabla de acabados interiores",
                "Genera la tabla de acabados interiores de la casa a partir del espacio de cada ambiente o de los ambientes donde está cada piso, cada muro y cada puerta.",
                typeof(Acabados.AcabadosInterioresCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.acabados.ext", "Acabados\nExteriores", "Tabla de acabados exteriores",
                "Genera la tabla de acabados exteriores (guardas) de la casa a partir de los ambientes donde está cada guarda.",
                typeof(Acabados.AcabadosExterioresCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.acabados.pisozocalo", "Pisos y\nzócalos", "Pisos y zócalos",
                "Genera la tabla de acabados de pisos y sus zócalos por ambiente, con la pintura de cada tipo ('(2a mano)' si no lo especifica) en la leyenda.",
                typeof(Acabados.PisosZocalosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.acabados.cielo", "Cielo raso", "Tabla de cielo raso",
                "Genera la tabla de acabados del cielo raso por ambiente a partir de los olores del modelo, con la pintura y los enchapes en la leyenda.",
                typeof(Acabados.CieloRasoCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.albanileria.muros", "Muros de\nladrillo", "Muros de ladrillo",
                "Cuadro de muros de ladrillo denso y hueco (exterior e interior) con espesor y área. Hoja 'Ladrillo Con' + 'Ladrillo Sin'.",
                typeof(Albanileria.MurosLadrilloCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.albanileria.enchapes", "Enchapes", "Enchapes",
                "Cuadro de enchapes de cerámica/azulejo por alturas parciales (pared completa, h=1.85 m, h=1.20 m). Hoja 'Enchapado Hum'.",
                typeof(Albanileria.EnchapesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };


        /// <summary>
        /// Placed as a single three-item stack, so each entry is checked by its own Id. None of the
        /// three ids is in EnLanzamiento, so each stacked button is dimmed separately.
        /// </summary>
        private static readonly CommandItem[] HerrCuadrosArq = new CommandItem[]
        {
            new CommandItem("meltelor.arq.cuadro_vanos", "Cuadro de\nvanos", "Cuadro de vanos",
                "Crea el cuadro de vanos (puertas y ventanas) de la carpeta Cuadros arquitectónicos sobre una lámina.",
                typeof(Documentacion.CuadroVanosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.acabados.resumen", "Cuadro de\nacabados", "Cuadro de acabados",
                "Crea el cuadro de acabados (resumen de pisos) de la carpeta Cuadros arquitectónicos sobre una lámina.",
                typeof(Acabados.CuadroAcabadosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.termica.cuadro_areas", "Cuadro de\náreas", "Cuadro de áreas",
                "Crea el cuadro de áreas (zonas y áreas construidas) de la carpeta Cuadros arquitectónicos sobre una lámina.",
                typeof(Ubicacion.CuadroAreasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        /// <summary>
        /// Entries are picked by id through FindItem, not by position, so reordering is harmless
        /// but renaming an id breaks startup. Only "meltelor.ubicacion.entornovolumetria" is
        /// released; it is placed as its own top-level button, which is why its id alone is enough.
        /// </summary>
        private static readonly CommandItem[] HerrTopografia = new CommandItem[]
        {
            new CommandItem("meltelor.terreno.mapa", "Crear\nterreno", "Crear terreno desde PDF",
                "Extrae las curvas de nivel de un PDF como polilíneas de modelo, nombradas con su cota, en el nivel niv-topografia.",
                typeof(Topografia.TerrenoMapaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.terreno.puntos", "Crear\nsuperficie", "Crear superficie topográfica",
                "Crea la superficie topográfica con plantilla BIMTerrain a partir de las líneas 'Curvas de nivel' seleccionadas.",
                typeof(Topografia.TerrenoPuntosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.terreno.ubicacion", "Ubicación\nde la vivienda", "Lámina de ubicación",
                "Crea un lote rectangular (definido por Norte y área) y coloca la vivienda según los retiros frontal y lateral.",
                typeof(Ubicacion.LaminaUbicacionCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.ubicacion.entornovolumetria", "Entorno y\nvolumetría", "Entorno y volumetría",
                "Volúmenes del terreno (FD), el lote (LOTE), la edificación (NIVL) y los retiros al centro, con plano de ubicación en una lámina.",
                typeof(Ubicacion.EntornoVolumetriaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.ubicacion.sombras", "Estudio de\nsombras", "Estudio de sombras 24h",
                "Genera las vistas 3D de análisis de asoleamiento en el equinoccio y el solsticio de verano/invierno, coloca el Sun Study de Revit 2025 (modo Dibujo) en una o todas estas vistas y lo exporta a DWG.",
                typeof(Ubicacion.EstudioSombrasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        // Territorio IA: Tareas (opciones IA de la pestaña).
        private static readonly CommandItem[] HerrIaTareas = new CommandItem[]
        {
            new CommandItem("meltelor.ia.croquis", "Croquis", "Croquis MelteLor IA",
                "Captura el área activa (o la selección) como croquis y, con la descripción que escribas, crea el objeto correspondiente en el modelo.",
                typeof(Ia.Tareas.CroquisModeloCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.ia.plano", "Extraer\nplano PDF", "Extraer plano PDF",
                "Extrae las curvas de nivel de un PDF como polilíneas de modelo, nombradas con su cota, en el nivel niv-topografia.",
                typeof(Planos.PlanoPdfCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.ia.detalle", "Detalle Cad\n- IA", "Detalle de elemento sobre croquis",
                "Toma el croquis del área activa, la descripción, el elemento de Revit seleccionado y el parámetro a llenar, pregunta a la IA y escribe el resultado.",
                typeof(Ia.Tareas.DetalleIaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.ia.familia", "Familia\ndesde ficha", "Familia desde ficha",
                "Extrae geometría y parámetros de un PDF de ficha técnica, crea la familia Revit y coloca la instancia con Consulta método.",
                typeof(Ia.Familias.FamiliaDesdeFichaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
            new CommandItem("meltelor.ia.cuenta", "Cuenta\nMelteLor Cloud ++", "Cuenta y créditos MelteLor",
                "Muestra tu saldo de créditos y MBs, abre el panel web de compra y te ayuda a configurar la cuenta cuando aún no está lista.",
                typeof(Ia.Nube.CuentaIaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
        };

        /// <summary>
        /// Busca un botón por su identificador.
        /// </summary>
        private static CommandItem FindItem(IEnumerable<CommandItem> items, string id)
        {
            // First throws InvalidOperationException when no item has the id. That exception
            // reaches the catch in OnStartup, which shows the error dialog and returns Failed,
            // leaving panels created earlier in place.
            return items.First(item => (item.Id == id));
        }

        /// <summary>
        /// Turns a CommandItem into the data the host needs to create one push button. The item's
        /// Id becomes the button name that OnThemeChanged later reads back. assemblyPath together
        /// with Comando.FullName tells the host which class to run.
        /// </summary>
        private static PushButtonData BuildButtonData(CommandItem item, string assemblyPath, bool singleLine = false)
        {
            // Icons are resolved for the theme active at startup. OnThemeChanged replaces them
            // later only for ids that GlyphPalette knows.
            var icons = ResolveIcons(item.Id, item.Icono32, item.Icono16);
            var small = icons.Item2;
            var large = icons.Item1;
            // With singleLine set, both a real newline and the two-character text backslash-n
            // become a space. For example, "Unir\ngeometría" becomes "Unir geometría". Pulldown
            // children, stacked items and split items after the first use this, because those
            // slots show one line of text.
            var data = new PushButtonData(item.Id, (singleLine ? item.Texto.Replace("\n", " ").Replace("\\n", " ") : item.Texto), assemblyPath, item.Comando.FullName);
            data.ToolTip = item.Tooltip;
            data.LongDescription = item.Descripcion;
            data.LargeImage = large;
            data.Image = small;
            return data;
        }

        // ¿Este elemento lleva botones que sí se pueden ejecutar? (los que conviven con el corte)
        private static bool RegisterIfReleased(string id, IEnumerable<CommandItem> items)
        {
            // Only the top-level id is consulted. A false result tells AddPanel to dim the
            // control, and nothing from items is registered.
            if (!EnLanzamiento.Contains(id))
            {
                return false;
            }

            foreach (var item in items)
            {
                // Stores the full type name, the same string given to PushButtonData, so a name
                // can be compared with the class the ribbon launches. HashSet.Add ignores
                // duplicates, so a command type reached through two released buttons is stored
                // once.
                ComandosDisponibles.Add(item.Comando.FullName);
            }

            return true;
        }

        // Corte comercial: los comandos no incluidos siguen en la cinta pero atenuados.

        private static void DisableItem(RibbonItem ribbonItem)
        {
            // Null arrives when a cast in AddPanel yields no control; the caller then has nothing
            // to dim.
            if (ribbonItem == null) return;
            // Dimming a pulldown or split disables the whole group; its child buttons are not
            // touched one by one.
            ribbonItem.Enabled = false;
            // The existing tooltip is kept after the prefix, so the user still sees what the tool
            // does.
            ribbonItem.ToolTip = "[Enc. Solicitar en LANZAMIENTO] " + ribbonItem.ToolTip;
            ribbonItem.LongDescription = "Aún no está en la versión comercial.";
        }

        // Inventario de botones para refrescar sus iconos al cambiar el tema.

        private static void TrackButton(RibbonItem ribbonItem)
        {
            // PulldownButton and SplitButton derive from RibbonButton in the host API, so group
            // buttons pass this test too. Items of other kinds are ignored and never get theme
            // updates.
            if (ribbonItem is RibbonButton ribbonButton)
            {
                Botones.Add(ribbonButton);
            }
        }

        /// <summary>
        /// Indica si Revit usa su tema claro.
        /// </summary>
        private static bool IsLightTheme()
        {
            // Any exception from the theme query is treated as the dark theme, so icon lookup
            // always gets a definite answer.
            try
            {
                return UIThemeManager.CurrentTheme == UITheme.Light;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Resuelve las imágenes del botón para el tema vigente. Si la paleta no tiene
        /// iconos para el id, usa los iconos propios del botón.
        /// </summary>
        private static (BitmapSource, BitmapSource) ResolveIcons(string id, string icono32, string icono16)
        {
            // The theme is read once per call, so the large and small image always come from the
            // same palette variant.
            var isLight = IsLightTheme();
            string largeText;
            string smallText;
            BitmapSource largeImage;
            BitmapSource smallImage;
            // GetGlyphColors is called twice, once to test HasValue and once to unpack the pair.
            // Both calls use the same id and theme, so they are expected to agree.
            if (!global::App.Icons.GlyphPalette.GetGlyphColors(id, !isLight).HasValue)
            {
                // Without a palette entry, the item's own icon files, shipped beside the assembly,
                // are loaded.
                return (BitmapSourceFromFile(icono32), BitmapSourceFromFile(icono16));
            }
            else
            {
                (largeText, smallText) = global::App.Icons.GlyphPalette.GetGlyphColors(id, !isLight).GetValueOrDefault();
            }
            // Decoding errors are not caught here. A failure propagates through BuildButtonData or
            // AddPanel up to the catch in OnStartup.
            largeImage = BitmapSourceFromBase64(largeText);
            smallImage = BitmapSourceFromBase64(smallText);
            return (largeImage, smallImage);
        }

        /// <summary>
        /// Runs on every theme notification from the host, but acts only on UI theme changes. Other
        /// ThemeType values are ignored.
        /// </summary>
        private static void OnThemeChanged(object sender, ThemeChangedEventArgs args)
        {
            if (args.ThemeChangedType != ThemeType.UITheme)
            {
                return;
            }

            var isLight = IsLightTheme();
            foreach (var button in Botones)
            {
                // Name is the Id that BuildButtonData or the pulldown data gave the control, so
                // the palette key matches the one used at startup.
                var name = button.Name;
                // Buttons whose id has no palette entry keep the images they already have, so
                // their fallback icons never change with the theme.
                if (global::App.Icons.GlyphPalette.GetGlyphColors(name, !isLight).HasValue)
                {
                    var (largeText, smallText) = global::App.Icons.GlyphPalette.GetGlyphColors(name, !isLight).GetValueOrDefault();
                    // A decode failure here is swallowed so one bad icon cannot stop the loop.
                    // That button keeps its previous large image and may keep its old small image
                    // as well, if the failure came on the second decode.
                    try
                    {
                        button.LargeImage = BitmapSourceFromBase64(largeText);
                        button.Image = BitmapSourceFromBase64(smallText);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Creates one panel and adds items in order, dispatching on their record type. Anything
        /// that is not one of the four records is skipped without notice. Every ribbon control is
        /// added first, then tracked for theme updates, then checked for release and dimmed if
        /// needed. Release can only be judged after the control exists, because dimming acts on the
        /// created RibbonItem.
        /// </summary>
        private static void AddPanel(UIControlledApplication application, string panelName, IEnumerable<object> items, string assemblyPath)
        {
            // Panel names must be unique within the tab. The host raises an exception for a
            // duplicate, which would end the whole OnStartup.
            var ribbonPanel = application.CreateRibbonPanel("MelteLor", panelName);
            foreach (var item in items)
            {
                if (item is CommandItem command)
                {
                    // A standalone button is tracked and checked under its own id, so it can be
                    // released independently of any group.
                    var pushButton = ribbonPanel.AddItem(BuildButtonData(command, assemblyPath));
                    TrackButton(pushButton);
                    // Each standalone command is wrapped in a one-element array, so only its own
                    // type name is registered.
                    if (!RegisterIfReleased(command.Id, new[] { command }))
                    {
                        DisableItem(pushButton);
                    }
                    continue;
                }

                if (item is PulldownItem pulldown)
                {
                    // The drop-down's own icons are resolved through the same
                    // palette-then-fallback rule as push buttons.
                    var (largeImage, smallImage) = ResolveIcons(pulldown.Id, pulldown.Icono32, pulldown.Icono16);
                    var data = new PulldownButtonData(pulldown.Id, pulldown.Texto);
                    data.ToolTip = pulldown.Tooltip;
                    data.LongDescription = pulldown.Descripcion;
                    data.LargeImage = largeImage;
                    data.Image = smallImage;
                    // If the host returns something other than a PulldownButton, the item is
                    // skipped. In that case its children are never added, tracked or registered.
                    var pulldownButton = ribbonPanel.AddItem(data) as PulldownButton;
                    if (pulldownButton == null)
                    {
                        continue;
                    }

                    TrackButton(pulldownButton);
                    foreach (var child in pulldown.Items)
                    {
                        // Children are added to the pulldown, not the panel, and each gets a
                        // single-line label. They are tracked so they also follow theme changes.
                        TrackButton(pulldownButton.AddPushButton(BuildButtonData(child, assemblyPath, true)));
                    }
                    // One check covers all children. For "meltelor.planoencof" this registers all
                    // eight formwork commands at once; for "meltelor.planoacero" it registers none
                    // and dims the drop-down.
                    if (!RegisterIfReleased(pulldown.Id, (IEnumerable<CommandItem>)pulldown.Items))
                    {
                        DisableItem(pulldownButton);
                    }
                    continue;
                }

                if (item is SplitItem split)
                {
                    // SplitButtonData gets only an id and text, so the split face shows the first
                    // child's icon and label rather than images of its own.
                    var splitButton = ribbonPanel.AddItem(new SplitButtonData(split.Id, split.Texto)) as SplitButton;
                    if (splitButton == null)
                    {
                        continue;
                    }

                    // Keeps the face on the first child instead of the last one used, so the first
                    // item, whose label keeps its line break, is always the visible action.
                    splitButton.IsSynchronizedWithCurrentItem = false;
                    for (int i = 0; i < split.Items.Length; i++)
                    {
                        // i > 0 flattens labels of every child except the first. With the Terreno
                        // split, "Crear\nterreno" keeps two lines on the face, while
                        // "Crear\nsuperficie" in the drop-down list becomes "Crear superficie".
                        // The split button itself is not tracked, only its children.
                        TrackButton(splitButton.AddPushButton(BuildButtonData(split.Items[i], assemblyPath, i > 0)));
                    }
                    if (!RegisterIfReleased(split.Id, (IEnumerable<CommandItem>)split.Items))
                    {
                        DisableItem(splitButton);
                    }
                    continue;
                }

                if (item is StackedItem stack)
                {
                    // All stacked children are built with single-line labels, because a stacked
                    // row has room for one line.
                    var array = stack.Items.Select((Func<CommandItem, RibbonItemData>)((CommandItem child) => BuildButtonData(child, assemblyPath, true))).ToArray();
                    // The host API offers separate overloads for two and three stacked items, so
                    // the length picks the overload. Any other count falls to the three-item
                    // branch.
                    var list = ((array.Length == 2) ? ribbonPanel.AddStackedItems(array[0], array[1]) : ribbonPanel.AddStackedItems(array[0], array[1], array[2]));
                    for (int i = 0; i < list.Count; i++)
                    {
                        TrackButton(list[i]);
                        // The returned list is in the same order as stack.Items, which lets index
                        // i pair each control with its CommandItem for an individual release
                        // check. In the Topografía stack, "meltelor.terreno.ubicacion" and
                        // "meltelor.ubicacion.sombras" are both absent from EnLanzamiento, so both
                        // rows are dimmed.
                        if (!RegisterIfReleased(stack.Items[i].Id, new[] { stack.Items[i] }))
                        {
                            DisableItem(list[i]);
                        }
                    }
                }
            }
        }

        /// <summary>Loads an icon file given relative to this assembly's folder.</summary>
        private static BitmapSource BitmapSourceFromFile(string relativePath)
        {
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, relativePath);
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.UriSource = new Uri(path);
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException when the text is not valid Base64.
        /// Callers either let that propagate (startup) or swallow it (theme change).
        /// </summary>
        public static BitmapSource BitmapSourceFromBase64(string base64)
        {
            using MemoryStream streamSource = new MemoryStream(Convert.FromBase64String(base64));
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad forces the whole image to be decoded inside EndInit. This is required because
            // the using declaration disposes the MemoryStream when the method returns; a lazy load
            // would read from a closed stream.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            // Keeps the pixel format stored in the image data instead of letting WPF convert it.
            bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            bitmapImage.StreamSource = streamSource;
            bitmapImage.EndInit();
            // Freezing makes the bitmap immutable, so the host can use it from other threads and
            // the ribbon cannot change it after it is assigned.
            bitmapImage.Freeze();
            return bitmapImage;
        }

        /// <summary>
        /// The order here matters. The tab must exist before any panel, panels are built top to
        /// bottom, and the theme handler is attached only after Botones is filled. Any exception in
        /// the try block aborts the remaining steps. Panels already created stay on the ribbon.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Path of this assembly, passed to every button. Every Comando type must therefore
                // be defined in this same assembly for the host to find it.
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;

                try
                {
                    // The host throws its own ArgumentException when a tab of that name already
                    // exists. That case is accepted, so panels are then added to the existing tab.
                    application.CreateRibbonTab(TabName);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // La pestaña ya existe; la reutilizamos.
                }

                // The first entry is a standalone button whose id is released. The next three are
                // pulldowns, of which "meltelor.rebar" and "meltelor.planoencof" are released and
                // "meltelor.planoacero" is dimmed.
                AddPanel(application, "Acero y Estructuras", new object[]
                {
                    new CommandItem("meltelor.importar.etabs", "Importar\nETABS", "Importar ETABS",
                        "Importa al proyecto las columnas, vigas y muros de concreto desde un archivo ETABS (.e2k).",
                        typeof(Etabs.ImportarEtabsCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                    new PulldownItem("meltelor.rebar", "Acero", "Armado de acero",
                        "Genera la armadura de columnas, zapatas, muros, vigas, losas y escaleras.",
                        "Icons/Rentedor_Rebar_32.png", "Icons/Rentedor_Rebar_16.png", Acero),
                    new PulldownItem("meltelor.planoacero", "Planos de\nacero", "Planos de acero",
                        "Crea las láminas, cuadros y vistas de la documentación de estructuras.",
                        "Icons/Rentedor_32.png", "Icons/Rentedor_16.png", HerrPlanosAcero),
                    new PulldownItem("meltelor.planoencof", "Encofrado", "Encofrado",
                        "Genera el encofrado de los elementos de concreto.",
                        "Icons/Rentedor_Rebar_32.png", "Icons/Rentedor_Rebar_16.png", HerrEncofrado),
                }, assemblyLocation);

                // The split lists ten documentation commands defined inline rather than in a
                // static table. "meltelor.docs.arquitectura" is not released, so the split and all
                // ten are dimmed. The stack uses all three entries of HerrCuadrosArq, matching the
                // three-item overload.
                AddPanel(application, "Arquitectura", new object[]
                {
                    new PulldownItem("meltelor.acabados", "Acabados", "Acabados",
                        "Crea los ambientes y las tablas de acabados, muros de ladrillo y enchapes.",
                        "Icons/Rentedor_32.png", "Icons/Rentedor_16.png", HerrAcabados),
                    new SplitItem("meltelor.docs.arquitectura", "Elevaciones", new CommandItem[]
                    {
                        new CommandItem("meltelor.doc.juegoplanos", "Juego de\nplanos", "Juego de planos",
                            "Crea el juego de planos de arquitectura del proyecto.",
                            typeof(Documentacion.JuegoPlanosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.elevaciones", "Elevaciones", "Elevaciones",
                            "Crea las elevaciones del edificio y las coloca en láminas.",
                            typeof(Documentacion.ElevacionesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.cortes", "Cortes", "Cortes",
                            "Crea los cortes del edificio y los coloca en láminas.",
                            typeof(Documentacion.CortesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.rotuloscortes", "Rótulos de\ncortes", "Rótulos de cortes",
                            "Rotula las vistas de cortes y elevaciones.",
                            typeof(Documentacion.RotulosCortesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.plantasarq", "Plantas de\narquitectura", "Plantas de arquitectura",
                            "Crea las plantas de arquitectura de cada nivel y las coloca en láminas.",
                            typeof(Documentacion.PlantasArquitecturaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.plantaacabados", "Planta de\nacabados", "Planta de acabados",
                            "Crea la planta de acabados con los pisos y techos de cada ambiente.",
                            typeof(Documentacion.PlantaAcabadosCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.carpinteria", "Láminas de\ncarpintería", "Láminas de carpintería",
                            "Crea las láminas de carpintería con las puertas y ventanas del modelo.",
                            typeof(Documentacion.LaminasCarpinteriaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.planoclave", "Plano\nclave", "Plano clave",
                            "Crea el plano clave del proyecto.",
                            typeof(Documentacion.PlanoClaveCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.memoriadesc", "Memoria\ndescriptiva", "Memoria descriptiva",
                            "Crea la memoria descriptiva del proyecto a partir del modelo.",
                            typeof(Documentacion.MemoriaDescriptivaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                        new CommandItem("meltelor.doc.desarrollo", "Desarrollo de\nambientes", "Desarrollo de ambientes",
                            "Crea las vistas de desarrollo de los ambientes seleccionados.",
                            typeof(Documentacion.DesarrolloAmbientesCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                    }),
                    new StackedItem(HerrCuadrosArq),
                }, assemblyLocation);

                // Neither pulldown nor the interference button is in EnLanzamiento, so this whole
                // panel is built dimmed.
                AddPanel(application, "Instalaciones", new object[]
                {
                    new PulldownItem("meltelor.sanit", "Instalaciones\nSanitarias", "Instalaciones sanitarias",
                        "Prepara, construye, calcula y documenta la red sanitaria.",
                        "Icons/Rentedor_32.png", "Icons/Rentedor_16.png", Sanitarias),
                    new PulldownItem("meltelor.elect", "Instalaciones\nEléctricas", "Instalaciones eléctricas",
                        "Compara salidas, asigna circuitos y documenta las instalaciones eléctricas.",
                        "Icons/Rentedor_32.png", "Icons/Rentedor_16.png", HerrElectricas),
                    new CommandItem("meltelor.interferencias", "Interferencias", "Interferencias",
                        "Detecta las interferencias entre los elementos del modelo.",
                        typeof(General.InterferenciasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                }, assemblyLocation);

                // FindItem picks entries by id, so the split, the standalone button and the
                // two-item stack each reuse records from HerrTopografia. Only the standalone
                // volumetry button is enabled.
                AddPanel(application, "Topografía", new object[]
                {
                    new SplitItem("meltelor.terreno", "Terreno", new CommandItem[]
                    {
                        FindItem(HerrTopografia, "meltelor.terreno.mapa"),
                        FindItem(HerrTopografia, "meltelor.terreno.puntos"),
                    }),
                    FindItem(HerrTopografia, "meltelor.ubicacion.entornovolumetria"),
                    new StackedItem(new CommandItem[]
                    {
                        FindItem(HerrTopografia, "meltelor.terreno.ubicacion"),
                        FindItem(HerrTopografia, "meltelor.ubicacion.sombras"),
                    }),
                }, assemblyLocation);

                // The split's array order makes HerrMetrados[3] the face. Release comes from
                // "meltelor.hrr.mtr", which registers all three referenced commands.
                // Productividad[0] is released by its own id "meltelor.unirgeometria".
                AddPanel(application, "Administración de proyectos", new object[]
                {
                    new SplitItem("meltelor.hrr.mtr", "Metrados", new CommandItem[] { HerrMetrados[3], HerrMetrados[0], HerrMetrados[2] }),
                    Productividad[0],
                    new PulldownItem("meltelor.hrr.val", "Valorización", "Valorización",
                        "Prepara el presupuesto, marca el avance y exporta la valorización.",
                        "Icons/Rentedor_32.png", "Icons/Rentedor_16.png", HerrValorizacion),
                }, assemblyLocation);

                // Mixes a split, two standalone buttons and a three-item stack. None of their ids
                // is released, so every control in this panel is dimmed.
                AddPanel(application, "Gestión Documentación", new object[]
                {
                    new SplitItem("meltelor.carpetas", "Planos\ndel lote", new CommandItem[] { HerrDocumentacion[0], HerrDocumentacion[2] }),
                    new CommandItem("meltelor.doc.exportar", "Exportar\nláminas", "Exportar láminas",
                        "Exporta las láminas del proyecto.",
                        typeof(Documentacion.ExportarLaminasCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                    new StackedItem(new CommandItem[] { Productividad[1], Productividad[2], HerrDocumentacion[1] }),
                    new CommandItem("meltelor.auditoria", "Auditoría\ndel modelo", "Auditoría del modelo",
                        "Revisa el modelo y muestra sus incidencias.",
                        typeof(General.AuditoriaModeloCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                }, assemblyLocation);

                // The with expression copies the record with a new label but keeps Id, so the copy
                // still matches "meltelor.ia.familia" in EnLanzamiento and keeps its palette key.
                // The pulldown "meltelor.ia.tareas" is not released, while the account button is.
                AddPanel(application, "Territorio IA", new object[]
                {
                    FindItem(HerrIaTareas, "meltelor.ia.familia") with { Texto = "Familia\nIA" },
                    new PulldownItem("meltelor.ia.tareas", "Herramientas", "Herramientas IA",
                        "Extrae planos de PDF y crea elementos y detalles a partir de croquis con IA.",
                        "Icons/Rentedor_32.png", "Icons/Rentedor_16.png", new CommandItem[]
                        {
                            FindItem(HerrIaTareas, "meltelor.ia.plano"),
                            FindItem(HerrIaTareas, "meltelor.ia.croquis"),
                            FindItem(HerrIaTareas, "meltelor.ia.detalle"),
                        }),
                    FindItem(HerrIaTareas, "meltelor.ia.cuenta"),
                }, assemblyLocation);

                // Only "meltelor.recorrido" is released here; the rendering button is shown
                // dimmed.
                AddPanel(application, "Presentación", new object[]
                {
                    new CommandItem("meltelor.recorrido", "Recorrido\nvirtual", "Lanza y graba el recorrido virtual",
                        "Abre el walkthrough exportado en una ventana propia y ofrece grabar un vídeo del recorrido, con o sin sonido.",
                        typeof(Visor.RecorridoCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                    new CommandItem("meltelor.render.presentacion", "Presentación\nrealista", "Presentación realista",
                        "Renderiza la vista con MelteLor Render Web y aplica un render local rápido (sin nube) mientras tanto.",
                        typeof(Render.PresentacionRealistaCommand), "Icons/Rentedor_32.png", "Icons/Rentedor_16.png"),
                }, assemblyLocation);

                // Eventos
                application.ThemeChanged += OnThemeChanged;
                // These services are started only after every panel has been built, so an
                // exception while building panels leaves them unstarted. OnShutdown stops or
                // notifies the same services.
                global::App.Icons.BridgeServer.EnsureInstance();
                global::App.Icons.LicenseGate.Initialize(application);
                global::Geometry.UpdateChecker.Register(application);
                global::Geometry.UsageTracker.OnStartup(application);
                // Succeeded is returned only when every panel and service call above completed
                // without an exception.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. Returning Failed tells the host that
                // startup did not complete, although panels built before the error remain in the
                // ribbon.
                TaskDialog.Show("MelteLor", "Error al iniciar MelteLor: " + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The handler is detached first, so no theme event can reach Botones while the services
        /// below shut down.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            application.ThemeChanged -= OnThemeChanged;
            global::App.Icons.BridgeServer.Stop();
            global::Geometry.UsageTracker.OnShutdown();
            // Called as the last step, after the other services have been stopped.
            global::Geometry.UpdateChecker.CheckForUpdates();
            return Result.Succeeded;
        }
    }
}
