/*
 * Runs the whole import as one command. It checks the licence and the open project, then gets a
 * file path from a dialog, or from preset values in test mode. It reads the text model and fills a
 * form with one yes/no option per element kind, with counts taken from the model. It maps the
 * answers into import options, runs the import behind a progress window and finally shows a report
 * of omitted items and warnings from both reading and importing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Icons;

namespace MelteLor.Etabs
{
    /// <summary>
    /// Importa desde el archivo de texto exportado por ETABS (.e2k, .txt) y genera
    /// ejes, columnas, vigas, diagonales, placas, muros, losas y vistas de planta.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportarEtabsCommand : MelteLor.Comun.ComandoSeguro
    {
        private const string Titulo = "Importar de ETABS";

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
            => Ejecutar(commandData.Application, ref message);

        /// <summary>
        /// Can also be called directly with a UIApplication; it returns Cancelled whenever the user
        /// backs out or no usable file is found, and Failed for a missing project or a read or
        /// import error.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            // The licence is checked before any document or dialog is touched.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
            var doc = MelteLor.Comun.ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = "Abre un proyecto de Revit, no una familia.";
                return Result.Failed;
            }

            string ruta = null;
            if (MelteLor.Comun.ModoPrueba.Activo)
            {
                // In test mode the path comes from a preset value; if the key is missing, ruta
                // stays null and the check below cancels.
                MelteLor.Comun.ModoPrueba.Valores.TryGetValue("Archivo de ETABS", out ruta);
            }
            else
            {
                // The *.e2k* pattern also lists files whose extension only begins with .e2k.
                var dlg = new OpenFileDialog
                {
                    Title = "Importar de ETABS — elige el archivo exportado",
                    Filter = "ETABS (*.e2k;*.txt;*.e2k*)|*.e2k;*.txt;*.e2k*|Todos (*.*)|*.*"
                };
                if (dlg.ShowDialog() != true) return Result.Cancelled;
                ruta = dlg.FileName;
            }
            if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta))
            {
                message = "No hay archivo.";
                return Result.Cancelled;
            }
            // The binary model can still be chosen through the "all files" filter, so it is
            // rejected here with guidance instead of being passed to the reader.
            if (ruta.EndsWith(".$et", StringComparison.OrdinalIgnoreCase))
            {
                MelteLor.Comun.Aviso.Mostrar(Titulo,
                    "El archivo \".$et\" es el modelo binario de ETABS, no el texto exportado.\n\n" +
                    "Exporta el punteo completo con File → Export → Text File (.e2k) y usa ese.");
                return Result.Cancelled;
            }

            LectorE2k.Modelo m;
            try { m = LectorE2k.Leer(ruta); }
            catch (Exception ex)
            {
                MelteLor.Comun.Aviso.Mostrar(Titulo, "No se pudo leer el archivo:\n" + ex.Message);
                return Result.Failed;
            }
            // Fewer than two stories is treated as an incomplete export and cancels rather than
            // fails.
            if (m.Pisos.Count < 2)
            {
                MelteLor.Comun.Aviso.Mostrar(Titulo,
                    "No encontré plantas (niveles) en el archivo. Exporta el punteo " +
                    "completo con File → Export → Text File (.e2k).");
                return Result.Cancelled;
            }

            var f = new MelteLor.Comun.Formulario(Titulo,
                Path.GetFileName(ruta) + "  ·  " + m.Programa + "\n" + m.Resumen() + Resources.Messages.ge());
            f.BotonAceptar = "Importar";
            f.Nota("Los planos se crean como VISTAS DE PLANTA con su nombre propio (Story, CIMENTACION IN, PLANTA BAJA…). Las losas van en su planta y los elementos se colocan en lo alto de cada nivel.");
            f.SiNo("Crear ejes y rejillas", string.Format("{0} ejes, desde el archivo", m.Ejes.Count), true);
            f.SiNo("Importar columnas (perfil metálico como HSS estándar / W)", string.Format("{0} columnas", m.Columnas.Count), m.Columnas.Count > 0);
            f.SiNo("Importar vigas (perfil metálico como W / HSS)", string.Format("{0} vigas", m.Vigas.Count), m.Vigas.Count > 0);
            if (m.Diagonales.Count > 0)
                f.SiNo("Importar arriostres / diagonales", string.Format("{0} encontradas", m.Diagonales.Count), true);
            // Counts steel sections across columns, beams and braces together; e.g. 3 steel
            // columns and 2 steel beams give 5, and with 0 the note is not added.
            int nMetal = m.Columnas.Count(c => LectorE2k.EsAcero(c.Seccion.Forma)) + m.Vigas.Concat(m.Diagonales).Count(v => LectorE2k.EsAcero(v.Seccion.Forma));
            if (nMetal > 0)
                f.Nota(string.Format("{0} columna(s)/viga(s) son de acero: se generan con el perfil " +
                                     "HSS/W de la biblioteca (canal opcional smarcad/etabs, puedes añadir la " +
                                     "familia tú).", nMetal) + " Los tubos salen por su eje; toca el muro donde lleguen.");
            // The panel total is shown only when it exceeds the plate count, so 4 plates with 6
            // panels read "4 placas (6 paños)".
            f.SiNo("Importar placas (muros y pilares)", string.Format("{0} placas", m.Placas.Count) +
                (m.Placas.Sum(p => p.Paneles) > m.Placas.Count ? string.Format(" ({0} paños)", m.Placas.Sum(p => p.Paneles)) : ""), m.Placas.Count > 0);
            if (m.Muros.Count > 0)
            {
                f.SiNo("Generar muros", string.Format("{0} muros, sus aberturas y sus huecos", m.Muros.Count), true);
            }
            int nAcero = 0;
            // Only slabs that carry 3D points are counted for the extra label.
            foreach (var l in m.Losas) if (l.Puntos3D != null) nAcero++;
            f.SiNo("Generar losas", string.Format(Resources.Messages.BTw(), m.Losas.Count, m.Aberturas.Count) +
                (nAcero > 0 ? string.Format(" ({0} de acero colgante)", nAcero) : ""), m.Losas.Count > 0);
            f.SiNo("Crear vistas de planta, niveles y planos", "planos y banderas de sección", true);

            if (!f.Mostrar(app)) return Result.Cancelled;

            // Answers are read back by their exact label text, so each label must match its SiNo
            // call character for character. Braces and walls are read only when their option was
            // added to the form. PlacasComoPilar is always on and never offered to the user.
            var op = new ImportadorEtabs.Opciones
            {
                Ejes = f.LeerSiNo("Crear ejes y rejillas"),
                Columnas = f.LeerSiNo("Importar columnas (perfil metálico como HSS estándar / W)"),
                Vigas = f.LeerSiNo("Importar vigas (perfil metálico como W / HSS)"),
                Placas = f.LeerSiNo("Importar placas (muros y pilares)"),
                Losas = f.LeerSiNo("Generar losas"),
                VistasPlanta = f.LeerSiNo("Crear vistas de planta, niveles y planos"),
                PlacasComoPilar = true,
                Diagonales = m.Diagonales.Count > 0 && f.LeerSiNo("Importar arriostres / diagonales"),
                Muros = m.Muros.Count > 0 && f.LeerSiNo("Generar muros")
            };

            // Every exit path closes the progress window. A cancellation returns Cancelled with no
            // message, and any other exception is shown and returns Failed.
            MelteLor.Comun.Avance.Abrir(app, Titulo, 0);
            ImportadorEtabs.Resultado r;
            try { r = ImportadorEtabs.Importar(doc, m, op); }
            catch (OperationCanceledException) { MelteLor.Comun.Avance.Cerrar(); return Result.Cancelled; }
            catch (Exception ex)
            {
                MelteLor.Comun.Avance.Cerrar();
                MelteLor.Comun.Aviso.Mostrar(Titulo, "No pude completar la importación:\n" + ex.Message);
                return Result.Failed;
            }
            MelteLor.Comun.Avance.Cerrar();

            var avisos = new List<string>();
            // Omitted items are listed largest first; an entry with Key "AREA" and Value 7 reads
            // "Omitido 7 AREA". Reader warnings follow, then import warnings, then the closing
            // message.
            avisos.AddRange(m.Omitidos
                .OrderByDescending(c => c.Value)
                .Select(c => string.Format("Omitido {0} {1}", c.Value, c.Key)));
            avisos.AddRange(m.Avisos);
            avisos.AddRange(r.Avisos);
            avisos.Add(Resources.Messages.BTy());

            MelteLor.Comun.Informe.Mostrar(Titulo, Resources.Messages.BTZ() + r.Resumen() + Resources.Messages.ge(), avisos);
            return Result.Succeeded;
        }
    }
}
