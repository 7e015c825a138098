/*
 * The add-in's own headless mode. While Activo is set nothing shows a dialog: answers come from
 * Valores, the selection from Seleccion, and what the commands report is written with Registrar.
 * Correr runs a command of this assembly by name in that mode and returns what it registered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace MelteLor.Comun
{
    /// <summary>Modo de prueba: sin ventanas; valores y selección dados de antemano.</summary>
    public static class ModoPrueba
    {
        private static List<string> _registro = new List<string>();

        public static bool Activo { get; set; }

        /// <summary>Respuestas por clave (la clave de la entrada del formulario o del diálogo).</summary>
        public static IDictionary<string, string> Valores { get; set; } = new Dictionary<string, string>();

        /// <summary>Los elementos elegidos de antemano; null si no se dieron.</summary>
        public static List<ElementId>? Seleccion { get; set; }

        /// <summary>Anota una línea de lo que hace el comando (solo en modo de prueba).</summary>
        public static void Registrar(string linea)
        {
            if (Activo) _registro.Add(linea);
        }

        public static Document Documento(UIApplication app) => app?.ActiveUIDocument?.Document;

        /// <summary>Los elementos elegidos de antemano, o la selección actual del usuario.</summary>
        public static IEnumerable<ElementId> SeleccionOActual(UIDocument uidoc)
            => Activo ? (IEnumerable<ElementId>)(Seleccion ?? new List<ElementId>()) : uidoc.Selection.GetElementIds();

        /// <summary>
        /// Elegir en el modelo; en modo de prueba, los elementos de Seleccion que el filtro admite
        /// (ninguno cancela, como Esc).
        /// </summary>
        public static IList<Reference> Elegir(UIDocument uidoc, ObjectType tipo, ISelectionFilter filtro, string indicacion)
        {
            if (!Activo) return uidoc.Selection.PickObjects(tipo, filtro, indicacion);
            var refs = (Seleccion ?? new List<ElementId>()).Select(uidoc.Document.GetElement)
                .Where(e => e != null && (filtro == null || filtro.AllowElement(e))).Select(e => new Reference(e)).ToList();
            if (refs.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException(indicacion);
            return refs;
        }

        /// <summary>
        /// Muestra el diálogo; en modo de prueba lo anota y responde con Valores[título] si lo hay
        /// (nombre de TaskDialogResult) o con la respuesta afirmativa: el botón por defecto, el
        /// primer enlace o Aceptar.
        /// </summary>
        public static TaskDialogResult Mostrar(TaskDialog td)
        {
            if (!Activo) return td.Show();
            Registrar(td.Title + ": " + td.MainInstruction + " " + td.MainContent);
            if (Valores.TryGetValue(td.Title, out var v) && Enum.TryParse(v, true, out TaskDialogResult r)) return r;
            if (td.DefaultButton != TaskDialogResult.None) return td.DefaultButton;
            return td.CommandLinks.Count > 0 ? TaskDialogResult.CommandLink1 : TaskDialogResult.Ok;
        }

        /// <summary>En modo de prueba pone en el objeto las propiedades que nombra Valores.</summary>
        public static T AplicarValores<T>(T objeto)
        {
            if (!Activo || objeto == null) return objeto;
            foreach (var p in typeof(T).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                if (!Valores.TryGetValue(p.Name, out var v)) continue;
                var tipo = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                object valor = tipo.IsEnum ? Enum.Parse(tipo, v, true)
                    : Convert.ChangeType(tipo == typeof(double) ? v.Replace(',', '.') : v, tipo, CultureInfo.InvariantCulture);
                p.SetValue(objeto, valor);
                Registrar(p.Name + " = " + v);
            }
            return objeto;
        }

        public static bool ObtenerNumero(string clave, out double valor)
        {
            valor = 0;
            return Valores.TryGetValue(clave, out var v)
                && double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>
        /// Ejecuta sin ventanas el comando de este ensamblado que se nombra (nombre completo), con
        /// los valores dados (una «clave=valor» por línea o separadas por ';') y esa selección.
        /// Devuelve lo que el comando anotó, una línea cada cosa; el estado anterior se repone.
        /// </summary>
        public static string Correr(UIApplication app, string comando, string valores, ICollection<ElementId> seleccion)
        {
            var tipo = typeof(ModoPrueba).Assembly.GetType(comando, true)!;
            var antes = (Activo, Valores, Seleccion, _registro);
            Activo = true;
            Valores = (valores ?? "").Split('\n', ';').Select(l => l.Trim()).Where(l => l.Contains('='))
                .GroupBy(l => l.Substring(0, l.IndexOf('=')).Trim())
                .ToDictionary(g => g.Key, g => g.Last().Substring(g.Last().IndexOf('=') + 1).Trim());
            Seleccion = (seleccion ?? new List<ElementId>()).ToList();
            _registro = new List<string>();
            try
            {
                string mensaje = "";
                var resultado = ((IExternalCommand)Activator.CreateInstance(tipo)!).Execute(new ExternalCommandData(app), ref mensaje, new ElementSet());
                if (resultado != Result.Succeeded && !string.IsNullOrWhiteSpace(mensaje)) Registrar(mensaje);
                return string.Join("\n", _registro);
            }
            finally { (Activo, Valores, Seleccion, _registro) = antes; }
        }
    }
}
