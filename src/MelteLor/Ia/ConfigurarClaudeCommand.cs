/*
 * Writes an entry for the add-in's assistant server into every desktop chat app settings file
 * found on the machine. DireccionesConfigMcp picks the target files. Ejecutar first checks that
 * the server executable sits beside the add-in assembly. For each file it then makes a timestamped
 * backup, merges the entry under mcpServers while keeping all other keys, and rewrites the file
 * indented. Files are handled one at a time, so an exception part-way leaves earlier files
 * updated, later ones untouched, and the command returning Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Icons;
using MelteLor.Comun;

namespace MelteLor.Ia
{
    /// <summary>
    /// Registra el servidor MCP de MelteLor en las configuraciones de Claude Desktop del PC del usuario.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ConfigurarClaudeCommand : ComandoSeguro
    {
        /// <summary>
        /// Key under mcpServers; running the command again overwrites this same entry rather than
        /// adding a second one.
        /// </summary>
        public const string NombreServidor = "meltelor-revit";

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Result.Cancelled;
            }

            try
            {
                string node = RutaServidorMcp();
                // Checked before any settings file is touched, so a missing executable leaves
                // everything on disk unchanged.
                if (!File.Exists(node))
                {
                    TaskDialog.Show("MelteLor — Configurar integración", "No se encuentra el servidor MCP:\n" + node + "\n\nReinstala MelteLor.");
                    return Result.Cancelled;
                }

                var rutas = DireccionesConfigMcp();
                var actualizadas = new List<string>();

                foreach (string ruta in rutas)
                {
                    // Needed for the default path, which is included even when its folder does not
                    // exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                    JsonObject root = new JsonObject();
                    if (File.Exists(ruta))
                    {
                        string original = File.ReadAllText(ruta);
                        // The backup is taken before parsing, so a file holding invalid JSON is
                        // still copied before JsonNode.Parse throws and the command fails.
                        File.Copy(ruta, ruta + ".meltelor-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                        // An empty or whitespace-only file starts from a fresh object. So does
                        // valid JSON whose root is not an object, such as an array; its old
                        // content then survives only in the backup.
                        if (!string.IsNullOrWhiteSpace(original) &&
                            JsonNode.Parse(original) is JsonObject existente)
                        {
                            root = existente;
                        }
                    }

                    // An mcpServers value that is missing or not an object is replaced by an empty
                    // object, dropping whatever was there.
                    JsonObject servidores = root["mcpServers"] as JsonObject;
                    if (servidores == null)
                    {
                        servidores = new JsonObject();
                        root["mcpServers"] = servidores;
                    }
                    // The entry stores the executable path under command, with an empty args array.
                    servidores[NombreServidor] = new JsonObject
                    {
                        ["command"] = node,
                        ["args"] = new JsonArray()
                    };

                    File.WriteAllText(ruta, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    actualizadas.Add(ruta);
                }

                var dialogo = new TaskDialog("MelteLor — Configurar integración")
                {
                    MainInstruction = "Listo",
                    MainContent = "MelteLor documenta el endpoint HTTP en estas configuraciones MCP:\n" +
                                  string.Join("\n", actualizadas) +
                                  "\n\nEndpoint:\n" + node + "\n\nSi una app no lista las herramientas, reiníciala para que vuelva a leer su configuración.",
                    FooterText = "La app MelteLor MCP.exe ya no es necesaria para esta conexión: no requiere pip, venv ni puente local."
                };
                dialogo.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Ruta del servidor MCP, junto al ensamblado del complemento.</summary>
        public static string RutaServidorMcp()
            => Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location)!, "mcp", "meltelor-revit-mcp.exe");

        // Configuración de Claude Desktop instalado "a secas" (ApplicationData) y de las instalaciones
        // empaquetadas (Packages\Claude_*\LocalCache\Roaming\Claude). La primera se incluye si su
        // carpeta existe o si no se ha encontrado ninguna otra.
        private static List<string> DireccionesConfigMcp()
        {
            var rutas = new List<string>();
            string normal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         "Claude", "claude_desktop_config.json");
            string paquetes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            if (Directory.Exists(paquetes))
            {
                foreach (string dir in Directory.GetDirectories(paquetes, "Claude_*"))
                {
                    string claude = Path.Combine(dir, "LocalCache", "Roaming", "Claude");
                    if (Directory.Exists(claude))
                        rutas.Add(Path.Combine(claude, "claude_desktop_config.json"));
                }
            }
            // Inserting at 0 puts the default path first. With one packaged folder found and no
            // default folder, the list holds only the packaged file. With no packaged folder, it
            // holds only the default path even if that folder is missing, so the list is never
            // empty.
            if (Directory.Exists(Path.GetDirectoryName(normal)) || rutas.Count == 0)
                rutas.Insert(0, normal);
            return rutas;
        }
    }
}
