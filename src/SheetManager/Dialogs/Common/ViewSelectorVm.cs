/*
 * Builds a two-level tree of the document's views for multi-selection, with one node per view type
 * holding that type's views sorted by name. Views in the first given set start checked, and views
 * in the second set are disabled. After the window closes, DialogResult tells whether OK was
 * pressed, and GetSelectedViewIds walks the tree to return the ids of the checked views.
 */
using Autodesk.Revit.DB;
using LanvoRo.Localization;
using LanvoRo.Others;
using LanvoRo.SheetManager.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LanvoRo.SheetManager.Dialogs.Common
{
    public class ViewSelectorVm : ViewModelBase
    {
        public ObservableCollection<ViewItemVm> ViewNodes { get; } = new ObservableCollection<ViewItemVm>();
        public ICommand OkCommand { get; }
        public Action CloseAction { get; set; }
        public bool DialogResult { get; private set; }

        public ViewSelectorVm(Document doc, HashSet<ElementId> initiallySelectedViews, HashSet<ElementId> viewsInOtherSheets)
        {
            OkCommand = new RelayCommand(OnOk);
            LoadViews(doc, initiallySelectedViews, viewsInOtherSheets);
        }

        /// <summary>
        /// Views are collected once at construction, so the tree shows the document as it was at
        /// that moment.
        /// </summary>
        private void LoadViews(Document doc, HashSet<ElementId> initiallySelectedViews, HashSet<ElementId> viewsInOtherSheets)
        {
            // 1. Get All Views
            var allViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType != ViewType.Legend
                         && v.ViewType != ViewType.ProjectBrowser
                         && v.ViewType != ViewType.SystemBrowser
                         && v.ViewType != ViewType.Internal
                         && v.ViewType != ViewType.DrawingSheet
                ) // Exclude templates, legends, browsers, internal views and sheets
                .ToList();

            // 2. Group by ViewType
            var groups = allViews.GroupBy(v => v.ViewType).OrderBy(g => g.Key.ToString());

            // Groups are ordered by the enum's name string rather than its numeric value; for
            // example, "CeilingPlan" sorts before "FloorPlan".
            foreach (var grp in groups)
            {
                // Create Group Node (Category)
                var groupNode = new ViewItemVm(grp.Key.ToString(), grp.Key);

                foreach (var view in grp.OrderBy(v => v.Name))
                {
                    // Nothing in this loop adds to groupNode.Children, so any growth of that
                    // collection comes from this constructor.
                    var viewNode = new ViewItemVm(view, groupNode);

                    // Check initial selection
                    if (initiallySelectedViews.Contains(view.Id))
                        viewNode.IsChecked = true;

                    // disable those in other sheet
                    if (viewsInOtherSheets.Contains(view.Id))
                        viewNode.IsEnabled = false;
                }

                // Add group if it has children
                if (groupNode.Children.Count > 0)
                {
                    // group is enabled only if any child is enabled
                    groupNode.IsEnabled = groupNode.Children.Any(c => c.IsEnabled);
                    // A group whose views are all disabled is still shown, but disabled. A view
                    // can be both checked and disabled, and it then stays checked.
                    ViewNodes.Add(groupNode);
                }
            }
        }

        public List<ElementId> GetSelectedViewIds()
        {
            // Traverse tree to find checked leaf nodes (Actual Views)
            var ids = new List<ElementId>();
            foreach (var grp in ViewNodes)
            {
                foreach (var node in grp.Children)
                {
                    // Only the direct children of each group are read. The comparison with true
                    // excludes every other IsChecked value.
                    if (node.IsChecked == true) ids.Add(node.ViewId);
                }
            }
            // The ids come out in tree order: by type name, then by view name.
            return ids;
        }

        private void OnOk(object obj)
        {
            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
