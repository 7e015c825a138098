/*
 * Shows network diagnostics in the active view as in-canvas markers at each problem point, plus an
 * outlet marker, and can recolour the affected elements' projection lines. Show always clears the
 * previous overlay first, so one painter holds at most one overlay at a time. It stores the marker
 * control ids and each element's prior override, which lets ClearOverlay remove the markers and
 * restore the earlier overrides in the view that was painted. Marker images are small bitmaps
 * written once to a temp folder and then reused by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor;

namespace App.Icons
{
    /// <summary>
    /// Temporary, view-local feedback for network diagnostics: in-canvas markers and
    /// element overrides that are restored when the overlay is cleared.
    /// </summary>
    internal sealed class OverlayPainter
    {
        /// <summary>
        /// Half the side of the cube passed to ZoomAndCenterRectangle, in the document's internal
        /// length units.
        /// </summary>
        private const double ZoomHalfSize = 4.92;
        private static readonly Color ErrorColor = new Color(230, 60, 40);
        private static readonly Color WarningColor = new Color(235, 170, 45);
        private static readonly Color OutletColor = new Color(78, 201, 176);

        /// <summary>
        /// Ids returned by AddControl; ClearOverlay removes each one.
        /// </summary>
        private readonly List<int> _controls = new List<int>();
        /// <summary>
        /// The override each element had before painting; restoring these undoes the highlight.
        /// </summary>
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _previous =
            new Dictionary<ElementId, OverrideGraphicSettings>();
        /// <summary>
        /// The view whose overrides were changed, so the restore targets that view rather than
        /// whichever view is active when the overlay is cleared.
        /// </summary>
        private ElementId _paintedView = ElementId.InvalidElementId;

        public void Show(UIDocument context, IReadOnlyList<NetworkDiagnostic> diagnostics,
            NetworkEndInfo outlet, bool setZoom)
        {
            // Runs before the view checks, so an earlier overlay is removed even when the active
            // view is missing or is a template.
            ClearOverlay(context);
            if (context == null) return;
            var view = context.ActiveView;
            if (view == null || view.IsTemplate) return;
            ShowControls(context.Document, view, diagnostics, outlet);
            // Element highlighting runs only when setZoom is true; the markers are added either
            // way.
            if (setZoom) ShowFirst(context.Document, view, diagnostics, outlet);
        }

        private void ShowControls(Document document, View view,
            IReadOnlyList<NetworkDiagnostic> diagnostics, NetworkEndInfo outlet)
        {
            var graphics = TemporaryGraphicsManager.GetTemporaryGraphicsManager(document);
            // Errors get the error icon and colour, and every other severity uses the warning
            // ones.
            if (diagnostics != null)
                foreach (var item in diagnostics) Add(graphics, view, item.Point,
                    Png(item.Severity == DiagnosticSeverity.Error ? "error" : "warning",
                        item.Severity == DiagnosticSeverity.Error ? ErrorColor : WarningColor, false),
                    item.Title + Environment.NewLine + item.Detail);
            if (outlet != null)
                Add(graphics, view, outlet.Point, Png("green", OutletColor, true), "节点范围 " + outlet.DisplayName);
        }

        private void Add(TemporaryGraphicsManager graphics, View view, XYZ point, string iconName, string text)
        {
            // Png returns an empty string when the bitmap can't be written; such markers are
            // skipped, as are items without a point.
            if (point == null || iconName.Length == 0) return;
            try
            {
                // A failure in either call is swallowed so that one bad marker doesn't stop the
                // rest, and the id is recorded only after both calls succeed.
                int id = graphics.AddControl(new InCanvasControlData(iconName, point), view.Id);
                RebarFactory.ReserveGraphicsSlot(graphics, id, text);
                _controls.Add(id);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
        }

        private void ShowFirst(Document document, View view,
            IReadOnlyList<NetworkDiagnostic> diagnostics, NetworkEndInfo outlet)
        {
            var targets = new Dictionary<ElementId, OverrideGraphicSettings>();
            if (diagnostics != null)
            {
                var severity = new Dictionary<ElementId, DiagnosticSeverity>();
                // When an element appears in several diagnostics, the larger severity enum value
                // wins; elements no longer in the document are skipped.
                foreach (var item in diagnostics) foreach (var id in item.Elements)
                    if (document.GetElement(id) != null && (!severity.TryGetValue(id, out var old) || item.Severity > old))
                        severity[id] = item.Severity;
                foreach (var pair in severity)
                    targets[pair.Key] = Override(pair.Value == DiagnosticSeverity.Error ? ErrorColor : WarningColor);
            }
            // The outlet's source element is coloured only if it still exists and no diagnostic
            // has already claimed it.
            if (outlet != null && outlet.SourceId != ElementId.InvalidElementId && !targets.ContainsKey(outlet.SourceId)
                && document.GetElement(outlet.SourceId) != null)
                targets[outlet.SourceId] = Override(OutletColor);
            if (targets.Count == 0) return;

            using (var transaction = new Transaction(document, "Highlight network diagnostics"))
            {
                transaction.Start();
                try
                {
                    foreach (var pair in targets)
                    {
                        // The prior override is saved before it is replaced, so ClearOverlay can
                        // put it back.
                        _previous[pair.Key] = view.GetElementOverrides(pair.Key);
                        view.SetElementOverrides(pair.Key, pair.Value);
                    }
                    _paintedView = view.Id;
                    transaction.Commit();
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack();
                    // The rollback leaves the view as it was, so the saved states are dropped and
                    // _paintedView is not set.
                    _previous.Clear();
                }
            }
        }

        /// <summary>
        /// Only projection line colour and a line weight of 7 are set; all other graphics keep the
        /// defaults of a new OverrideGraphicSettings.
        /// </summary>
        private static OverrideGraphicSettings Override(Color color) =>
            new OverrideGraphicSettings().SetProjectionLineColor(color).SetProjectionLineWeight(7);

        public void ClearOverlay(UIDocument context)
        {
            if (context == null) return;
            var document = context.Document;
            // Marker removal is done without a transaction; a failed removal is ignored so the
            // list is still emptied.
            if (_controls.Count > 0)
            {
                var graphics = TemporaryGraphicsManager.GetTemporaryGraphicsManager(document);
                foreach (int id in _controls)
                    try { graphics.RemoveControl(id); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                _controls.Clear();
            }
            if (_previous.Count == 0) return;
            // If the painted view has since been deleted, no restore is attempted, but the saved
            // state is still discarded below.
            if (document.GetElement(_paintedView) is View view)
                using (var transaction = new Transaction(document, "Restore network diagnostics"))
                {
                    transaction.Start();
                    try
                    {
                        // Elements deleted since painting are skipped.
                        foreach (var state in _previous) if (document.GetElement(state.Key) != null)
                            view.SetElementOverrides(state.Key, state.Value);
                        transaction.Commit();
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException)
                    {
                        if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack();
                    }
                }
            // Cleared whether or not the restore succeeded, so a failed restore is never retried.
            _previous.Clear();
            _paintedView = ElementId.InvalidElementId;
        }

        public static void ZoomTo(UIDocument context, XYZ point)
        {
            if (context == null || point == null) return;
            var view = context.ActiveView;
            if (view == null) return;
            // Only an open window that shows the active view is zoomed; if none is open, nothing
            // happens.
            foreach (var ui in context.GetOpenUIViews())
                if (ui.ViewId == view.Id)
                {
                    // The box extends ZoomHalfSize along each axis on both sides of the point, so
                    // it is centred on it.
                    ui.ZoomAndCenterRectangle(new XYZ(point.X - ZoomHalfSize, point.Y - ZoomHalfSize, point.Z - ZoomHalfSize),
                        new XYZ(point.X + ZoomHalfSize, point.Y + ZoomHalfSize, point.Z + ZoomHalfSize));
                    return;
                }
        }

        // A small checked bitmap is sufficient marker icon data for the in-canvas control.
        private static string Png(string name, Color color, bool round)
        {
            try
            {
                // Files go into a fixed folder under the user's temp path and are written only
                // when missing, so later calls reuse the existing file of that name.
                string directory = Path.Combine(Path.GetTempPath(), "MelteLor_BMP_19");
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, name + ".bmp");
                if (!File.Exists(path)) File.WriteAllBytes(path, MarkerBytes(color, round));
                return path;
            }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
        }

        private static byte[] MarkerBytes(Color color, bool round)
        {
            // 822 bytes are the 54-byte header plus 16×16 pixels at 3 bytes each, which is 768.
            var b = new byte[822];
            // BMP header fields: signature, file size, pixel data offset 54, 40-byte info header,
            // then a width and height of 16.
            b[0]=(byte)'B'; b[1]=(byte)'M'; Uint32(2,b.Length); Uint32(10,54); Uint32(14,40); Uint32(18,16); Uint32(22,16);
            // One colour plane, 24 bits per pixel, an image size of 768, and equal horizontal and
            // vertical resolution values.
            Uint16(26,1); Uint16(28,24); Uint32(34,768); Uint32(38,2835); Uint32(42,2835);
            for (int y=0;y<16;y++) for (int x=0;x<16;x++)
            {
                // r is the distance from the pixel to the bitmap centre (7.5, 7.5); round draws a
                // filled disc of radius 6, otherwise a ring between 4.5 and 7. For pixel (7,7), r
                // ≈ 0.71, so it is coloured in the disc and left white in the ring.
                double dx=x-7.5, dy=y-7.5, r=Math.Sqrt(dx*dx+dy*dy);
                bool shown = round ? r <= 6 : r >= 4.5 && r <= 7;
                // Each row takes 48 bytes (16×3, already a multiple of 4, so no padding is
                // needed), with each pixel stored as blue, green, red; pixels outside the shape
                // are white.
                int p=54+y*48+x*3; b[p]=shown?color.Blue:(byte)255; b[p+1]=shown?color.Green:(byte)255; b[p+2]=shown?color.Red:(byte)255;
            }
            return b;

            // Little-endian writers for the header fields.
            void Uint16(int i,int v){b[i]=(byte)(v&255);b[i+1]=(byte)(v>>8&255);}
            void Uint32(int i,int v){b[i]=(byte)(v&255);b[i+1]=(byte)(v>>8&255);b[i+2]=(byte)(v>>16&255);b[i+3]=(byte)(v>>24&255);}
        }
    }
}
