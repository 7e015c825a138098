/*
 * Decides whether a Revit command may run and, when it may not, explains why in a TaskDialog. A
 * command must be listed in ComandosDisponibles, then passes at once if it is in Gratis. Otherwise
 * the permit token cached in ConfigIa is checked against TrustedClock, and if that fails a fresh
 * permit is fetched from the account API using the stored session. RefreshLicenseAsync is the only
 * network path: it saves the new token and the issue time, and clears the session on a 401.
 * Initialize runs one refresh at startup, and the first Idling event afterwards shows a one-time
 * notice for certain states.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Geometry;
using MelteLor.Comun;
using MelteLor.Ia.Nube;

namespace App.Icons;

internal static class LicenseGate
{
	/// <summary>
	/// Which command links a denial dialog offers: Entrar gives the account window and a link,
	/// Planes two links, Tarjeta one link, and Ninguna only Close.
	/// </summary>
	private enum DialogKind
	{
		Entrar,
		Planes,
		Tarjeta,
		Ninguna
	}

	/// <summary>
	/// One client shared by every refresh, with the 10-second timeout set in the static
	/// constructor.
	/// </summary>
	private static readonly global::System.Net.Http.HttpClient Http;

	/// <summary>
	/// Set when the startup refresh finishes, whether or not it succeeded. It is volatile because a
	/// pool thread writes it and the Idling handler reads it.
	/// </summary>
	private static volatile bool _revisadoAlAbrir;

	/// <summary>
	/// License queued for a notice after startup, or null; OnIdling reads and clears it once.
	/// </summary>
	private static volatile global::Geometry.License _finAlAbrir;

	/// <summary>
	/// Full type names of commands allowed without a permit, compared ordinally.
	/// </summary>
	public static readonly global::System.Collections.Generic.HashSet<string> Gratis;

	/// <summary>
	/// Every denial also calls UsageTracker.Block. Passing false for mostrarAviso suppresses the
	/// dialog but not that call.
	/// </summary>
	public static bool IsCommandAllowed(global::Autodesk.Revit.UI.UIApplication app, global::System.Type tipo, bool mostrarAviso = true)
	{
		bool result = global::App.Icons.LicenseGate.EvaluateCommand(app, tipo, mostrarAviso);
		if (!result)
		{
			global::Geometry.UsageTracker.Block();
		}
		return result;
	}

	private static bool EvaluateCommand(global::Autodesk.Revit.UI.UIApplication app, global::System.Type tipo, bool mostrarAviso)
	{
		// CuentaIaCommand skips the availability check, and because it is also in Gratis, it is
		// always allowed.
		if (tipo != typeof(global::MelteLor.Ia.Nube.CuentaIaCommand))
		{
			if (!global::MelteLor.App.ComandosDisponibles.Contains(tipo.FullName ?? global::Resources.Messages.bu()))
			{
				if (global::MelteLor.Comun.ModoPrueba.Activo)
				{
					global::MelteLor.Comun.ModoPrueba.Registrar(global::Resources.Messages.aJM());
					return false;
				}
				if (mostrarAviso)
				{
					global::App.Icons.LicenseGate.ShowDialog(app, global::Resources.Messages.aJm(), global::Resources.Messages.aJN(), DialogKind.Ninguna);
				}
				return false;
			}
		}
		if (global::App.Icons.LicenseGate.Gratis.Contains(tipo.FullName ?? global::Resources.Messages.bu()))
		{
			return true;
		}
		global::MelteLor.Ia.Nube.ConfigIa configIa = global::MelteLor.Ia.Nube.ConfigIa.Cargar();
		global::System.DateTime dateTime = global::App.Icons.TrustedClock.GetTrustedUtcNow();
		// num records whether a session exists. Without a session, no cached permit is read and a
		// stays null.
		bool num = !string.IsNullOrEmpty(configIa.Sesion);
		global::Geometry.License a = (num ? global::App.Icons.LicenseGate.LoadValidPermit(configIa, dateTime) : null);
		if (a?.IsActive() == true)
		{
			// A permit issued more than 12 hours ago starts a background refresh that is not
			// awaited; its result and any exception are not observed, and this call still allows
			// the command.
			if (dateTime - a.Emitido > global::System.TimeSpan.FromHours(12.0))
			{
				global::System.Threading.Tasks.Task.Run(() => global::App.Icons.LicenseGate.RefreshLicenseAsync());
			}
			return true;
		}
		// Reached when the cached permit is missing, inactive or invalid at this time. If the
		// token still parses and its Equipo passes MatchesLocalMachine, sign-in is requested and
		// no refresh is tried.
		if (num)
		{
			global::Geometry.License a2 = global::Geometry.License.FromToken(configIa.Permiso, global::Resources.Messages.aJn());
			if (a2 != null && global::App.Icons.MachineIdentity.MatchesLocalMachine(a2.Equipo))
			{
				if (global::MelteLor.Comun.ModoPrueba.Activo)
				{
					global::MelteLor.Comun.ModoPrueba.Registrar(global::Resources.Messages.aJO());
					return false;
				}
				if (mostrarAviso)
				{
					global::App.Icons.LicenseGate.ShowDialog(app, global::Resources.Messages.aJo(), global::Resources.Messages.aJP(), DialogKind.Entrar);
				}
				return false;
			}
		}
		// flag becomes true only when a refresh returned a license. DescribeDenial uses it to tell
		// a server with no reply apart from a server verdict.
		bool flag = false;
		if (!string.IsNullOrEmpty(configIa.Sesion))
		{
			try
			{
				global::System.Threading.Tasks.Task<global::Geometry.License> task = global::System.Threading.Tasks.Task.Run(() => global::App.Icons.LicenseGate.RefreshLicenseAsync());
				// Blocks for up to 12 seconds. On timeout the refresh keeps running and flag stays
				// false. A faulted task makes Wait throw, and the empty catch absorbs it.
				if (task.Wait(global::System.TimeSpan.FromSeconds(12.0)))
				{
					a = task.Result;
					flag = a != null;
				}
			}
			catch
			{
			}
			// Reloaded because the refresh may have cleared the session after a 401 or saved a new
			// token.
			configIa = global::MelteLor.Ia.Nube.ConfigIa.Cargar();
			// Without a fresh license, the stored permit is tried again at the current trusted
			// time.
			if (a == null)
			{
				a = global::App.Icons.LicenseGate.LoadValidPermit(configIa, global::App.Icons.TrustedClock.GetTrustedUtcNow());
			}
		}
		// Requires both an active state and validity at the trusted time, which RecordUtcNow may
		// just have set to the permit's issue time.
		if (a?.IsActive() == true && a.IsValidOn(global::App.Icons.TrustedClock.GetTrustedUtcNow()))
		{
			return true;
		}
		var (text, text2, num2) = global::App.Icons.LicenseGate.DescribeDenial(configIa, a, flag);
		if (global::MelteLor.Comun.ModoPrueba.Activo)
		{
			global::MelteLor.Comun.ModoPrueba.Registrar(global::Resources.Messages.aJp() + text2);
			return false;
		}
		if (mostrarAviso)
		{
			global::App.Icons.LicenseGate.ShowDialog(app, text, text2, num2);
		}
		return false;
	}

	/// <summary>
	/// Returns null when there is no session, the server refuses, or the token does not parse.
	/// Network errors, client timeouts and malformed JSON propagate as exceptions, so callers wrap
	/// the call.
	/// </summary>
	public static async global::System.Threading.Tasks.Task<global::Geometry.License> RefreshLicenseAsync(global::System.Threading.CancellationToken ct = default(global::System.Threading.CancellationToken))
	{
		global::MelteLor.Ia.Nube.ConfigIa configIa = global::MelteLor.Ia.Nube.ConfigIa.Cargar();
		if (string.IsNullOrEmpty(configIa.Sesion))
		{
			return null;
		}
		using (global::System.Net.Http.HttpRequestMessage request = new global::System.Net.Http.HttpRequestMessage(global::System.Net.Http.HttpMethod.Get, global::MelteLor.Ia.Nube.SesionMeltelor.BuildApiBaseUrl(configIa) + global::Resources.Messages.BQf()))
		{
			// The session goes in the Bpn() header after the BpO() prefix. Maquina is sent only
			// when its length is non-zero.
			request.Headers.Add(global::Resources.Messages.Bpn(), global::Resources.Messages.BpO() + configIa.Sesion);
			if (global::App.Icons.MachineIdentity.Maquina.Length > 0)
			{
				request.Headers.Add(global::Resources.Messages.BQG(), global::App.Icons.MachineIdentity.Maquina);
			}
			using (global::System.Net.Http.HttpResponseMessage response = await global::App.Icons.LicenseGate.Http.SendAsync(request, ct).ConfigureAwait(false))
			{
				// A 401 clears and saves both session and permit, so later checks lead to the
				// sign-in dialog.
				if (response.StatusCode == global::System.Net.HttpStatusCode.Unauthorized)
				{
					configIa.Sesion = global::Resources.Messages.bu();
					configIa.Permiso = global::Resources.Messages.bu();
					configIa.Guardar();
					return null;
				}
				if (!response.IsSuccessStatusCode)
				{
					return null;
				}
				string body = await global::App.Icons.SystemHelpers.ReadStringAsync(response.Content, ct).ConfigureAwait(false);
				// Takes the string property BQg() from a JSON object body. A non-object body or
				// missing property leaves the bu() value, which is passed to FromToken like any
				// token.
				string text = (global::System.Text.Json.Nodes.JsonNode.Parse(body) as global::System.Text.Json.Nodes.JsonObject)?[global::Resources.Messages.BQg()]?.GetValue<string>() ?? global::Resources.Messages.bu();
				global::Geometry.License aA = global::Geometry.License.FromToken(text, global::Resources.Messages.aJn());
				if (aA == null)
				{
					return null;
				}
				// The permit's issue time becomes the trusted clock value, even when it is earlier
				// than the local high-water mark.
				global::App.Icons.TrustedClock.RecordUtcNow(aA.Emitido);
				// Config is reloaded before saving, so only Permiso changes relative to the latest
				// stored settings.
				configIa = global::MelteLor.Ia.Nube.ConfigIa.Cargar();
				configIa.Permiso = text;
				configIa.Guardar();
				return aA;
			}
		}
	}

	/// <summary>
	/// Clears only the cached permit; the session stays, so the next check goes to the server.
	/// </summary>
	public static void ClearPermit()
	{
		global::MelteLor.Ia.Nube.ConfigIa configIa = global::MelteLor.Ia.Nube.ConfigIa.Cargar();
		configIa.Permiso = global::Resources.Messages.bu();
		configIa.Guardar();
	}

	/// <summary>
	/// Hooks Idling and starts one background refresh. Failures here are swallowed so add-in
	/// startup continues.
	/// </summary>
	public static void Initialize(global::Autodesk.Revit.UI.UIControlledApplication app)
	{
		try
		{
			app.Idling += OnIdling;
			global::System.Threading.Tasks.Task.Run(async delegate
			{
				try
				{
					global::Geometry.License result = await global::App.Icons.LicenseGate.RefreshLicenseAsync().ConfigureAwait(false);
					if (result == null)
					{
						return;
					}
					global::MelteLor.Ia.Nube.ConfigIa configIa = global::MelteLor.Ia.Nube.ConfigIa.Cargar();
					// An active license clears any saved notice key, so a later ending is
					// announced again.
					if (result.IsActive())
					{
						if (configIa.AvisoFin.Length > 0)
						{
							configIa.AvisoFin = global::Resources.Messages.bu();
							configIa.Guardar();
						}
					}
					else
					{
						string y = result.Estado;
						// For the aiB() or aif() states, the license is queued for OnIdling unless
						// AvisoFin already holds this key, so each state and email pair is
						// announced once.
						bool vencida = y == global::Resources.Messages.aiB() || y == global::Resources.Messages.aif();
						if (vencida && configIa.AvisoFin != global::App.Icons.LicenseGate.BuildNoticeKey(result))
						{
							global::App.Icons.LicenseGate._finAlAbrir = result;
						}
					}
				}
				catch
				{
				}
				finally
				{
					// Set in finally so OnIdling stops waiting even when the refresh returns null
					// or throws.
					global::App.Icons.LicenseGate._revisadoAlAbrir = true;
				}
			});
		}
		catch
		{
		}
	}

	/// <summary>
	/// Notice key: state and email joined by nK(), stored in AvisoFin.
	/// </summary>
	private static string BuildNoticeKey(global::Geometry.License veredicto)
	{
		return veredicto.Estado + global::Resources.Messages.nK() + veredicto.Correo;
	}

	/// <summary>
	/// Does nothing until the startup check is done, then detaches itself and shows any queued
	/// notice once.
	/// </summary>
	private static void OnIdling(object sender, global::Autodesk.Revit.UI.Events.IdlingEventArgs e)
	{
		if (!_revisadoAlAbrir)
		{
			return;
		}
		global::Autodesk.Revit.UI.UIApplication uIApplication = sender as global::Autodesk.Revit.UI.UIApplication;
		if (uIApplication != null)
		{
			// Detaching requires sender to be a UIApplication. Otherwise the handler stays
			// attached, but it returns early because _finAlAbrir has been cleared.
			uIApplication.Idling -= OnIdling;
		}
		global::Geometry.License a = _finAlAbrir;
		_finAlAbrir = null;
		if (a == null || global::MelteLor.Comun.ModoPrueba.Activo)
		{
			return;
		}
		try
		{
			global::MelteLor.Ia.Nube.ConfigIa configIa = global::MelteLor.Ia.Nube.ConfigIa.Cargar();
			// The key is saved before the dialog is shown, so the notice does not repeat at the
			// next start even if showing fails.
			configIa.AvisoFin = global::App.Icons.LicenseGate.BuildNoticeKey(a);
			configIa.Guardar();
			// pudoCongelada is true because a license is in hand, so the message follows its
			// state.
			var (text, text2, num) = global::App.Icons.LicenseGate.DescribeDenial(configIa, a, true);
			global::App.Icons.LicenseGate.ShowDialog(uIApplication, text, text2, num);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns the parsed cached token only if IsValidOn the given time passes. Whether it is
	/// active is not checked here.
	/// </summary>
	private static global::Geometry.License LoadValidPermit(global::MelteLor.Ia.Nube.ConfigIa config, global::System.DateTime ahora)
	{
		global::Geometry.License a = global::Geometry.License.FromToken(config.Permiso, global::Resources.Messages.aJn());
		if (!(a != null) || !a.IsValidOn(ahora))
		{
			return null;
		}
		return a;
	}

	/// <summary>
	/// Order matters: a missing session first, then a missing license with no server reply, then
	/// the known states. Any other state falls through to the plans dialog, with the aJX message
	/// for an empty state and aJx otherwise.
	/// </summary>
	private static (string Caption, string Mensaje, DialogKind Acciones) DescribeDenial(global::MelteLor.Ia.Nube.ConfigIa config, global::Geometry.License veredicto, bool pudoCongelada)
	{
		if (string.IsNullOrEmpty(config.Sesion))
		{
			return (global::Resources.Messages.aJQ(), global::Resources.Messages.aJq(), DialogKind.Entrar);
		}
		if (veredicto == null && !pudoCongelada)
		{
			return (global::Resources.Messages.aJR(), global::Resources.Messages.aJr(), DialogKind.Ninguna);
		}
		string text = veredicto?.Estado ?? global::Resources.Messages.bu();
		if (text == global::Resources.Messages.aiS())
		{
			return (global::Resources.Messages.aJs(), global::Resources.Messages.aJT(), DialogKind.Tarjeta);
		}
		if (text == global::Resources.Messages.aJS())
		{
			return (global::Resources.Messages.aJt(), global::Resources.Messages.aJU(), DialogKind.Tarjeta);
		}
		if (text == global::Resources.Messages.aif())
		{
			return (global::Resources.Messages.aJu(), global::Resources.Messages.aJV(), DialogKind.Planes);
		}
		if (text == global::Resources.Messages.aiB())
		{
			return (global::Resources.Messages.aJv(), global::Resources.Messages.aJW(), DialogKind.Planes);
		}
		return text switch
		{
			"" => (global::Resources.Messages.aJw(), global::Resources.Messages.aJX(), DialogKind.Planes), 
			_ => (global::Resources.Messages.aJw(), global::Resources.Messages.aJx(), DialogKind.Planes), 
		};
	}

	/// <summary>
	/// Shows a TaskDialog titled u() with a Close button and the links for accion, then acts on the
	/// chosen link. Close, or kind Ninguna, does nothing more.
	/// </summary>
	private static void ShowDialog(global::Autodesk.Revit.UI.UIApplication app, string caption, string mensaje, DialogKind accion)
	{
		TaskDialog taskDialog = new TaskDialog(global::Resources.Messages.u())
		{
			MainInstruction = caption,
			MainContent = mensaje,
			CommonButtons = TaskDialogCommonButtons.Close
		};
		switch (accion)
		{
		case DialogKind.Entrar:
			taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, global::Resources.Messages.aIm(), global::Resources.Messages.aJY());
			taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, global::Resources.Messages.aJy(), global::Resources.Messages.aJZ());
			break;
		case DialogKind.Planes:
			taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, global::Resources.Messages.aJz(), global::Resources.Messages.ajA());
			taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, global::Resources.Messages.aja(), global::Resources.Messages.ajB());
			break;
		case DialogKind.Tarjeta:
			taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, global::Resources.Messages.ajb());
			break;
		}
		switch (taskDialog.Show())
		{
		// Link 1 opens ajC() for Planes. For Entrar, it opens the account window modally, owned by
		// Revit's main window when app is not null.
		case TaskDialogResult.CommandLink1:
			if (accion == DialogKind.Planes)
			{
				OpenLink(global::Resources.Messages.ajC());
				break;
			}
			{
				global::MelteLor.Ia.Nube.VentanaCuentaIa ventana = new global::MelteLor.Ia.Nube.VentanaCuentaIa();
				if (app != null)
				{
					new global::System.Windows.Interop.WindowInteropHelper(ventana).Owner = app.MainWindowHandle;
				}
				ventana.ShowDialog();
			}
			break;
		// Link 2 opens ajD() for Entrar and ajc() for Planes.
		case TaskDialogResult.CommandLink2:
			if (accion != DialogKind.Planes)
			{
				OpenLink(global::Resources.Messages.ajD());
			}
			else
			{
				OpenLink(global::Resources.Messages.ajc());
			}
			break;
		case TaskDialogResult.CommandLink3:
			OpenLink(global::Resources.Messages.ajd());
			break;
		}
	}

	/// <summary>
	/// Opens destino through the shell, so the program associated with it handles it. Failures are
	/// ignored.
	/// </summary>
	private static void OpenLink(string destino)
	{
		try
		{
			global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(destino)
			{
				UseShellExecute = true
			});
		}
		catch
		{
		}
	}

	/// <summary>
	/// Builds the shared HttpClient and the free-command set before any member of the class is
	/// used.
	/// </summary>
	static LicenseGate()
	{
		Http = new System.Net.Http.HttpClient
		{
			Timeout = System.TimeSpan.FromSeconds(10.0)
		};
		Gratis = new System.Collections.Generic.HashSet<string>(new string[5]
		{
			typeof(global::MelteLor.General.NumerarCommand).FullName,
			typeof(global::MelteLor.Documentacion.RenombrarLoteCommand).FullName,
			typeof(global::MelteLor.General.CotasEjesCommand).FullName,
			typeof(global::MelteLor.General.UnirGeometriaCommand).FullName,
			typeof(global::MelteLor.Ia.Nube.CuentaIaCommand).FullName
		}, (System.StringComparer)System.StringComparer.Ordinal);
	}
}
