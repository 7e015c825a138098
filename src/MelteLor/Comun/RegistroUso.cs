/*
 * Records anonymous usage lines and appends them as JSON to a local queue file, then uploads them
 * in batches with an HTTP POST. Command calls go straight to the queue through Comando. A Revit
 * session is first kept in a per-process file: AbrirRevit writes it, Actividad refreshes its
 * heartbeat, and CerrarRevit, or Preparar for processes that have died, turns it into a queue
 * line. Every read-modify-write of the queue runs inside EnExclusiva, so several Revit processes
 * share one file without interleaving. Enviar then deletes the lines it settles, and Preparar
 * trims the queue by age and count.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Messages = Resources.Messages;

namespace MelteLor.Comun;

/// <summary>
/// Registro anónimo del uso de los complementos.<br/>
/// Cada comando terminado —y cada apertura/cierre de Revit— anota una
/// línea en una cola local y, con la cuenta, se envía al panel.<br/>
/// <b>No lee nada del modelo:</b> solo cuentan el comando, el tiempo
/// que tardó, el resultado y la versión.<br/>
/// Las líneas van a un archivo en la carpeta local y el envío ocurre
/// aparte, con un tope de tiempo corto. Si no hay red, los datos se
/// quedan pendientes y se reintentan después. Nunca rompe el comando:
/// todo cuelga en try/catch.
/// </summary>
public static class RegistroUso
{
	/// <summary>Carpeta local de la cola y de las sesiones abiertas.</summary>
	public static string Carpeta { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Messages.u(), Messages.atN());

	/// <summary>Tope de líneas en cola: si la oficina no se conecta en
	/// meses, la caché no crece sin límite.</summary>
	public const int MaxPendientes = 5000;

	/// <summary>Caducidad en días: lo más antiguo desaparece.</summary>
	public const int DiasMaximos = 90;

	/// <summary>Lote máximo de líneas por POST.</summary>
	public const int PorEnvio = 150;

	/// <summary>Tamaño máximo del cuerpo de cada POST: el lote se corta
	/// antes de pasarlo.</summary>
	public const int BytesPorEnvio = 49152;

	/// <summary>
	/// A 0/1 flag that Enviar swaps with Interlocked.Exchange, so a second concurrent call returns
	/// straight away instead of sending the same lines twice.
	/// </summary>
	private static int _enviando;

	/// <summary>
	/// One shared client for the whole process, with a 15-second timeout. A slow server makes the
	/// send fail and stop, and the queue is kept for the next try.
	/// </summary>
	private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

	private static string Pendientes => Path.Combine(Carpeta, Messages.atC());

	/// <summary>Marca en <see cref="Carpeta" />: si existe, el envío del
	/// uso está apagado.</summary>
	private static string MarcaNoEnviar => Path.Combine(Carpeta, Messages.atc());

	/// <summary>
	/// Each process gets its own session file, keyed by process id, so sessions of parallel Revit
	/// instances never overwrite each other. Activar and Preparar find these files with the
	/// *.inicio pattern.
	/// </summary>
	private static string RutaSesion(int pid)
	{
		return Path.Combine(Carpeta, Messages.atD() + pid.ToString() + Messages.aQg());
	}

	/// <summary>¿Se envía? Sí salvo que la marca esté puesta.</summary>
	public static bool Activo
	{
		get
		{
			try
			{
				// The marker file is checked on every call, so turning sending off or on takes
				// effect in all running processes at once.
				return !File.Exists(MarcaNoEnviar);
			}
			catch
			{
				// If the folder cannot be inspected, sending counts as active.
				return true;
			}
		}
	}

	/// <summary>Activa o desactiva el envío del uso. Al desactivarlo se
	/// borran la cola y las sesiones abiertas.</summary>
	public static void Activar(bool si)
	{
		try
		{
			Directory.CreateDirectory(Carpeta);
			// Turning on only removes the marker. The queue was already cleared when sending was
			// turned off, so nothing old comes back.
			if (si)
			{
				File.Delete(MarcaNoEnviar);
			}
			else
			{
				// The marker is written before anything is cleared, so any process that writes
				// after this point sees Activo as false and stops adding lines.
				File.WriteAllText(MarcaNoEnviar, Messages.atd(), Encoding.UTF8);
				EnExclusiva(() =>
				{
					File.Delete(Pendientes);
					foreach (string sesion in Directory.GetFiles(Carpeta, "*.inicio"))
					{
						File.Delete(sesion);
					}
				});
			}
		}
		catch
		{
		}
	}

	/// <summary>Identificador anónimo de la cuenta: los 8 primeros bytes
	/// en hexadecimal de su SHA-256. Sin token, la etiqueta común
	/// <c>local</c>.</summary>
	public static string Etiqueta(string? token)
	{
		// Null and empty tokens both map to the same shared label, so lines recorded without a
		// token are grouped together.
		if (string.IsNullOrEmpty(token))
		{
			return "local";
		}
		using SHA256 sha = SHA256.Create();
		// The fixed prefix is hashed together with the token, so the label differs from a plain
		// SHA-256 of the token.
		byte[] bytes = Encoding.UTF8.GetBytes("sm_panel_v1:" + token);
		byte[] hash = sha.ComputeHash(bytes);
		StringBuilder etiqueta = new StringBuilder(16);
		// Eight bytes give 16 lowercase hex characters. Enviar compares each entry's stored
		// account field against this value, so lines match only if they were recorded with the
		// same label.
		for (int i = 0; i < 8; i++)
		{
			etiqueta.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
		}
		return etiqueta.ToString();
	}

	/// <summary>Anota un comando terminado. <paramref name="motivo" /> solo se
	/// guarda, limpio, cuando el resultado no es el correcto. Sin cuenta o
	/// con el envío apagado no anota nada.</summary>
	public static void Comando(string comando, string revit, string version, DateTime inicioUtc, double segundos, string resultado, string cuenta, string? motivo = null)
	{
		// Nothing is recorded without an account. That account must be the one Etiqueta gives for
		// the token that Enviar will later use.
		if (string.IsNullOrEmpty(cuenta) || !Activo)
		{
			return;
		}
		JsonObject linea = NuevaLinea(Messages.abI(), revit, version, inicioUtc, segundos, cuenta);
		linea[Messages.abI()] = comando;
		linea[Messages.ate()] = resultado;
		// A reason is kept only when the result differs from this one fixed value. If the cleaned
		// reason is empty, the field is left out entirely.
		if (resultado != Messages.aSn())
		{
			string limpio = LimpiarMotivo(motivo);
			if (limpio != null && limpio.Length > 0)
			{
				linea[Messages.aIj()] = limpio;
			}
		}
		Anotar(linea);
	}

	/// <summary>Tope de caracteres del motivo limpio.</summary>
	public const int MotivoMax = 150;

	/// <summary>Patrones que se sustituyen, en orden, por un marcador para
	/// no mandar datos del equipo a un panel compartido.</summary>
	private static readonly ValueTuple<Regex, string>[] Privados = new ValueTuple<Regex, string>[13]
	{
		new ValueTuple<Regex, string>(new Regex(Messages.atn(), RegexOptions.IgnoreCase), Messages.atO()),
		new ValueTuple<Regex, string>(new Regex(Messages.ato()), Messages.atP()),
		new ValueTuple<Regex, string>(new Regex(Messages.atp()), Messages.atQ()),
		new ValueTuple<Regex, string>(new Regex(Messages.atq(), RegexOptions.IgnoreCase), Messages.atR()),
		new ValueTuple<Regex, string>(new Regex(Messages.atr()), Messages.atS()),
		new ValueTuple<Regex, string>(new Regex(Messages.ats()), Messages.atS()),
		new ValueTuple<Regex, string>(new Regex(Messages.atT()), Messages.atS()),
		new ValueTuple<Regex, string>(new Regex(Messages.att()), Messages.atS()),
		new ValueTuple<Regex, string>(new Regex(Messages.atU()), Messages.atu()),
		new ValueTuple<Regex, string>(new Regex(Messages.atV(), RegexOptions.IgnoreCase), Messages.atv()),
		new ValueTuple<Regex, string>(new Regex(Messages.atW()), Messages.aal()),
		new ValueTuple<Regex, string>(new Regex(Messages.atw()), Messages.aal()),
		new ValueTuple<Regex, string>(new Regex(Messages.atX()), Messages.aal())
	};

	/// <summary>
	/// Applied after the private patterns to collapse runs of whitespace, so the 150-character
	/// budget is not spent on layout.
	/// </summary>
	private static readonly Regex Espacios = new Regex(Messages.atx());

	/// <summary>El nombre que el compilador da a un método lambda: se
	/// reduce al método.</summary>
	private static readonly Regex NombreCompilado = new Regex(Messages.atY());

	/// <summary>Limpia el texto de un rastro de fallo antes de mandarlo: quita
	/// los datos del equipo y lo acorta. <c>null</c> o vacío vuelve vacío. No
	/// lanza nunca: si la limpieza fallara, el rastro se descarta.</summary>
	public static string LimpiarMotivo(string? texto)
	{
		if (string.IsNullOrWhiteSpace(texto))
		{
			return "";
		}
		try
		{
			// The input is cut to 2000 characters before the thirteen regexes run, which keeps
			// their cost bounded on very long traces.
			string limpio = ((texto!.Length > 2000) ? texto.Substring(0, 2000) : texto);
			// The order of the pairs matters: each pattern works on the output of the one before,
			// and several patterns share the same marker.
			foreach (ValueTuple<Regex, string> privado in Privados)
			{
				Regex patron = privado.Item1;
				string marcador = privado.Item2;
				limpio = patron.Replace(limpio, marcador);
			}
			limpio = Espacios.Replace(limpio, Messages.bv()).Trim();
			// The cut keeps 149 characters and then adds a marker. If character 149 is the first
			// half of a surrogate pair, it is dropped too, so no broken half-character is sent.
			if (limpio.Length > MotivoMax)
			{
				int corte = 149;
				if (char.IsHighSurrogate(limpio[corte - 1]))
				{
					corte--;
				}
				limpio = limpio.Substring(0, corte).TrimEnd(Array.Empty<char>()) + Messages.Hl();
			}
			return limpio;
		}
		catch
		{
			// Any failure during cleaning returns an empty string. Comando then leaves the reason
			// out instead of sending raw text.
			return "";
		}
	}

	/// <summary>Motivo de un fallo: la excepción se desenrolla de las
	/// envolturas de reflexión, tareas e inicialización de tipos, y se manda
	/// su tipo, el método propio de origen y el mensaje, ya limpios.</summary>
	public static string MotivoDe(Exception? ex)
	{
		if (ex == null)
		{
			return "";
		}
		try
		{
			// Unwraps nested wrapper exceptions until it reaches one that is not a wrapper or has
			// no inner exception. For example, a TargetInvocationException around an
			// AggregateException around an IOException ends at the IOException.
			while ((ex is TargetInvocationException or AggregateException or TypeInitializationException) && ex.InnerException != null)
			{
				ex = ex.InnerException;
			}
			string origen = OrigenDe(ex);
			// The reason is the type name, then an optional separator and origin, then a separator
			// and the message. The whole text is cleaned once at the end, so the message is
			// scrubbed too.
			return LimpiarMotivo(ex.GetType().Name + ((origen.Length > 0) ? (Messages.atF() + origen) : "") + Messages.gH() + ex.Message);
		}
		catch
		{
			return "";
		}
	}

	/// <summary>Elige el método propio del rastro que se manda como origen:
	/// el primero público y visible de este ensamblado; si no hay, el primero
	/// propio. Las clases anidadas del compilador se suben hasta la que las
	/// contiene. El resto de ensamblados queda al margen.</summary>
	private static string OrigenDe(Exception ex)
	{
		Assembly propio = typeof(RegistroUso).Assembly;
		string primero = "";
		// The trace comes from the exception itself and not from the current call stack. A
		// never-thrown exception has no frames, so the origin is empty.
		StackFrame[] frames = new StackTrace(ex, false).GetFrames() ?? Array.Empty<StackFrame>();
		foreach (StackFrame frame in frames)
		{
			MethodBase? metodo = frame.GetMethod();
			Type? tipo = metodo?.DeclaringType;
			// Frames from other assemblies are skipped, so framework and Revit methods are never
			// reported as the origin.
			if (metodo == null || tipo == null || tipo.Assembly != propio)
			{
				continue;
			}
			string nombre = metodo.Name;
			bool publico = metodo.IsPublic;
			// Compiler-nested types, found by their name prefix, are climbed to the type that
			// contains them. A member with that one fixed name takes the nested type's name
			// instead, and anything found inside a nested type is marked non-public.
			while (tipo.DeclaringType != null && tipo.Name.StartsWith(Messages.we(), StringComparison.Ordinal))
			{
				if (nombre == Messages.atf())
				{
					nombre = tipo.Name;
				}
				publico = false;
				tipo = tipo.DeclaringType;
			}
			// Frames whose type has this one fixed name are skipped completely.
			if (tipo.Name == Messages.atG())
			{
				continue;
			}
			// Group 1 of the compiled-name regex becomes the method name, so a lambda is reported
			// as the method that holds it.
			Match match = NombreCompilado.Match(nombre);
			if (match.Success)
			{
				nombre = match.Groups[1].Value;
			}
			string candidato = tipo.Name + Messages.ge() + nombre;
			// The first public frame on a visible type wins straight away. Otherwise the first own
			// frame seen is kept as the fallback, and empty is returned if there is none.
			if (publico && tipo.IsVisible)
			{
				return candidato;
			}
			if (primero.Length == 0)
			{
				primero = candidato;
			}
		}
		return primero;
	}

	/// <summary>Al arrancar Revit: anota la sesión abierta en un archivo
	/// propio del proceso.<br/>
	/// <paramref name="ahoraUtc" /> y <paramref name="pid" /> son costuras de pruebas: siempre
	/// sin rellenar en producción.</summary>
	public static void AbrirRevit(string revit, string version, string cuenta, DateTime? ahoraUtc = default(DateTime?), int? pid = default(int?))
	{
		if (!Activo)
		{
			return;
		}
		try
		{
			Process currentProcess = Process.GetCurrentProcess();
			DateTime ahora = ahoraUtc ?? DateTime.UtcNow;
			// The session starts with its start time and its last heartbeat set to the same
			// moment. If the process never sends a heartbeat, a later Preparar closes the session
			// with zero duration.
			JsonObject sesion = new JsonObject(default(JsonNodeOptions?))
			{
				[Messages.atg()] = Guid.NewGuid().ToString("D"),
				[Messages.atH()] = revit,
				[Messages.wY()] = version,
				[Messages.HA()] = FormatoFecha(ahora),
				[Messages.ath()] = FormatoFecha(ahora),
				[Messages.atI()] = pid ?? currentProcess.Id,
				[Messages.ati()] = HuellaArranque(currentProcess),
				[Messages.wF()] = cuenta
			};
			Directory.CreateDirectory(Carpeta);
			// Writing again for the same pid replaces any earlier session file, so only the most
			// recent opening is kept.
			File.WriteAllText(RutaSesion(pid ?? currentProcess.Id), sesion.ToJsonString(), Encoding.UTF8);
		}
		catch
		{
		}
	}

	/// <summary>Latido de la sesión de Revit: actualiza la hora del último
	/// latido y, si llega, la cuenta. Sin sesión para <paramref name="pid" />
	/// no hace nada.</summary>
	public static void Actividad(string cuenta, DateTime? ahoraUtc = default(DateTime?), int? pid = default(int?))
	{
		try
		{
			int pidSesion = pid ?? Process.GetCurrentProcess().Id;
			string ruta = RutaSesion(pidSesion);
			// Only an existing file holding a JSON object is updated. A session that is missing or
			// damaged is left as it is.
			if (File.Exists(ruta) && JsonNode.Parse(File.ReadAllText(ruta, Encoding.UTF8)) is JsonObject sesion)
			{
				sesion[Messages.ath()] = FormatoFecha(ahoraUtc ?? DateTime.UtcNow);
				// An empty account never wipes the stored one, so a heartbeat sent before sign-in
				// keeps the account that was already there.
				if (!string.IsNullOrEmpty(cuenta))
				{
					sesion[Messages.wF()] = cuenta;
				}
				File.WriteAllText(ruta, sesion.ToJsonString(), Encoding.UTF8);
			}
		}
		catch
		{
		}
	}

	/// <summary>Al cerrarse Revit: la sesión abierta se borra y, con el
	/// envío activo, se anota como una línea terminada con su duración real.
	/// <paramref name="cuenta" />, si llega, sustituye a la que guardó la
	/// sesión. Una sesión que no sea un objeto se borra sin enviar nada.<br/>
	/// <paramref name="ahoraUtc" /> y <paramref name="pid" /> son costuras de pruebas: siempre
	/// sin rellenar en producción.</summary>
	public static void CerrarRevit(string cuenta, DateTime? ahoraUtc = default(DateTime?), int? pid = default(int?))
	{
		try
		{
			int pidSesion = pid ?? Process.GetCurrentProcess().Id;
			string ruta = RutaSesion(pidSesion);
			if (!File.Exists(ruta))
			{
				return;
			}
			JsonObject? sesion = JsonNode.Parse(File.ReadAllText(ruta, Encoding.UTF8)) as JsonObject;
			// The file is deleted before anything is recorded, so the same session can never be
			// closed twice, even if recording then fails or sending is turned off.
			File.Delete(ruta);
			if (sesion == null || !Activo)
			{
				return;
			}
			DateTime ahora = ahoraUtc ?? DateTime.UtcNow;
			CerrarSesion(sesion, ahora, Messages.atJ(), cuenta);
		}
		catch
		{
		}
	}

	/// <summary>Revisa las sesiones que quedaron abiertas: las de procesos que
	/// ya no viven se cierran con la hora de su último latido. Después la
	/// cola se recorta por caducidad y por tope.</summary>
	public static void Preparar()
	{
		if (!Activo)
		{
			return;
		}
		try
		{
			if (!Directory.Exists(Carpeta))
			{
				return;
			}
			// Each session file is handled in its own try block, so one unreadable file does not
			// stop the others from being checked.
			foreach (string archivo in Directory.GetFiles(Carpeta, "*.inicio"))
			{
				try
				{
					if (!(JsonNode.Parse(File.ReadAllText(archivo, Encoding.UTF8)) is JsonObject sesion))
					{
						File.Delete(archivo);
					}
					else if (!SigueVivo(sesion))
					{
						File.Delete(archivo);
						// A dead session ends at its last heartbeat and not at the current time.
						// This way a crash or power loss does not count the hours the machine was
						// off as use. If the heartbeat cannot be read, the current time is used.
						DateTime? ultimoLatido = LeerFecha(sesion[Messages.ath()]?.GetValue<string>());
						DateTime fin = ultimoLatido.GetValueOrDefault(DateTime.UtcNow);
						CerrarSesion(sesion, fin, Messages.atK(), "");
					}
				}
				catch
				{
				}
			}
			EnExclusiva(() =>
			{
				if (!File.Exists(Pendientes))
				{
					return;
				}
				string[] lineas = File.ReadAllLines(Pendientes, Encoding.UTF8);
				List<string> vigentes = new List<string>();
				// Lines older than 90 days are dropped. So are lines with no readable start time,
				// because they compare as DateTime.MinValue, and lines that are not JSON.
				DateTime corte = DateTime.UtcNow.AddDays(-DiasMaximos);
				foreach (string linea in lineas)
				{
					JsonObject? entrada = Parsear(linea);
					if (entrada != null && (LeerFecha(entrada[Messages.HA()]?.GetValue<string>()) ?? DateTime.MinValue) >= corte)
					{
						vigentes.Add(linea);
					}
				}
				if (vigentes.Count > MaxPendientes)
				{
					// Lines are appended in time order, so removing from the front drops the
					// oldest. For example, 5200 valid lines lose their first 200.
					vigentes.RemoveRange(0, vigentes.Count - MaxPendientes);
				}
				// The file is rewritten only if something was removed, which avoids an extra write
				// on every start-up.
				if (vigentes.Count != lineas.Length)
				{
					File.WriteAllLines(Pendientes, vigentes, new UTF8Encoding(false));
				}
			});
		}
		catch
		{
		}
	}

	/// <summary>Cuántas líneas quedan esperando el próximo envío.</summary>
	public static int CuantosPendientes()
	{
		try
		{
			// Counts raw lines, including any that are damaged, so it can be higher than what
			// Enviar would actually send.
			return File.Exists(Pendientes) ? File.ReadAllLines(Pendientes, Encoding.UTF8).Length : 0;
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>Manda lo pendiente de esta cuenta, en lotes: las líneas
	/// aceptadas se borran de la cola; las de otras cuentas y los lotes
	/// rechazados se descartan. Solo corre un envío a la vez.</summary>
	public static async Task<Envio> Enviar(string baseUrl, string token, CancellationToken ct = default(CancellationToken))
	{
		if (!Activo)
		{
			return new Envio(0, 0, 0, Messages.bVr());
		}
		if (string.IsNullOrEmpty(token))
		{
			return new Envio(0, 0, CuantosPendientes(), Messages.bVS());
		}
		// Exchange sets the flag and returns the old value in one step. The finally block always
		// clears it again, even after a failure.
		if (Interlocked.Exchange(ref _enviando, 1) == 1)
		{
			return new Envio(0, 0, CuantosPendientes(), Messages.bVs());
		}
		try
		{
			string cuenta = Etiqueta(token);
			List<JsonObject> mios = new List<JsonObject>();
			HashSet<string> borrar = new HashSet<string>(StringComparer.Ordinal);
			int descartados = 0;
			EnExclusiva(() =>
			{
				if (!File.Exists(Pendientes))
				{
					return;
				}
				// Lines for other accounts are marked for deletion and counted as discarded. Lines
				// that cannot be parsed or have no id go into neither list.
				foreach (string linea in File.ReadAllLines(Pendientes, Encoding.UTF8))
				{
					JsonObject? entrada = Parsear(linea);
					string id = entrada?[Messages.atg()]?.GetValue<string>() ?? "";
					if (entrada != null && id.Length != 0)
					{
						if ((entrada[Messages.wF()]?.GetValue<string>() ?? "") == cuenta)
						{
							mios.Add(entrada);
						}
						else
						{
							borrar.Add(id);
							descartados++;
						}
					}
				}
			});
			string estado = ((mios.Count == 0) ? Messages.BcE() : Messages.aEW());
			int mandados = 0;
			int indice = 0;
			while (indice < mios.Count)
			{
				JsonArray lote = new JsonArray(default(JsonNodeOptions?));
				List<string> ids = new List<string>();
				// The byte count starts at 16 to allow for the wrapper object around the array.
				// Each entry then adds its JSON size plus 1 for the comma. For example, with
				// 400-byte entries, 122 fit (16 + 122×401 = 48938), and the 123rd would reach
				// 49339, which is more than 49152.
				int bytes = 16;
				while (indice < mios.Count && ids.Count < PorEnvio)
				{
					// The entry is copied by serializing and parsing it again. Removing the
					// account field from the copy leaves the objects in mios untouched, and the
					// Unauthorized branch still reads their ids.
					JsonObject entrada = (JsonObject)JsonNode.Parse(mios[indice].ToJsonString())!;
					entrada.Remove(Messages.wF());
					int byteCount = Encoding.UTF8.GetByteCount(entrada.ToJsonString()) + 1;
					// The first entry of a batch is always accepted, even if it alone is over the
					// limit, so the loop always moves forward.
					if (ids.Count > 0 && bytes + byteCount > BytesPorEnvio)
					{
						break;
					}
					bytes += byteCount;
					ids.Add(entrada[Messages.atg()]!.GetValue<string>());
					lote.Add(entrada);
					indice++;
				}
				string body = new JsonObject(default(JsonNodeOptions?))
				{
					[Messages.bVT()] = lote
				}.ToJsonString();
				HttpStatusCode? httpStatusCode = null;
				try
				{
					using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + Messages.bVt())
					{
						Content = new StringContent(body, Encoding.UTF8, Messages.BPr())
					};
					// The raw token goes only in the request header. The queued lines carry only
					// its hashed label, and that label is removed from the body.
					request.Headers.Add(Messages.Bpn(), Messages.BpO() + token);
					using HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(continueOnCapturedContext: false);
					httpStatusCode = response.StatusCode;
				}
				catch
				{
					// A network error, a timeout or a cancellation stops the loop. Batches that
					// were not sent stay in the queue for the next call.
					estado = Messages.bVU();
					break;
				}
				if (httpStatusCode == HttpStatusCode.OK)
				{
					foreach (string id in ids)
					{
						borrar.Add(id);
					}
					mandados += ids.Count;
					continue;
				}
				if (httpStatusCode == HttpStatusCode.Unauthorized)
				{
					// An Unauthorized response discards every entry of this account. Only those
					// not already confirmed are counted, which is the total minus mandados.
					foreach (JsonObject mio in mios)
					{
						borrar.Add(mio[Messages.atg()]!.GetValue<string>());
					}
					descartados += mios.Count - mandados;
					estado = Messages.bVu();
					break;
				}
				// Bad Request and Request Entity Too Large discard only this batch, and sending
				// continues with the next one.
				if (httpStatusCode == HttpStatusCode.RequestEntityTooLarge || httpStatusCode == HttpStatusCode.BadRequest)
				{
					foreach (string id in ids)
					{
						borrar.Add(id);
					}
					descartados += ids.Count;
					continue;
				}
				// Any other status code stops the loop and leaves the remaining lines queued. The
				// numeric code is added to the status text.
				int codigo = (int)httpStatusCode!.Value;
				estado = Messages.bVV() + codigo;
				break;
			}
			int quedan = 0;
			if (borrar.Count > 0)
			{
				// The queue is read again under the mutex, so lines appended while the upload was
				// running are kept. Lines with no readable id are dropped in this rewrite as well.
				EnExclusiva(() =>
				{
					if (!File.Exists(Pendientes))
					{
						return;
					}
					List<string> restantes = new List<string>();
					foreach (string linea in File.ReadAllLines(Pendientes, Encoding.UTF8))
					{
						string id = Parsear(linea)?[Messages.atg()]?.GetValue<string>() ?? "";
						if (id.Length > 0 && !borrar.Contains(id))
						{
							restantes.Add(linea);
						}
					}
					// An empty queue deletes the file instead of leaving a zero-length one behind.
					if (restantes.Count == 0)
					{
						File.Delete(Pendientes);
					}
					else
					{
						File.WriteAllLines(Pendientes, restantes, new UTF8Encoding(false));
					}
					quedan = restantes.Count;
				});
			}
			else
			{
				// With nothing to delete, the file is not rewritten, and the count is simply read
				// again.
				quedan = CuantosPendientes();
			}
			return new Envio(mandados, descartados, quedan, estado);
		}
		catch
		{
			// Any failure that was not expected reports nothing sent and nothing discarded, and
			// leaves the queue untouched.
			return new Envio(0, 0, CuantosPendientes(), Messages.bVv());
		}
		finally
		{
			Interlocked.Exchange(ref _enviando, 0);
		}
	}

	private static JsonObject NuevaLinea(string tipo, string revit, string version, DateTime inicio, double segundos, string cuenta)
	{
		return new JsonObject(default(JsonNodeOptions?))
		{
			[Messages.atg()] = Guid.NewGuid().ToString("D"),
			[Messages.Xp()] = tipo,
			[Messages.atH()] = revit,
			[Messages.wY()] = version,
			[Messages.HA()] = FormatoFecha(inicio),
			[Messages.atk()] = Math.Round(Math.Max(0.0, segundos), 1),
			[Messages.wF()] = cuenta
		};
	}

	/// <summary>Anota como línea terminada una sesión de Revit, con su
	/// duración hasta <paramref name="fin" /> (con un tope de 14 días) y el
	/// <paramref name="resultado" /> dado. Sin cuenta no anota nada.</summary>
	private static void CerrarSesion(JsonObject sesion, DateTime fin, string resultado, string? cuenta)
	{
		// A non-empty account passed in replaces the one saved with the session. Preparar passes
		// an empty string, so it always uses the saved one.
		string cuentaSesion = cuenta ?? "";
		if (cuentaSesion.Length == 0)
		{
			cuentaSesion = sesion[Messages.wF()]?.GetValue<string>() ?? "";
		}
		if (cuentaSesion.Length == 0)
		{
			return;
		}
		// If the start time cannot be read, the start is set to the end, which gives a duration of
		// 0.
		DateTime inicio = LeerFecha(sesion[Messages.HA()]?.GetValue<string>()) ?? fin;
		// The duration is capped at 1209600 seconds, which is 14 days, so a session file left
		// behind for a long time cannot report a huge length.
		JsonObject linea = NuevaLinea(Messages.atH(), sesion[Messages.atH()]?.GetValue<string>() ?? "", sesion[Messages.wY()]?.GetValue<string>() ?? "", inicio, Math.Min((fin - inicio).TotalSeconds, 1209600.0), cuentaSesion);
		// The line reuses the session's id, so a closed session appears in the queue under the id
		// it was given when it opened.
		linea[Messages.atg()] = sesion[Messages.atg()]?.GetValue<string>() ?? linea[Messages.atg()]!.GetValue<string>();
		linea[Messages.atL()] = resultado;
		Anotar(linea);
	}

	/// <summary>Anota una línea en la cola local, en exclusiva entre los
	/// varios Revit. Cualquier fallo se traga.</summary>
	private static void Anotar(JsonObject entrada)
	{
		try
		{
			Directory.CreateDirectory(Carpeta);
			// Each line ends with a newline, which gives one JSON object per line. Parsear and
			// ReadAllLines rely on this.
			string linea = entrada.ToJsonString() + Environment.NewLine;
			EnExclusiva(() => File.AppendAllText(Pendientes, linea, new UTF8Encoding(false)));
		}
		catch
		{
		}
	}

	/// <summary>Hace <paramref name="cuelga" /> uno a uno entre los varios Revit.
	/// Si el mutex no llega a tiempo, no se hace; cualquier fallo se traga.</summary>
	private static void EnExclusiva(Action cuelga)
	{
		using Mutex mutex = new Mutex(initiallyOwned: false, "Global\\MelteLor-RegistroUso");
		// A named global mutex makes every Revit process on the machine take turns on the same
		// queue and session files.
		bool obtenido = false;
		try
		{
			try
			{
				// The wait is limited to 1.5 seconds. After a timeout the action is not run at
				// all, so the caller silently skips its write.
				obtenido = mutex.WaitOne(1500);
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex means its holder died while holding it, but ownership still
				// passes to this thread, so the action runs and the mutex is released.
				obtenido = true;
			}
			if (obtenido)
			{
				cuelga();
			}
		}
		catch
		{
		}
		finally
		{
			// The mutex is released only if it was obtained, because releasing a mutex this thread
			// does not own throws.
			if (obtenido)
			{
				try
				{
					mutex.ReleaseMutex();
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>¿Sigue vivo el proceso dueño de la sesión? La huella de
	/// arranque evita confundirlo con otro que reutilice el pid.</summary>
	private static bool SigueVivo(JsonObject sesion)
	{
		int pid = sesion[Messages.atI()]?.GetValue<int>() ?? 0;
		// A missing or non-positive pid counts as dead, so the session is closed.
		if (pid <= 0)
		{
			return false;
		}
		try
		{
			using Process proceso = Process.GetProcessById(pid);
			string guardada = sesion[Messages.ati()]?.GetValue<string>() ?? "";
			string actual = HuellaArranque(proceso);
			// If either start time is unknown, the process counts as alive, so a session is not
			// closed without proof. If both are known, they must match exactly.
			return guardada.Length == 0 || actual.Length == 0 || guardada == actual;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>Huella del arranque del proceso: su hora de inicio en UTC;
	/// vacía si no se puede leer.</summary>
	private static string HuellaArranque(Process proceso)
	{
		try
		{
			// Reading StartTime can throw for processes whose details cannot be read, and that
			// case gives an empty fingerprint.
			DateTime startTime = proceso.StartTime;
			startTime = startTime.ToUniversalTime();
			return startTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
		}
		catch
		{
			return "";
		}
	}

	/// <summary>Fecha UTC con milisegundos.</summary>
	private static string FormatoFecha(DateTime fecha)
	{
		// Uses the same fixed format as the start-time fingerprint. A DateTime with Kind
		// Unspecified is treated as local time by ToUniversalTime.
		return fecha.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
	}

	private static DateTime? LeerFecha(string? texto)
	{
		// With AssumeUniversal and AdjustToUniversal, strings ending in Z, and strings with no
		// offset, both come back as UTC. Null or unreadable text gives null.
		if (!DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result))
		{
			return null;
		}
		return result;
	}

	/// <summary>Parte una línea de la cola; <c>null</c> si no es un objeto.</summary>
	private static JsonObject? Parsear(string linea)
	{
		// Blank lines give null, so a newline at the end of the file does not count as a damaged
		// entry.
		if (string.IsNullOrWhiteSpace(linea))
		{
			return null;
		}
		try
		{
			return JsonNode.Parse(linea) as JsonObject;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Resultado de un envío.</summary>
	public sealed record Envio(int Mandados, int Descartados, int Quedan, string Estado);
}
