/*
 * Bundles a correction proposal: the run settings and fingerprint that produced it, the route
 * preview, any network conflicts and a summary text.
 */
using System;
using System.Collections.Generic;

namespace MelteLor
{
    /// <summary>
    /// Complete MEP correction proposal.  The settings travel with the preview
    /// so a checker can approve exactly the geometry, references and connector
    /// choices that produced the visible result.
    /// </summary>
    public sealed class MepCorrectionProposal
    {
        /// <summary>
        /// Settings and Fingerprint are internal and init-only, so only this assembly can set them,
        /// and only while the object is being created.
        /// </summary>
        internal PipeRunDefinition Settings { get; init; } = new PipeRunDefinition();
        internal string Fingerprint { get; init; } = string.Empty;
        /// <summary>
        /// Every property defaults to an empty, non-null value.
        /// </summary>
        public MepRoutePreview Preview { get; init; } = new MepRoutePreview();
        public IReadOnlyList<NetworkDiagnostic> Conflicts { get; init; } = Array.Empty<NetworkDiagnostic>();
        public string Summary { get; init; } = string.Empty;
    }
}
