/*
 * Runs a command that checks the license and that a project document is open, asks for a scope and
 * whether to build tables, then fills the takeoff parameters inside a single transaction. The
 * chosen option index becomes an id set: null for option 0, the active view's instances for option
 * 1, or the current selection for option 2. Asegurar, Llenar and the optional TablasMetrado.Crear
 * run in that order. The warnings from Llenar go to Crear and then to the final report. Any
 * exception rolls back the whole transaction, so parameters, values and tables are committed
 * together or not at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Metrados
{
    /// <summary>
    /// Asegura los parámetros de proyecto del metrado y los llena en todo el
    /// proyecto, en la vista activa o en la selección. Opcionalmente crea las
    /// tablas del metrado.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ParametrosMetradoCommand : ComandoSeguro
    {
        private const string Titulo = "Parámetros para metrado";

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document.IsFamilyDocument) { message = MelteLor.Comun.Mensajes.NoProyecto; return Result.Failed; }
            Document doc = uidoc.Document;
            ICollection<ElementId> seleccion = uidoc.Selection.GetElementIds();

            var fmt = new Formulario(Titulo, Resources.Messages.BIs());
            fmt.BotonAceptar = Resources.Messages.BIT();
            var opciones = new List<string> { Resources.Messages.ahB(), Resources.Messages.BIk() };
            // The third option exists only when something is selected, and the default index of 2
            // then preselects it; otherwise option 0 is the default.
            if (seleccion.Count > 0) opciones.Add(string.Format(Resources.Messages.BIL(), seleccion.Count));
            fmt.Opcion(Resources.Messages.aHY(), Resources.Messages.BIt(), opciones, seleccion.Count > 0 ? 2 : 0, true);
            fmt.SiNo(Resources.Messages.BIU(), Resources.Messages.BIu(), true);
            fmt.Nota(Resources.Messages.BIV());
            if (!fmt.Mostrar(commandData.Application)) return Result.Cancelled;

            // Clamping keeps the index within the options actually shown. For example, with
            // nothing selected there are two options, so a value of 2 would become 1.
            int alcance = Math.Min(fmt.LeerOpcion(Resources.Messages.aHY()), opciones.Count - 1);
            ICollection<ElementId> ids;
            switch (alcance)
            {
                case 1:
                    // Only instances in the active view are collected; element types are excluded.
                    ids = new FilteredElementCollector(doc, uidoc.ActiveView.Id).WhereElementIsNotElementType().ToElementIds();
                    break;
                case 2:
                    ids = seleccion;
                    break;
                default:
                    // Option 0, and any other index, hands Llenar a null id set.
                    ids = null;
                    break;
            }

            ParametrosMetrado.Resultado resultado;
            var tablas = new List<string>();
            using (var t = new Transaction(doc, Resources.Messages.BIv()))
            {
                t.Start();
                try
                {
                    // The parameters are ensured before Llenar runs, within the same transaction.
                    ParametrosMetrado.Asegurar(doc);
                    resultado = ParametrosMetrado.Llenar(doc, ids);
                    if (fmt.LeerSiNo(Resources.Messages.BIU()))
                        tablas = TablasMetrado.Crear(doc, resultado.Avisos);
                }
                catch (Exception ex)
                {
                    // Rolling back discards parameters and values already written in this run,
                    // together with any tables created.
                    t.RollBack();
                    message = Resources.Messages.BIW() + ex.Message;
                    return Result.Failed;
                }
                t.Commit();
            }

            // Table names are listed with the prefix removed, and the steel and element counts
            // come from Llenar's result.
            Informe.Mostrar(Titulo,
                string.Format(Resources.Messages.BIw(), resultado.Elementos, resultado.Acero)
                + (tablas.Count > 0 ? Resources.Messages.BIX() + string.Join(Resources.Messages.gX(), tablas.Select(n => n.Replace(TablasMetrado.Prefijo, ""))) + "." : "")
                + Resources.Messages.BIx(),
                resultado.Avisos);
            return Result.Succeeded;
        }
    }
}
