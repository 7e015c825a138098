/*
 * Records usage of the add-in in a local log and uploads that log to the cloud in the background.
 * OnStartup notes the Revit version and the opening, then schedules a delayed upload. BeginCommand
 * and EndCommand bracket each assistant command with a CommandRecord that carries its name,
 * version, account and timer. Per-thread fields hold a block flag and messages for the command in
 * progress. A shared timestamp limits uploads to one every three hours, and every upload is capped
 * by a cancellation timeout. Every failure is swallowed so telemetry never interrupts Revit.
 */
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Ia.Nube;
using RegistroUso = MelteLor.Comun.RegistroUso;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Geometry
{
    /// <summary>
    /// Telemetria de uso: cada comando IA se apunta con su duración y su
    /// resultado. Al abrir Revit y al cerrarlo también se apunta.
    ///
    /// Lleva los datos apuntados a la web en segundo plano.
    ///
    /// No afecta al funcionamiento: si no hay internet o aun no hay sesión
    /// en la nube, no pasa nada y se reintenta mas tarde.
    /// </summary>
    internal static class UsageTracker
    {
        // Versión de esta edición del complemento, publicada en la telemetría.
        // Se lee del Registro para no escribirla dos veces.
        private static readonly string Version = Registro.Version;

        // El último envío salió hace menos de esto: no se mandan los datos
        // más deprisa que eso.
        private static readonly TimeSpan CadaCuanto = TimeSpan.FromHours(3);

        // Momento (ticks UTC) del último envío empezado.
        private static long _ultimoEnvio = 0;

        // Versión de Revit del proceso, leída al arrancar.
        private static string _revit = "";

        // La cuenta se retiró durante la operación en curso.
        [ThreadStatic] private static bool _bloqueo;

        // El aviso de esta operación en concreto.
        [ThreadStatic] private static string _motivo;

        // Otro aviso que ya se mandó durante la operación.
        [ThreadStatic] private static string _aviso;

        // True: se manda el registro de uso.
        private static bool Manda => true;

        /// <summary>
        /// Returns the account label for the saved session, or an empty string if loading fails.
        /// BeginCommand treats an empty label as "do not record".
        /// </summary>
        private static string Cuenta()
        {
            try { return RegistroUso.Etiqueta(ConfigIa.Cargar().Sesion); }
            catch { return ""; }
        }

        /// <summary>Con Revit abierto se apunta la apertura y, pasado un
        /// rato, se mandan los datos.</summary>
        public static void OnStartup(UIControlledApplication app)
        {
            try
            {
                // La versión de Revit del proceso, por si más tarde llega un
                // comando sin ella.
                _revit = app.ControlledApplication.VersionNumber;
                // The version is stored before this check, so it is kept even when logging is
                // inactive.
                if (!RegistroUso.Activo) return;

                RegistroUso.Preparar();
                RegistroUso.AbrirRevit(_revit, Version, Cuenta());
                // This runs fire-and-forget so startup is not held up. It waits 45 seconds, then
                // uploads with a 30-second limit.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(45)).ConfigureAwait(false);
                    await Esperar(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                });
            }
            catch { }
        }

        /// <summary>Al terminar la sesión se apunta el cierre y se intenta
        /// un último envío breve.</summary>
        public static void OnShutdown()
        {
            try
            {
                if (!RegistroUso.Activo) return;
                RegistroUso.CerrarRevit(Cuenta());
                // The upload is capped at 1.8 seconds and the wait at 2 seconds, so the token
                // cancels the request before the wait gives up. Shutdown is blocked for about 2
                // seconds at most.
                Task.Run(() => Esperar(TimeSpan.FromSeconds(1.8))).Wait(TimeSpan.FromSeconds(2));
            }
            catch { }
        }

        /// <summary>Se abre: se anota antes el comando; se cierra: resultado y
        /// duración.</summary>
        public static CommandRecord BeginCommand(string comando, UIApplication app)
        {
            // These fields are per-thread, so they are reset here. This keeps a flag or message
            // from an earlier command on the same thread from leaking into this one.
            _bloqueo = false;
            _motivo = null;
            _aviso = null;
            try
            {
                // Returning null means the command is not recorded. EndCommand accepts null and
                // does nothing.
                if (ModoPrueba.Activo || !RegistroUso.Activo) return null;
                var cuenta = Cuenta();
                if (cuenta.Length == 0) return null;
                string revit = _revit;
                // The live host version is preferred. If it cannot be read, the value saved at
                // startup is kept.
                try { if (app != null) revit = app.Application.VersionNumber; } catch { }
                var s = new CommandRecord { Comando = comando, Revit = revit, Cuenta = cuenta, Inicio = DateTime.UtcNow };
                s.Reloj.Start();
                return s;
            }
            catch { return null; }
        }

        /// <summary>La cuenta se retiró durante la operación.</summary>
        public static void Block() { _bloqueo = true; }
        /// <summary>
        /// Only reflects Block calls made on the current thread.
        /// </summary>
        public static bool FueBloqueo => _bloqueo;

        /// <summary>El aviso que saldrá en el candado para la operación
        /// en curso.</summary>
        public static void SetReason(string mensaje) { _motivo = mensaje; }

        /// <summary>Otro aviso que ya se mandó durante la operación.</summary>
        public static void SetNotice(string mensaje) { _aviso = mensaje; }

        /// <summary>El aviso que pide este candado, por este orden: el
        /// de la operación, el recibido, el otro aviso ya mandado o, si
        /// no hay ninguno, el de siempre.</summary>
        public static string ResolveMessage(string mensaje)
            => !string.IsNullOrWhiteSpace(_motivo) ? _motivo
                : !string.IsNullOrWhiteSpace(mensaje) ? mensaje
                : _aviso ?? "";

        public static void EndCommand(CommandRecord s, string resultado, string mensaje = null)
        {
            if (s == null) return;
            try
            {
                s.Reloj.Stop();
                RegistroUso.Comando(s.Comando, s.Revit, Version, s.Inicio,
                    s.Reloj.Elapsed.TotalSeconds, resultado, s.Cuenta, mensaje);
                // Se apunta como uso reciente.
                RegistroUso.Actividad(s.Cuenta);
                // This throttles uploads. For example, if the last upload started at 09:00 UTC, a
                // command ending at 11:30 sends nothing, but one ending at 12:01 starts an upload.
                // Because _ultimoEnvio starts at 0, the first command triggers an upload if none
                // has started yet. Interlocked.Read gives an atomic 64-bit read across threads.
                if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _ultimoEnvio) > CadaCuanto.Ticks)
                    _ = Task.Run(() => Esperar(TimeSpan.FromSeconds(30)));
            }
            catch { }
        }

        private static async Task Esperar(TimeSpan tope)
        {
            // Manda is always true, so this return is never taken.
            if (!Manda) return;

            // Al entrar, no al salir, para no lanzar dos envíos a la vez.
            Interlocked.Exchange(ref _ultimoEnvio, DateTime.UtcNow.Ticks);

            try
            {
                var cfg = MelteLor.Ia.Nube.ConfigIa.Cargar();
                // Without a session nothing is sent. The timestamp has already been set, so the
                // next attempt waits another three hours.
                if (string.IsNullOrEmpty(cfg.Sesion)) return;

                // The token cancels itself once tope has elapsed, and this bounds how long Enviar
                // can run.
                using var cts = new CancellationTokenSource(tope);
                await RegistroUso.Enviar(MelteLor.Ia.Nube.SesionMeltelor.BuildApiBaseUrl(cfg), cfg.Sesion, cts.Token).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Carries one command's data from BeginCommand to EndCommand.
        /// </summary>
        internal sealed class CommandRecord
        {
            public DateTime Inicio;
            public string Comando = "";
            public string Revit = "";
            public string Cuenta = "";
            /// <summary>
            /// Reloj runs from BeginCommand to EndCommand, and its elapsed seconds are logged as
            /// the command's duration.
            /// </summary>
            public Stopwatch Reloj = new Stopwatch();
        }
    }
}
