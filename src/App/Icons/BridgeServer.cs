/*
 * Runs a local HTTP listener that checks a header token on every request and hands accepted
 * commands to Revit's API thread through a queue and an ExternalEvent. StartServer takes the first
 * free port from PuertoBase upward, makes a fresh token, and writes port, token and process id to
 * the connection file before the accept loop starts. ProcessRequestAsync runs on thread-pool
 * threads: it enqueues a QueuedCommand, raises the event, and awaits that command's
 * TaskCompletionSource. Execute, which Revit calls on its own thread, drains the queue. Stop
 * closes the listener, deletes the file and fails whatever is still queued.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Annotations;
using Autodesk.Revit.UI;

namespace App.Icons;

/// <summary>
/// Servidor HTTP local que recibe pedidos de herramientas externas.
///
/// Revit tiene un solo hilo de API y no permite invocarlo directo, por eso cada
/// pedido se encola y se atiende en ese hilo mediante un ExternalEvent.
///
/// El puerto se busca desde 48990 hacia arriba y el puerto y el token quedan en
/// un archivo de conexion dentro de %APPDATA%; cada pedido debe traer el token.
/// </summary>
internal sealed class BridgeServer : IExternalEventHandler
{
    /// <summary>
    /// The scan stops before 49000, so at most ten ports are tried.
    /// </summary>
    public const int PuertoBase = 48990;

	private static BridgeServer _instancia;
	private static ExternalEvent _evento;
	private HttpListener _http;
	private int _puerto;
	/// <summary>
	/// Request threads write to this queue and the Revit thread drains it, so both sides use it
	/// without a lock.
	/// </summary>
	private readonly ConcurrentQueue<QueuedCommand> _cola = new ConcurrentQueue<QueuedCommand>();
	private string _token = Resources.Messages.bu();

	/// <summary>
	/// This is how long a request waits for its command before trying to cancel it.
	/// </summary>
	private static readonly TimeSpan Limite = TimeSpan.FromSeconds(180.0);

	/// <summary>
	/// This extra wait applies only when cancelling fails because Execute has already claimed the
	/// command.
	/// </summary>
	private static readonly TimeSpan LimiteExtra = TimeSpan.FromSeconds(15.0);

	public static bool Activo => _instancia?._http?.IsListening ?? false;

	public static int Puerto => _instancia?._puerto ?? 0;

	public static string ArchivoConexion => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Messages.u(), "conexion.json");

	public static void EnsureInstance()
	{
		if (_instancia == null)
		{
			_instancia = new BridgeServer();
			// The event is bound to this instance, so every Raise leads Revit to call Execute
			// below.
			_evento = ExternalEvent.Create(_instancia);
		}
	}

	/// <summary>
	/// Levanta el servidor y devuelve el texto con el puerto. Llamar sobre el hilo de Revit.
	/// </summary>
	public static string StartServer()
	{
		EnsureInstance();
		BridgeServer servidor = _instancia;
		// Starting again while listening keeps the current token, so the existing connection file
		// stays valid.
		if (Activo)
		{
			return string.Format(Resources.Messages.ahM(), servidor._puerto);
		}
		// Each start makes a new token, so a connection file left from an earlier run no longer
		// authenticates.
		servidor._token = ValueHelpers.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
		Exception ex = null;
		for (int j = PuertoBase; j < 49000; j++)
		{
			HttpListener httpListener = new HttpListener();
			httpListener.Prefixes.Add(string.Format(Resources.Messages.ahm(), j));
			try
			{
				httpListener.Start();
			}
			catch (Exception ex2)
			{
				ex = ex2;
				httpListener.Close();
				continue;
			}
			servidor._http = httpListener;
			servidor._puerto = j;
			break;
		}
		// This is null only if every port failed; ex then holds the last failure.
		if (servidor._http == null)
		{
			throw new InvalidOperationException(Resources.Messages.ahN() + ex?.Message);
		}
		Directory.CreateDirectory(Path.GetDirectoryName(ArchivoConexion));
		string contents = JsonSerializer.Serialize(new
		{
			puerto = servidor._puerto,
			token = servidor._token,
			pid = Environment.ProcessId
		}, (JsonSerializerOptions)null);
		File.WriteAllText(ArchivoConexion, contents);
		// The accept loop runs on the thread pool, so StartServer returns at once.
		Task.Run(servidor.ListenAsync);
		return string.Format(Resources.Messages.ahn(), servidor._puerto);
	}

	public static void Stop()
	{
		BridgeServer servidor = _instancia;
		if (servidor?._http != null)
		{
			try
			{
				servidor._http.Stop();
				servidor._http.Close();
			}
			catch
			{
			}
			// Clearing this makes Activo false and lets StartServer run again; calling Stop when
			// nothing was started does nothing.
			servidor._http = null;
			try
			{
				if (File.Exists(ArchivoConexion))
				{
					File.Delete(ArchivoConexion);
				}
			}
			catch
			{
			}
			// Failing the pending commands lets their waiting requests answer now instead of
			// waiting out Limite.
			while (servidor._cola.TryDequeue(out var result))
			{
				result.Tcs.TrySetException(new OperationCanceledException(Resources.Messages.ahO()));
			}
		}
	}

	private async Task ListenAsync()
	{
		// The loop keeps its own reference; after Stop, GetContextAsync throws and the loop ends.
		HttpListener http = _http;
		while (http != null && http.IsListening)
		{
			HttpListenerContext contextAsync;
			try
			{
				contextAsync = await http.GetContextAsync();
			}
			catch
			{
				break;
			}
			// Requests are not awaited here, so a slow command does not block later requests.
			_ = Task.Run(() => ProcessRequestAsync(contextAsync));
		}
	}

	private async Task ProcessRequestAsync(HttpListenerContext ctx)
	{
		int status = 200;
		object data;
		try
		{
			// Every route needs the token; a missing header reads as null and is rejected.
			if (ctx.Request.Headers[Resources.Messages.Bnw()] != _token)
			{
				status = 401;
				data = new
				{
					ok = false,
					error = Resources.Messages.BnX()
				};
			}
			else if (ctx.Request.HttpMethod == Resources.Messages.Bnx() && ctx.Request.Url?.AbsolutePath == Resources.Messages.BnY())
			{
				// The status route answers without going through the Revit queue.
				data = new
				{
					ok = true,
					producto = Resources.Messages.u(),
					version = typeof(BridgeServer).Assembly.GetName().Version?.ToString()
				};
			}
			else if (!(ctx.Request.HttpMethod == Resources.Messages.Bny()) || !(ctx.Request.Url?.AbsolutePath == Resources.Messages.BnZ()))
			{
				status = 404;
				data = new
				{
					ok = false,
					error = Resources.Messages.BOC()
				};
			}
			else
			{
				using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
				{
					string json = await reader.ReadToEndAsync();
					using (JsonDocument doc = JsonDocument.Parse(json))
					{
						// If the tool property is missing, GetProperty throws, and the catch below
						// turns that into a 500.
						string herramienta = doc.RootElement.GetProperty(Resources.Messages.Bnz()).GetString() ?? Resources.Messages.bu();
						// The element is cloned because doc is disposed before Execute reads the
						// arguments on the Revit thread; if the property is absent, a default
						// element is passed.
						JsonElement argumentos = doc.RootElement.TryGetProperty(Resources.Messages.BOA(), out var valor) ? valor.Clone() : default;
						QueuedCommand next = new QueuedCommand(herramienta, argumentos);
						_cola.Enqueue(next);
						_evento.Raise();
						Task completada = await Task.WhenAny(new Task[2] { next.Tcs.Task, Task.Delay(Limite) });
						// TryCancel succeeds only if Execute has not yet claimed the command; once
						// it succeeds, Execute skips it.
						if (completada != next.Tcs.Task && next.TryCancel())
						{
							data = new
							{
								ok = false,
								error = Resources.Messages.BOa()
							};
						}
						else
						{
							bool sinRespuesta = completada != next.Tcs.Task;
							if (sinRespuesta)
							{
								// For example, a command claimed at 179 s that finishes at 190 s
								// still returns its result. If it is still running at 195 s, the
								// request reports an error, but Revit keeps running the command.
								sinRespuesta = await Task.WhenAny(new Task[2] { next.Tcs.Task, Task.Delay(LimiteExtra) }) != next.Tcs.Task;
							}
							if (sinRespuesta)
							{
								data = new
								{
									ok = false,
									error = Resources.Messages.BOB()
								};
							}
							else if (next.Tcs.Task.IsFaulted)
							{
								data = new
								{
									ok = false,
									error = next.Tcs.Task.Exception.GetBaseException().Message
								};
							}
							else if (next.Tcs.Task.IsCanceled)
							{
								data = new
								{
									ok = false,
									error = Resources.Messages.BOb()
								};
							}
							else
							{
								data = new
								{
									ok = true,
									resultado = next.Tcs.Task.Result
								};
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			status = 500;
			data = new
			{
				ok = false,
				error = ex.Message
			};
		}
		try
		{
			byte[] body = JsonSerializer.SerializeToUtf8Bytes(data, (JsonSerializerOptions)null);
			// The status code and length are set before the body is written.
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = Resources.Messages.BOc();
			ctx.Response.ContentLength64 = body.Length;
			await SystemHelpers.WriteChunkAsync(ctx.Response.OutputStream, body, default(CancellationToken));
			ctx.Response.Close();
		}
		catch
		{
		}
	}

	public void Execute(UIApplication app)
	{
		// One raise can serve several queued commands, because Execute drains the whole queue each
		// time.
		while (_cola.TryDequeue(out var result))
		{
			if (!result.TryClaim())
			{
				continue;
			}
			try
			{
				// An exception from the handler faults the task, and the request reports its
				// message.
				result.Tcs.TrySetResult(ModelRequestHandler.Execute(app, result.Herramienta, result.Argumentos));
			}
			catch (Exception exception)
			{
				result.Tcs.TrySetException(exception);
			}
		}
	}

	public string GetName()
	{
		return Resources.Messages.aho();
	}

	private sealed class QueuedCommand
	{
		/// <summary>
		/// The states are 0 pending, 1 claimed by Execute, and 2 cancelled by a timed-out request.
		/// </summary>
		private int _estado;

		/// <summary>
		/// Continuations run asynchronously, so a waiting request does not resume on the Revit
		/// thread inside Execute.
		/// </summary>
		public TaskCompletionSource<object> Tcs { get; } = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

		public string Herramienta { get; }

		public JsonElement Argumentos { get; }

		public QueuedCommand(string herramienta, JsonElement argumentos)
		{
			Herramienta = herramienta;
			Argumentos = argumentos;
		}

		public bool TryClaim()
		{
			// CompareExchange lets exactly one of TryClaim and TryCancel win for each command.
			return Interlocked.CompareExchange(ref _estado, 1, 0) == 0;
		}

		public bool TryCancel()
		{
			if (Interlocked.CompareExchange(ref _estado, 2, 0) != 0)
			{
				return false;
			}
			Tcs.TrySetCanceled();
			return true;
		}
	}
}
