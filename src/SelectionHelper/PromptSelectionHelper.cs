/*
 * Wraps each Revit Selection pick call as an extension method that shows PickObjectOverlayWindow
 * for the duration of the pick. Every wrapper follows the same order: take the main window handle
 * of the running process, build the overlay with the prompt, show it non-modally, then make the
 * blocking Revit call with the same prompt text. The using block closes the overlay both when the
 * pick returns and when it throws, so an Esc cancel still reaches the caller as
 * OperationCanceledException with the overlay gone.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Diagnostics;

namespace LanvoRo.SelectionHelper
{
    public static class PromptSelectionHelper
    {
        /// <summary>
        /// Wrapper for PickObject that displays a floating prompt window.
        /// </summary>
        public static Reference PickObjectWithPrompt(this Selection selection, ObjectType objectType, string promptMessage = "Please select an object...")
        {
            // MainWindowHandle is IntPtr.Zero when the process has no main window, in which case
            // the overlay keeps its XAML placement instead of covering Revit's monitor.
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage))
            {
                overlay.Show();
                return selection.PickObject(objectType, promptMessage);
            }
        }

        /// <summary>
        /// Wrapper for PickObject with a filter that displays a floating prompt window.
        /// </summary>
        public static Reference PickObjectWithPrompt(this Selection selection, ObjectType objectType, ISelectionFilter filter, string promptMessage = "Please select an object...")
        {
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            // No sub-prompt is passed, so the overlay shows its single-pick Esc hint.
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage))
            {
                overlay.Show();
                return selection.PickObject(objectType, filter, promptMessage);
            }
        }

        /// <summary>
        /// Wrapper for PickObjects that displays a floating prompt window.
        /// </summary>
        public static IList<Reference> PickObjectsWithPrompt(this Selection selection, ObjectType objectType, string promptMessage = "Please select objects...", string subPrompt = null)
        {
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            // Marking the overlay as multiple with a null subPrompt shows the hint to click Finish
            // on the Options Bar, which is how a multi-element pick is completed.
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage, isMultiple: true, customSubPrompt: subPrompt))
            {
                overlay.Show();
                return selection.PickObjects(objectType, promptMessage);
            }
        }

        /// <summary>
        /// Wrapper for PickObjects with a filter that displays a floating prompt window.
        /// </summary>
        public static IList<Reference> PickObjectsWithPrompt(this Selection selection, ObjectType objectType, ISelectionFilter filter, string promptMessage = "Please select objects...", string subPrompt = null)
        {
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage, isMultiple: true, customSubPrompt: subPrompt))
            {
                overlay.Show();
                return selection.PickObjects(objectType, filter, promptMessage);
            }
        }

        /// <summary>
        /// Wrapper for PickElementsByRectangle with a filter that displays a floating prompt window.
        /// </summary>
        public static IList<Element> PickElementsByRectangleWithPrompt(this Selection selection, Autodesk.Revit.UI.Selection.ISelectionFilter filter, string promptMessage = "Please select elements by rectangle...", string subPrompt = "Drag a rectangle in the view to select, or press ESC to cancel")
        {
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            // Rectangle picks also mark the overlay as multiple, but the default subPrompt is
            // non-null, so the Finish hint appears only when a caller passes null explicitly.
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage, isMultiple: true, customSubPrompt: subPrompt))
            {
                overlay.Show();
                return selection.PickElementsByRectangle(filter, promptMessage);
            }
        }

        /// <summary>
        /// Wrapper for PickElementsByRectangle that displays a floating prompt window.
        /// </summary>
        public static IList<Element> PickElementsByRectangleWithPrompt(this Selection selection, string promptMessage = "Please select elements by rectangle...", string subPrompt = "Drag a rectangle in the view to select, or press ESC to cancel")
        {
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage, isMultiple: true, customSubPrompt: subPrompt))
            {
                overlay.Show();
                return selection.PickElementsByRectangle(promptMessage);
            }
        }

        /// <summary>
        /// Wrapper for PickPoint that displays a floating prompt window.
        /// </summary>
        public static XYZ PickPointWithPrompt(this Selection selection, string promptMessage = "Please select a point...", string subPrompt = "Press ESC to cancel")
        {
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage, isMultiple: false, customSubPrompt: subPrompt))
            {
                overlay.Show();
                return selection.PickPoint(promptMessage);
            }
        }

        /// <summary>
        /// Wrapper for PickPoint with snap settings that displays a floating prompt window.
        /// </summary>
        public static XYZ PickPointWithPrompt(this Selection selection, ObjectSnapTypes snapSettings, string promptMessage = "Please select a point...", string subPrompt = "Press ESC to cancel")
        {
            // The snap settings go only to Revit's PickPoint; the overlay is built exactly as in
            // the overload above.
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage, isMultiple: false, customSubPrompt: subPrompt))
            {
                overlay.Show();
                return selection.PickPoint(snapSettings, promptMessage);
            }
        }
        /// <summary>
        /// Wrapper for PickBox that displays a floating prompt window.
        /// </summary>
        public static PickedBox PickBoxWithPrompt(this Selection selection, PickBoxStyle style, string promptMessage = "Please select a region...", string subPrompt = "Drag a rectangle in the view to select, or press ESC to cancel")
        {
            var revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            // The style goes straight to PickBox; the overlay treats a box pick as a single pick,
            // while its default subPrompt still describes dragging a rectangle.
            using (var overlay = new PickObjectOverlayWindow(revitHwnd, promptMessage, isMultiple: false, customSubPrompt: subPrompt))
            {
                overlay.Show();
                return selection.PickBox(style, promptMessage);
            }
        }
    }
}
