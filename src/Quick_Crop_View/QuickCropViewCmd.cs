/*
 * Crops the active project view to a rectangle the user drags on screen. Execute refuses family
 * documents and hands off to PickBox. PickBox checks that the view can be cropped, collects the
 * rectangle through the overlay-prompted pick, and in one transaction rewrites the crop box's X
 * and Y extents while keeping its transform and Z range. A view template is detached for the edit
 * and reattached before commit. Execute reports success even when PickBox cancels or shows an
 * error, since PickBox handles those cases itself and returns nothing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.LanvoRoMessageBox;
using System;
using System.Windows;
using LanvoRo.SelectionHelper;

namespace LanvoRo.Quick_Crop_View
{
    [Transaction(TransactionMode.Manual)]
    public class QuickCropViewCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument)
            {
                MyMsgBox.Show(LanvoRo.Localization.TranslationManager.Translate("QuickCrop_MsgFamilyDoc", "The add-in cannot be used in Family Document!"), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                return Result.Failed;
            }
            PickBox(uidoc, doc);           
            return Result.Succeeded;
        }

        public void PickBox(UIDocument uidoc, Document doc)
        {
            Autodesk.Revit.DB.View activeView = doc.ActiveView;
            if (activeView == null)
            {
                MyMsgBox.Show(LanvoRo.Localization.TranslationManager.Translate("QuickCrop_MsgNoActiveView", "Cannot get the active view."), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // View templates and views without a crop box are turned away before picking, with the
            // view's name and type in the message.
            if (activeView.IsTemplate || activeView.CropBox == null)
            {
                MyMsgBox.Show(string.Format(LanvoRo.Localization.TranslationManager.Translate("QuickCrop_MsgNoCropSupport", "View \"{0}\" (Type: {1}) does not support cropping."), activeView.Name, activeView.ViewType), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            Autodesk.Revit.UI.Selection.PickedBox pickedBox = null;
            try
            {
                // The enclosing-style pick yields two dragged corners in model coordinates that
                // need not be ordered, which is why they are normalized below.
                pickedBox = uidoc.Selection.PickBoxWithPrompt(Autodesk.Revit.UI.Selection.PickBoxStyle.Enclosing, 
                    LanvoRo.Localization.TranslationManager.Translate("QuickCrop_PromptSelectRegion", "Select Crop Region ♥"),
                    LanvoRo.Localization.TranslationManager.Translate("QuickCrop_SubPromptSelectRegion", "Drag a rectangle in the view to select, or press ESC to cancel"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc ends the command quietly, with no message.
                return;
            }
            catch (Exception ex)
            {
                // Any other pick failure is shown to the user and nothing in the view changes.
                MyMsgBox.Show(string.Format(LanvoRo.Localization.TranslationManager.Translate("QuickCrop_MsgPickError", "Error selecting region: {0}"), ex.Message), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (pickedBox == null)
                return;

            try
            {
                using (Transaction trans = new Transaction(doc, LanvoRo.Localization.TranslationManager.Translate("QuickCrop_TransName", "Crop Region by PickBox")))
                {
                    trans.Start();

                    // Remove View Template if assigned to avoid immediate reversion or read-only error
                    ElementId originalTemplateId = activeView.ViewTemplateId;
                    bool hadTemplate = (originalTemplateId != ElementId.InvalidElementId);
                    if (hadTemplate)
                    {
                        activeView.ViewTemplateId = ElementId.InvalidElementId;
                    }

                    // Fetch fresh crop box after template changes
                    BoundingBoxXYZ currentCrop = activeView.CropBox;
                    if (currentCrop == null)
                    {
                        MyMsgBox.Show(LanvoRo.Localization.TranslationManager.Translate("QuickCrop_MsgInvalidCropBox", "The current crop box is invalid."), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
                        // Rolling back also restores the template that was just detached.
                        trans.RollBack();
                        return;
                    }

                    Transform transform = currentCrop.Transform;
                    // The crop box's Transform maps its local frame into model space, so its
                    // inverse brings the picked corners into that frame, where the new X and Y
                    // limits can be read off directly.
                    Transform inverseTransform = transform.Inverse;

                    // Transform selection points to the crop box's local coordinate space
                    XYZ localMin = inverseTransform.OfPoint(pickedBox.Min);
                    XYZ localMax = inverseTransform.OfPoint(pickedBox.Max);

                    // Compute normalized bounds in local space
                    double minX = Math.Min(localMin.X, localMax.X);
                    // Taking the min and max per axis makes the result independent of drag
                    // direction; for example, local corners (10, 2) and (4, 8) give X from 4 to 10
                    // and Y from 2 to 8.
                    double maxX = Math.Max(localMin.X, localMax.X);
                    double minY = Math.Min(localMin.Y, localMax.Y);
                    double maxY = Math.Max(localMin.Y, localMax.Y);

                    // Preserve the current Z bounds in local space
                    double minZ = Math.Min(currentCrop.Min.Z, currentCrop.Max.Z);
                    // Ordering Z the same way keeps Min at or below Max even if the current box
                    // stores them the other way round.
                    double maxZ = Math.Max(currentCrop.Min.Z, currentCrop.Max.Z);

                    // Create a new BoundingBoxXYZ with the exact same Transform and updated X/Y bounds
                    BoundingBoxXYZ newCrop = new BoundingBoxXYZ();
                    // Reusing the original transform keeps Min and Max in the frame they were
                    // computed in; the identity transform of a fresh BoundingBoxXYZ would place
                    // them in model coordinates instead.
                    newCrop.Transform = transform;
                    newCrop.Min = new XYZ(minX, minY, minZ);
                    newCrop.Max = new XYZ(maxX, maxY, maxZ);

                    // Also remove existing crop region shape manually if needed
                    ViewCropRegionShapeManager manager = activeView.GetCropRegionShapeManager();
                    if (manager.CanHaveShape)
                    {
                        // Clearing any custom crop shape leaves the view with the plain
                        // rectangular box assigned below.
                        manager.RemoveCropRegionShape();
                    }

                    // Cropping is switched on and its boundary shown before the new box is
                    // assigned, so the result is visible as soon as the transaction commits.
                    activeView.CropBoxVisible = true;
                    activeView.CropBoxActive = true;
                    activeView.CropBox = newCrop;

                    // Re-assign View Template if we removed it
                    if (hadTemplate)
                    {
                        activeView.ViewTemplateId = originalTemplateId;
                    }

                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere inside the transaction is shown as a message; Commit is never
                // reached, so the disposed transaction rolls back and the view keeps its old crop
                // and template.
                MyMsgBox.Show(string.Format(LanvoRo.Localization.TranslationManager.Translate("QuickCrop_MsgUpdateError", "Error updating Crop Box: {0}"), ex.Message), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }       
    }

}
