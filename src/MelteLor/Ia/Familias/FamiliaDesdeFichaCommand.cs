/*
 * Family from a datasheet. After the licence gate, QuoteDialog takes the datasheet and an optional
 * photo. Its Cotizar step asks the AI (ClienteIa) to classify the sheet; its Generar step asks for
 * the recipe under RecipeJson's rules and schema, normalises it, and ConstructorFamilia builds and
 * saves the family beside the project. Once the dialog closes, the family is loaded into the project
 * and one instance is placed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using MelteLor.Ia.Nube;
using Quoting;

namespace MelteLor.Ia.Familias;

/// <summary>Comando «Familia desde ficha»: ficha técnica -> receta (IA) -> familia cargada y colocada.</summary>
[Transaction(TransactionMode.Manual)]
public class FamiliaDesdeFichaCommand : ComandoSeguro
{
    /// <summary>Créditos que cuesta clasificar la ficha.</summary>
    private const int CostoCotizar = 1;
    /// <summary>Tamaño máximo de un adjunto.</summary>
    private const long MaximoBytes = 20L * 1024 * 1024;

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
        UIApplication uiApp = commandData.Application;
        UIDocument uiDoc = uiApp.ActiveUIDocument;
        if (uiDoc == null || uiDoc.Document.IsFamilyDocument) { message = Mensajes.NoProyecto; return Result.Failed; }

        ConstructorFamilia.Resultado? hecho = null;
        var dialogo = new QuoteDialog(uiApp.MainWindowHandle, ConstructorFamilia.Categorias);
        dialogo.Cotizar = ct => Cotizar(Adjuntos(dialogo), ct);
        dialogo.Generar = async (cot, ct) =>
        {
            dialogo.SetStageState(0, StageState.Hecho);
            dialogo.SetStageState(1, StageState.Activo);
            JsonObject receta = await LeerReceta(Adjuntos(dialogo), cot, dialogo.Nombre, dialogo.Categoria, ct);
            dialogo.SetStageState(1, StageState.Hecho);
            dialogo.SetStageState(2, StageState.Activo);
            hecho = Construir(uiApp.Application, receta, Carpeta(uiDoc.Document));
            dialogo.SetStageState(2, StageState.Hecho);
            dialogo.SetStageState(3, StageState.Hecho);
            if (hecho.Vista != null) dialogo.SetFamiliaPreview(hecho.Vista);
            dialogo.ShowSummary(Path.GetFileNameWithoutExtension(hecho.Ruta), hecho.Avisos);
        };
        // Only the dialog's last button (after the summary) accepts; closing it leaves the family unplaced.
        if (!dialogo.ShowModal() || hecho == null) return Result.Cancelled;

        FamilyInstance? ejemplar = Colocar(uiDoc.Document, hecho.Ruta, XYZ.Zero);
        if (ejemplar == null) { message = hecho.Ruta; return Result.Failed; }
        uiDoc.Selection.SetElementIds(new List<ElementId> { ejemplar.Id });
        return Result.Succeeded;
    }

    /// <summary>Lee un archivo como adjunto: PDF tal cual, imágenes por ImagenUtil.</summary>
    public static Adjunto LoadAttachment(string ruta)
    {
        var info = new FileInfo(ruta);
        if (!info.Exists) throw new ErrorIa("No se encontró el archivo " + ruta);
        if (info.Length > MaximoBytes) throw new ErrorIa("El archivo pasa de 20 MB: " + info.Name);
        return string.Equals(info.Extension, ".pdf", StringComparison.OrdinalIgnoreCase)
            ? new Adjunto(File.ReadAllBytes(ruta), "application/pdf", info.Name)
            : ImagenUtil.DesdeArchivo(ruta);
    }

    /// <summary>La ficha y, si la hay, la foto, en ese orden.</summary>
    private static List<Adjunto> Adjuntos(QuoteDialog dialogo)
    {
        var lista = new List<Adjunto> { dialogo.Ficha };
        if (dialogo.Foto != null) lista.Add(dialogo.Foto);
        return lista;
    }

    /// <summary>Clasifica la ficha: producto, categoría, nivel de detalle y costo estimado.</summary>
    private static async Task<RecipeResult> Cotizar(IReadOnlyList<Adjunto> adjuntos, CancellationToken ct)
    {
        JsonObject r = await ClienteIa.LeerConClaude("familia-cotizar", CostoCotizar, RecipeJson.SistemaCotizar,
            RecipeJson.BuildUserPrompt(string.Join(", ", adjuntos.Select(a => a.Nombre)), "", null),
            adjuntos, "cotizar", "Clasifica la ficha", RecipeJson.ParseSchemaObject(), ct);
        string Texto(string k) => (r[k] as JsonValue)?.ToString() ?? "";
        int Entero(string k) => r[k] is JsonValue v && v.TryGetValue(out int n) ? n : 0;
        return new RecipeResult
        {
            Producto = Texto("producto"),
            Categoria = Texto("categoria"),
            Nivel = Texto("nivel"),
            Motivo = Texto("motivo"),
            Costo = CostoCotizar,
            EstimadoUnidad = Entero("costo"),
            Unidades = (r["unidades"] as JsonArray)?.Select(u => u?.ToString() ?? "").ToList() ?? new List<string>(),
            AdjuntosUtiles = adjuntos.ToList(),
        };
    }

    /// <summary>Pide la receta bajo las reglas y el esquema de RecipeJson, con el nombre y la categoría elegidos.</summary>
    internal static async Task<JsonObject> LeerReceta(IReadOnlyList<Adjunto> adjuntos, RecipeResult cot, string nombre, string categoria, CancellationToken ct)
    {
        JsonObject receta = await ClienteIa.LeerConClaude("familia-receta", Math.Max(Costos.FamiliaMinimo, cot.EstimadoUnidad * Math.Max(1, cot.Unidades.Count)),
            RecipeJson.SistemaReceta, RecipeJson.BuildUserPrompt(RecipeJson.Reglas, cot.Producto, categoria),
            cot.AdjuntosUtiles ?? adjuntos.ToList(), "receta", "Receta de la familia",
            (JsonObject)JsonNode.Parse(RecipeJson.EsquemaRecetaTexto)!, ct);
        if (nombre.Length > 0) receta[Resources.Messages.iI()] = nombre;
        receta[Resources.Messages.aHE()] = categoria;
        return receta;
    }

    /// <summary>Normaliza la receta y construye la familia en la carpeta dada.</summary>
    internal static ConstructorFamilia.Resultado Construir(Autodesk.Revit.ApplicationServices.Application app, JsonObject receta, string carpeta)
        => ConstructorFamilia.Construir(app, RecipeJson.NormalizeRecipe(receta), carpeta);

    /// <summary>Carpeta «Familias» junto al proyecto, o en Documentos si el proyecto no está guardado.</summary>
    private static string Carpeta(Document doc) => Path.Combine(
        string.IsNullOrEmpty(doc.PathName) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(doc.PathName)!,
        "Familias");

    /// <summary>Carga la familia guardada (o toma la ya cargada con su nombre) y coloca un ejemplar de su primer tipo en el punto dado.</summary>
    internal static FamilyInstance? Colocar(Document doc, string ruta, XYZ punto)
    {
        using var t = new Transaction(doc, "Familia desde ficha");
        t.Start();
        if (!doc.LoadFamily(ruta, out Family familia) || familia == null)
            familia = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == Path.GetFileNameWithoutExtension(ruta))!;
        if (familia == null) { t.RollBack(); return null; }
        var tipo = familia.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
        if (tipo == null) { t.RollBack(); return null; }
        if (!tipo.IsActive) tipo.Activate();
        var ejemplar = doc.Create.NewFamilyInstance(punto, tipo, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        t.Commit();
        return ejemplar;
    }
}
