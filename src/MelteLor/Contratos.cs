/*
 * Declares the contracts through which an assistant can stand in for the forms that produce
 * reinforcement and pipe-slope definitions. It also declares a named command contract and an
 * editing surface for the section sketch. Each provider follows one pattern: it receives the
 * document and the elements already gathered, returns true when it produced a definition, and
 * hands that definition back through a nullable out parameter. Nullable checking is on, so those
 * out parameters and the sketch results carry their null annotations to callers.
 */
#nullable enable
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelteLor
{
    /// <summary>
    /// A request carries a display name and does its work in Execute, which receives the running
    /// UIApplication rather than a single Document.
    /// </summary>
    public interface IMepRequest
    {
        string Name { get; }
        void Execute(UIApplication app);
    }

    /// <summary>
    /// Origen alternativo de la definición de armado de vigas.
    /// El comando original abre su formulario; Revit AI implementa el contrato
    /// y genera la misma definición desde el lenguaje natural.
    /// </summary>
    public interface IBeamConfigurationProvider
    {
        /// <summary>
        /// Gets every chain at once and fills a single definition, so one answer covers the whole
        /// selection; the out value is declared nullable, so a caller reads the bool before
        /// touching it.
        /// </summary>
        bool TryGetDefinition(
            Document doc,
            IReadOnlyList<BeamChain> chains,
            out BeamRebarDefinition? definition);
    }

    /// <summary>
    /// Origen alternativo de la definición de armado de zapatas.
    /// El comando original abre su formulario; Revit AI implementa el contrato
    /// y genera la misma definición desde el lenguaje natural.
    /// </summary>
    public interface IFoundationConfigurationProvider
    {
        bool TryGetDefinition(
            Document doc,
            IReadOnlyList<FoundationGeometry> foundations,
            out FoundationRebarDefinition? definition);
    }

    /// <summary>
    /// Origen alternativo de la definici&#243;n de armado de placas.
    /// El comando original abre su formulario; Revit AI implementa el contrato
    /// y genera la misma definici&#243;n desde el lenguaje natural.
    /// </summary>
    public interface IPlacaConfigurationProvider
    {
        bool TryGetDefinition(
            Document doc,
            IReadOnlyList<PlacaGeometry> placas,
            out PlacaRebarDefinition? definition);
    }

    /// <summary>
    /// Origen alternativo de la definición de armado de columnas.
    /// El comando original abre su formulario; Revit AI implementa el contrato
    /// y genera la misma definición desde el lenguaje natural.
    /// </summary>
    public interface IRebarConfigurationProvider
    {
        bool TryGetDefinition(
            Document doc,
            IReadOnlyList<ColumnGeometry> columns,
            out RebarDefinition? definition);
    }

    /// <summary>Origen alternativo del armado de losas: la definición la entrega Revit AI.</summary>
    public interface ISlabConfigurationProvider
    {
        /// <summary>
        /// Both overloads fill one SlabRebarDefinition, so a list of floors gets a single shared
        /// definition rather than one per floor.
        /// </summary>
        bool TryGetDefinition(Document doc, Floor floor, out SlabRebarDefinition? definition);

        bool TryGetDefinition(Document doc, IReadOnlyList<Floor> floors, out SlabRebarDefinition? definition);
    }

    /// <summary>Origen alternativo de la pendiente de redes: la define Revit AI.</summary>
    public interface INetworkSlopeConfigurationProvider
    {
        bool TryGetDefinition(
            Document doc,
            IReadOnlyList<Pipe> pipes,
            out NetworkSlopeDefinition? definition);
    }

    /// <summary>Un nivel que Revit AI puede editar: su nombre y su detalle.</summary>
    public sealed record NivelCorteIa(string Nombre, string Detalle);

    /// <summary>
    /// API interna y segura del croquis para que Revit AI edite la previsualización
    /// sin atornillarse a la ventana de WPF. El procesador de comandos es un orquestador:
    /// aquí solo expone operaciones de dominio que la UI ya usa.
    /// </summary>
    public interface IDestinoCorteIa
    {
        /// <summary>
        /// Niveles and Actual are get-only here, so this interface offers no way to set the current
        /// level directly.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<NivelCorteIa> Niveles { get; }
        int Actual { get; }

        /// <summary>
        /// Returns a nullable view model and passes text out through motivo; both may be null, so a
        /// caller tests the result before editing with it.
        /// </summary>
        SectionSketchViewModel? Preparar(int indice, out string? motivo);

        /// <summary>
        /// Both values are in centimetres; for example 1.27 and 20 describe a bar 1.27 cm across
        /// placed every 20 cm.
        /// </summary>
        void Horizontal(double diametroCm, double separacionCm);

        void Listo();
    }
}
