/*
 * The add-in's front to Updater: at startup it checks in the background, against the manifest that
 * Updater's own setting names (actualizacion.cfg, else the official address), whether a newer
 * release exists and prepares its installer; the first Idling after the check shows its notice once;
 * at shutdown it launches a prepared installer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Geometry
{
    internal static class UpdateChecker
    {
        private static Version Actual => typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);

        /// <summary>Set when the startup check ends, whether or not it succeeded; OnIdling waits for it.</summary>
        private static volatile bool _revisado;

        /// <summary>The startup check's result, or null; OnIdling reads and clears it once.</summary>
        private static volatile Updater.UpdateResult? _resultado;

        /// <summary>Starts one background check for the host's year; failures are swallowed.</summary>
        public static void Register(UIControlledApplication app)
        {
            try
            {
                string anio = app.ControlledApplication.VersionNumber;
                string url = Updater.ReadSavedPackagePath(out bool personalizada);
                app.Idling += OnIdling;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                        _resultado = await Updater.CheckForUpdateAsync(url, personalizada, anio, Actual, cts.Token).ConfigureAwait(false);
                    }
                    catch { }
                    finally { _revisado = true; }
                });
            }
            catch { }
        }

        /// <summary>
        /// Does nothing until the startup check is done, then detaches itself, shows its result once
        /// (offering automatic updates where a signed package waits for them) and records it as shown.
        /// </summary>
        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            if (!_revisado) return;
            if (sender is UIApplication uiapp) uiapp.Idling -= OnIdling;
            var resultado = _resultado;
            _resultado = null;
            if (resultado == null) return;
            try
            {
                var dialogo = new TaskDialog("MelteLor")
                {
                    MainInstruction = (resultado.Tipo == Updater.UpdateKind.Actualizada ? "MelteLor se actualizó a la versión " : "Hay una versión nueva de MelteLor: ") + resultado.Version,
                    MainContent = resultado.Notas,
                    FooterText = resultado.Descarga,
                    CommonButtons = TaskDialogCommonButtons.Close
                };
                if (resultado.PuedeAutomatica)
                    dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Instalar las actualizaciones automáticamente");
                if (dialogo.Show() == TaskDialogResult.CommandLink1) Updater.SetAutomaticUpdates(true);
                Updater.RecordNotice(resultado);
            }
            catch { }
        }

        /// <summary>Launches the installer prepared by the startup check, if it is still valid.</summary>
        public static void CheckForUpdates()
        {
            try { Updater.InstallPendingPackage(Actual); }
            catch { }
        }
    }
}
