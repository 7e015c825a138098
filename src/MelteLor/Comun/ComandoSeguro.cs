/*
 * Wraps every external command so its outcome is tracked and errors reach the user as readable
 * dialogs. Execute counts the run, starts session and usage tracking, calls the subclass's
 * Ejecutar and maps its result or exception to a mode and error text, showing a notice or an error
 * dialog, then always closes the panel and tracking in finally. Registro appends error entries to
 * a size-capped local log whose path the error dialog shows. Docx accumulates body markup through
 * chainable calls and zips it into a document file on Guardar.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelteLor.Comun
{
    /// <summary>
    /// Envoltura de comandos: traduce TODA excepción en un TaskDialog legible y,
    /// además, guarda un registro diagnóstico reciente. Así un error en cualquier
    /// comando del plugin no escapa como ventana fea de Revit y siempre deja
    /// evidencia para diagnosticar fuera de línea.
    /// </summary>
    [SuppressMessage("Design", "CA1031:No capturar tipos de excepción generales", Justification = "Requisito: ningún comando debe escapar como ventana de error fea ni dejar al usuario sin información; se traduce a cuadro legible y se registra")]
    public abstract class ComandoSeguro : IExternalCommand
    {
        /// <summary>
        /// Subclasses put the command body here; returning Cancelled or Failed with a message shows
        /// a notice, while thrown exceptions go through the handlers in Execute.
        /// </summary>
        protected abstract Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements);

        /// <summary>Número de corrida del plugin desde que se abrió Revit.</summary>
        internal static int Corrida { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The counter is static and only grows, once per Execute call.
            Corrida++;
            Geometry.ViewPruner.BeginSession(commandData?.Application);
            var despacho = Geometry.UsageTracker.BeginCommand(GetType().Name, commandData?.Application);
            // modo starts at the XQ() text, which also stands for any result other than success or
            // cancellation.
            string modo = Resources.Messages.XQ(), error = Resources.Messages.bu();
            try
            {
                var resultado = Ejecutar(commandData, ref message, elements);
                // Succeeded maps to aSn(), Cancelled to aSN() when UsageTracker.FueBloqueo is set
                // and to aSm() otherwise, and any other result to XQ().
                modo = resultado == Result.Succeeded ? Resources.Messages.aSn() : resultado == Result.Cancelled ? (Geometry.UsageTracker.FueBloqueo ? Resources.Messages.aSN() : Resources.Messages.aSm()) : Resources.Messages.XQ();
                // Only those two modes get an error text resolved from the returned message.
                if (modo == Resources.Messages.XQ() || modo == Resources.Messages.aSm()) error = Geometry.UsageTracker.ResolveMessage(message);
                // In test mode Failed and Cancelled are returned unchanged with their message, and
                // nothing is shown.
                if (resultado == Result.Succeeded || ModoPrueba.Activo) return resultado; // modo prueba: ninguna ventana, jamás
                if (!string.IsNullOrWhiteSpace(message)) // operación controlada (p.ej. selección cancelada): aviso amigable, sin traceback
                {
                    // Cierra el panel de avance antes de mostrar el aviso
                    if (despacho != null) despacho.Reloj.Stop();
                    // The panel is closed before the modal notice, which would otherwise open
                    // while the panel still keeps Revit disabled.
                    Avance.Cerrar();
                    MostrarAviso(message, resultado == Result.Failed);
                }
                // Every non-success result reaches Revit as Cancelled with the message cleared, so
                // Revit gets no failure or message of its own to display.
                message = Resources.Messages.bu();
                return Result.Cancelled;
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.OperationCanceledException || ex is OperationCanceledException)
            {
                // Cancellation from Revit or from Avance.Paso is caught before the general handler
                // and ends quietly as Cancelled with the aSm() mode, even in test mode.
                modo = Resources.Messages.aSm();
                return Result.Cancelled;
            }
            catch (Exception ex) when (!ModoPrueba.Activo)
            {
                // Reached only outside test mode; there the exception propagates to the caller
                // after the finally block. The panel is closed before the dialog for the same
                // reason as the notice.
                if (despacho != null) despacho.Reloj.Stop();
                Avance.Cerrar();
                var comando = NombreAmigable(GetType().Name);
                // error keeps the reason from RegistroUso.MotivoDe, while the log and dialog
                // receive the full exception.
                error = RegistroUso.MotivoDe(ex);
                // The returned path becomes the dialog footer only when it is non-empty.
                string archivo = Registro.Error(comando, ex, commandData?.Application);
                MostrarError(comando, ex, archivo);
                message = Resources.Messages.bu();
                return Result.Failed;
            }
            finally { Avance.Cerrar(); Geometry.ViewPruner.EndSession(commandData?.Application); Geometry.UsageTracker.EndCommand(despacho, modo, error); }
        }

        // Nombre interno de clase → texto legible para el mensaje del usuario
        internal static string NombreAmigable(string clase)
        {
            // A name ending in the aSO() text loses its last seven characters before spacing.
            if (clase.EndsWith(Resources.Messages.aSO(), StringComparison.Ordinal)) clase = clase.Substring(0, clase.Length - 7);
            var sb = new StringBuilder();
            for (int i = 0; i < clase.Length; i++)
            {
                char c = clase[i];
                // A space and a lower-case letter go before each capital that follows a
                // non-capital, so ExportarVista becomes Exportar vista, and VistaPDF becomes Vista
                // pDF.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(clase[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(c));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows a short message up front, the exception type, message and stack trace when
        /// expanded, and the log path in the footer; the command link copies a full report.
        /// </summary>
        [SuppressMessage("Correctness", "CA1031:No capturar tipos de excepción generales", Justification = "Robustez: un fallo al mostrar la ventana de error o copiar al portapapeles no debe tumbar nada")]
        private static void MostrarError(string comando, Exception ex, string archivo)
        {
            try
            {
                var td = new TaskDialog(Resources.Messages.u());
                td.MainInstruction = Resources.Messages.aAc() + comando + Resources.Messages.aSo();
                td.MainContent = Resources.Messages.aSP() + Recortar(ex.Message);
                td.ExpandedContent = ex.GetType().Name + Resources.Messages.gH() + ex.Message + Resources.Messages.bV() + ex.StackTrace;
                td.FooterText = string.IsNullOrEmpty(archivo) ? Resources.Messages.bu() : Resources.Messages.aSp() + archivo;
                td.CommonButtons = TaskDialogCommonButtons.Close;
                td.DefaultButton = TaskDialogResult.Close;
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Resources.Messages.aSQ());
                if (td.Show() == TaskDialogResult.CommandLink1)
                {
                    // Passing null for app leaves the Revit version and language out of the copied
                    // text; clipboard failures are ignored.
                    try { Clipboard.SetText(Registro.Texto(comando, ex, null)); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// bloqueo is true for a Failed result and picks the aSR() heading and aSr() footer; the
        /// message is cut to 2000 characters.
        /// </summary>
        [SuppressMessage("Correctness", "CA1031:No capturar tipos de excepción generales", Justification = "Robustez: un fallo al mostrar el aviso no debe tumbar nada")]
        private static void MostrarAviso(string mensaje, bool bloqueo)
        {
            try
            {
                new TaskDialog(Resources.Messages.u()) { MainInstruction = bloqueo ? Resources.Messages.aSR() : Resources.Messages.aSq(), MainContent = Recortar(mensaje, 2000), FooterText = bloqueo ? Resources.Messages.aSr() : Resources.Messages.bu(), CommonButtons = TaskDialogCommonButtons.Close, DefaultButton = TaskDialogResult.Close }.Show();
            }
            catch { }
        }

        private static string Recortar(string s, int max = 300)
        {
            // Null, empty or whitespace text becomes the aSS() text; longer text is cut to max and
            // ends with Hl(), so 450 characters at the default 300 keep the first 300.
            if (string.IsNullOrWhiteSpace(s)) return Resources.Messages.aSS();
            return s.Length > max ? s.Substring(0, max) + Resources.Messages.Hl() : s;
        }
    }

    /// <summary>Registro diagnóstico del add-in en la carpeta local de la aplicación. Lo más reciente queda al final; al pasar del tope se guarda el anterior aparte y se empieza de nuevo.</summary>
    [SuppressMessage("Design", "CA1031:No capturar tipos de excepción generales", Justification = "El registro nunca tumba al comando que lo invoca: cualquier fallo de E/S se ignora")]
    public static class Registro
    {
        /// <summary>
        /// Rotation threshold of 1 MiB, 1,048,576 bytes.
        /// </summary>
        private const long Tope = 1024 * 1024;
        public static string Carpeta => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.u(), Resources.Messages.aFR());
        /// <summary>
        /// Three version parts, major.minor.build, or the nw() text when the version is missing.
        /// </summary>
        public static string Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? Resources.Messages.nw();

        /// <summary>Escribe la entrada y devuelve la ruta del archivo (o cadena vacía si algo falló — nunca lanza).</summary>
        public static string Error(string comando, Exception ex, [SuppressMessage("Design", "CA1062:Validar argumentos de métodos públicos", Justification = "app se acepta null de forma intencional; se protege con try/catch en el método")] UIApplication app)
        {
            try
            {
                // Creating a folder that already exists is harmless, so this runs before every
                // write.
                Directory.CreateDirectory(Carpeta);
                string ruta = System.IO.Path.Combine(Carpeta, Resources.Messages.aSs());
                var info = new FileInfo(ruta);
                // The size is checked before appending, so the log can exceed Tope by one entry
                // before it rotates.
                if (info.Exists && info.Length > Tope)
                {
                    string vieja = System.IO.Path.Combine(Carpeta, Resources.Messages.aST());
                    // Only one older file is kept; if deleting or moving fails, the entry is
                    // appended to the oversized file anyway.
                    try { File.Delete(vieja); File.Move(ruta, vieja); } catch { }
                }
                // Each entry ends with a line of 80 dashes so entries stay apart in the shared
                // file.
                File.AppendAllText(ruta, Texto(comando, ex, app) + Environment.NewLine + new string('-', 80) + Environment.NewLine, Encoding.UTF8);
                return ruta;
            }
            catch { return Resources.Messages.bu(); }
        }

        public static string Texto(string comando, Exception ex, [SuppressMessage("Design", "CA1062:Validar argumentos de métodos públicos", Justification = "app se acepta null porque el método documenta 'si Revit está disponible'; se guarda el acceso en try/catch más abajo")] UIApplication app)
        {
            var sb = new StringBuilder();
            // Header line: local time in the XH() format and the add-in version, plus Revit's
            // version number and language when app is usable.
            sb.Append(DateTime.Now.ToString(Resources.Messages.XH())).Append(Resources.Messages.aSt()).Append(Version);
            try { if (app != null) sb.Append(Resources.Messages.aSU()).Append(app.Application.VersionNumber).Append(' ').Append(app.Application.Language); }
            catch { }
            sb.AppendLine().Append(Resources.Messages.aSu()).AppendLine(comando);
            // Walks the InnerException chain from the outermost exception inward, writing full
            // type name, message and stack trace for each.
            for (Exception e = ex; e != null; e = e.InnerException)
                sb.Append(e.GetType().FullName).Append(Resources.Messages.gH()).AppendLine(e.Message).AppendLine(e.StackTrace);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Generador mínimo de .docx sin dependencias externas (OPC es un zip + XML).
    /// Sirve para informes de gestión imprimibles. El texto se escapa a XML.
    /// </summary>
    [SuppressMessage("Design", "CA1822:Marcar los miembros como estáticos", Justification = "Generador de informes con estado interno de acumulación de contenido; las instancias se usan como acumuladores encadenables, no son funciones puras")]
    [SuppressMessage("Performance", "CA1822:Marcar los miembros como estáticos", Justification = "Mismo motivo: generador con estado interno de acumulación de contenido")]
    public sealed class Docx
    {
        /// <summary>
        /// Body markup built up by the chainable methods in call order; Guardar only reads it, so
        /// it can run more than once.
        /// </summary>
        private readonly StringBuilder _cuerpo = new StringBuilder();

        /// <summary>
        /// SecurityElement.Escape replaces the five XML special characters; null input becomes the
        /// bu() text first.
        /// </summary>
        private static string Esc(string s) => System.Security.SecurityElement.Escape(s ?? Resources.Messages.bu()) ?? Resources.Messages.bu();

        private static string Par(string texto, bool negrita = false, bool cursiva = false, int? tam = null, string color = null)
        {
            var props = new StringBuilder();
            if (negrita) props.Append(Resources.Messages.aSV());
            if (cursiva) props.Append(Resources.Messages.aSv());
            if (color != null) props.Append(Resources.Messages.aSW()+color+Resources.Messages.aSw());
            if (tam != null) props.Append(string.Format(Resources.Messages.aSX(), tam, tam));
            var runs = new StringBuilder();
            // Each '\n' starts a new text run with the aSx() break markup between, so "a\nb" gives
            // two runs.
            var partes = (texto ?? Resources.Messages.bu()).Split('\n');
            for (int i = 0; i < partes.Length; i++)
            {
                if (i > 0) runs.Append(Resources.Messages.aSx()); // salto de línea
                runs.Append(Resources.Messages.aSY()+Esc(partes[i])+Resources.Messages.aSy());
            }
            string rPr = props.Length > 0 ? Resources.Messages.aSz()+props+Resources.Messages.asA() : Resources.Messages.bu();
            return string.Format(Resources.Messages.aSZ(), rPr, runs);
        }

        public Docx Titulo(string texto) { _cuerpo.Append(Resources.Messages.asa()+Par(texto, negrita: false, tam: null, color: null)+Resources.Messages.asB()); return this; }
        /// <summary>
        /// The level is clamped to 1..3, so 0 gives 1 and 5 gives 3.
        /// </summary>
        public Docx Subtitulo(string texto, int nivel = 1) { _cuerpo.Append(string.Format(Resources.Messages.asb(), Math.Min(Math.Max(nivel, 1), 3), Par(texto))); return this; }
        public Docx Parrafo(string texto, bool cursiva = false) { _cuerpo.Append(Resources.Messages.asC()+Par(texto, cursiva: cursiva)+Resources.Messages.asB()); return this; }
        /// <summary>
        /// Label and value are two runs in one paragraph, the label bold with gH() appended.
        /// </summary>
        public Docx Dato(string etiqueta, string valor) { _cuerpo.Append(Resources.Messages.asC()+Par(etiqueta + Resources.Messages.gH(), negrita: true)+Par(valor)+Resources.Messages.asB()); return this; }
        public Docx Vineta(string texto) { _cuerpo.Append(Resources.Messages.asc() + Par(Resources.Messages.asD()+texto) + Resources.Messages.asB()); return this; }
        public Docx Nota(string texto) { _cuerpo.Append(Resources.Messages.asC() + Par(texto, cursiva: true, tam: 18, color: Resources.Messages.asd()) + Resources.Messages.asB()); return this; }

        /// <summary>Tabla simple con encabezado resaltado. Celdas tratadas como texto.</summary>
        public Docx Tabla(System.Collections.Generic.IReadOnlyList<string> encabezado, System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<string>> filas, bool ultimaEsTotal = false)
        {
            // Rows are copied into a list first so the last one can be picked out as the total
            // row.
            var lista = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<string>>(filas);
            var lados = new[] { Resources.Messages.ase(), Resources.Messages.asF(), Resources.Messages.asf(), Resources.Messages.asG(), Resources.Messages.asg(), Resources.Messages.asH() };
            var borde = Resources.Messages.asE() + string.Concat(lados.Select(l => Resources.Messages.bVd() + l + Resources.Messages.bVE())) + Resources.Messages.ash();
            var sb = new StringBuilder(Resources.Messages.asI()+borde+Resources.Messages.asi());
            void Fila(System.Collections.Generic.IReadOnlyList<string> celdas, bool enc, bool total)
            {
                sb.Append(enc ? Resources.Messages.asR() : Resources.Messages.asq());
                foreach (var c in celdas)
                {
                    // Header cells are never treated as numbers; numeric data cells get the extra
                    // ast() markup.
                    bool num = !enc && EsNumero(c);
                    sb.Append(Resources.Messages.asr() + (enc ? Resources.Messages.asS() : Resources.Messages.bu()) + Resources.Messages.ass());
                    // Text is bold in the header and in the total row; every cell uses size 19.
                    sb.Append(Resources.Messages.asT() + (num ? Resources.Messages.ast() : Resources.Messages.bu()) + Resources.Messages.asU() + Par(c, negrita: enc || total, tam: 19, color: null) + Resources.Messages.asu());
                }
                sb.Append(Resources.Messages.asV());
            }
            Fila(encabezado, true, false);
            // Each row writes as many cells as it holds, with no check against the header count.
            for (int i = 0; i < lista.Count; i++) Fila(lista[i], false, ultimaEsTotal && i == lista.Count - 1);
            sb.Append(Resources.Messages.asJ());
            _cuerpo.Append(sb);
            return this;
        }

        private static bool EsNumero(string c)
        {
            // Several texts are stripped first; what is left must be non-empty and parse as an
            // invariant-culture float, which allows sign, decimal point and exponent, so 12.5
            // passes and abc fails.
            string t = (c ?? Resources.Messages.bu()).Replace(Resources.Messages.asj(), Resources.Messages.bu()).Replace(Resources.Messages.aol(), Resources.Messages.bu()).Replace(Resources.Messages.yo(), Resources.Messages.bu()).Replace(Resources.Messages.Ji(), Resources.Messages.bu()).Replace(Resources.Messages.bv(), Resources.Messages.bu()).Trim();
            return t.Length > 0 && double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
        }

        /// <summary>Guarda el .docx en la ruta indicada (sobrescribe).</summary>
        public void Guardar(string ruta)
        {
            string ct = Resources.Messages.asK();
            string doc = Resources.Messages.ask()+string.Format(Resources.Messages.asL(), Resources.Messages.asl(), _cuerpo)+Resources.Messages.asM();
            // Se escribe primero en un archivo temporal junto al destino y se copia al final.
            string temporal = ruta + Resources.Messages.Xe();
            // The temporary file sits next to the target at ruta plus Xe(); FileMode.Create
            // overwrites a leftover one.
            using (var fs = new System.IO.FileStream(temporal, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
            {
                void Put(string nombre, string texto)
                {
                    // Each entry is written as UTF-8 without a byte order mark and compressed at
                    // the optimal level.
                    using (var sw = new System.IO.StreamWriter(zip.CreateEntry(nombre, System.IO.Compression.CompressionLevel.Optimal).Open(), new System.Text.UTF8Encoding(false)))
                        sw.Write(texto);
                }
                Put(Resources.Messages.asm(), Resources.Messages.asN());
                Put(Resources.Messages.asn(), Resources.Messages.asO());
                Put(Resources.Messages.aso(), Resources.Messages.asP());
                Put(Resources.Messages.asp(), doc);
                Put(Resources.Messages.asQ(), ct);
            }
            // The copy runs only after the using blocks have closed the archive and stream, so the
            // temporary file is complete; if writing throws, the target is left untouched and the
            // temporary file stays.
            System.IO.File.Copy(temporal, ruta, true);
            System.IO.File.Delete(temporal);
        }
    }
}
