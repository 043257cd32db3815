/*
 * Once loaded, checks whether the given elements of a workshared document can be edited. It shows
 * progress while WorksharingHelper.CheckoutElementsForImport runs, then either closes or lists the
 * elements that failed. The outcome travels through DialogResult: true means go on and false means
 * stop. After a true result, GetSkipElementIds gives the ids of failed elements for the import to
 * leave out.
 */
using System;
using System.Linq;
using System.Windows;
using System.Text;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LanvoRo.DynamicData.Services;
using LanvoRo.Localization;

namespace LanvoRo.DynamicData.Dialogs;

public partial class CheckoutStatusWindow : Window
{
    private readonly Document _doc;
    private readonly List<ElementId> _elementIds;
    private readonly List<ParameterDescriptor> _paramDescriptors;
    /// <summary>
    /// Null until RunCheckout finishes; GetSkipElementIds treats null as no failures.
    /// </summary>
    private WorksharingHelper.CheckoutSummary _summary;
    /// <summary>
    /// Set by Cancel. The progress callback reads it to skip UI updates, and RunCheckout reads it
    /// afterwards to close with false.
    /// </summary>
    private bool _isCancelled = false;

    public CheckoutStatusWindow(Document doc, List<ElementId> elementIds, List<ParameterDescriptor> paramDescriptors = null)
    {
        InitializeComponent();
        Icon = AppConfig.Instance.IconWindow;
        _doc = doc;
        _elementIds = elementIds;
        // May be null; it is passed unchanged to the checkout helper.
        _paramDescriptors = paramDescriptors;
        SetupLanguage();
    }

    private void SetupLanguage()
    {
        Title = TranslationManager.Translate("Checkout_WindowTitle", "Element Checkout Verification");
        TbTitle.Text = TranslationManager.Translate("Checkout_Verifying", "🔍 Verifying Element Ownership...");
        TbProgress.Text = TranslationManager.Translate("Progress_Preparing", "Preparing...");
        BtnCancel.Content = TranslationManager.Translate("General_Cancel", "Cancel");
        BtnRunSkip.Content = TranslationManager.Translate("Checkout_RunSkip", "Run & Skip These");
    }

    /// <summary>
    /// Returns ElementIds that failed checkout and should be skipped during import
    /// </summary>
    public HashSet<ElementId> GetSkipElementIds()
    {
        // If the checkout never ran or nothing failed, an empty set is returned, so a caller can
        // always iterate the result. The HashSet also collapses repeated ids.
        if (_summary?.FailedElements == null || _summary.FailedElements.Count == 0)
            return new HashSet<ElementId>();

        return new HashSet<ElementId>(_summary.FailedElements.Select(f => f.ElementId));
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Run checkout after window is shown
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            RunCheckout();
        }));
    }

    private void RunCheckout()
    {
        _summary = WorksharingHelper.CheckoutElementsForImport(_doc, _elementIds, (current, total, name) =>
        {
            if (_isCancelled) return;

            Dispatcher.Invoke(() =>
            {
                // Example: current 3 of total 8 gives 37.5, which Math.Round makes 38. A total of
                // 0 shows 100% instead of dividing by zero.
                double percent = total > 0 ? Math.Round((double)current / total * 100) : 100;
                TbPercent.Text = $"{percent}%";
                ProgressBar.Maximum = total;
                ProgressBar.Value = current;
                TbProgress.Text = $"{TranslationManager.Translate("Checkout_Checking", "Checking")}: {name}";
            }, System.Windows.Threading.DispatcherPriority.Background);
        }, _paramDescriptors);

        // Setting DialogResult to false closes the window, and ShowResults is not reached.
        if (_isCancelled)
        {
            // User cancelled during checkout
            DialogResult = false;
            return;
        }

        ShowResults();
    }

    private void ShowResults()
    {
        // Hide progress, show results
        ProgressPanel.Visibility = Visibility.Collapsed;

        bool hasGroupWarnings = _summary.GroupParameterWarnings?.Count > 0;

        // With no errors and no group warnings, the window closes with true before any result is
        // shown.
        if (!_summary.HasErrors && !hasGroupWarnings)
        {
            // All success — promote result to true and close immediately
            DialogResult = true;
            return;
        }

        // With warnings but no errors, the user must press Continue, which sets DialogResult to
        // true, or press Cancel.
        if (!_summary.HasErrors && hasGroupWarnings)
        {
            // All elements OK but has group parameter notice — show notice with Continue
            TbTitle.Text = TranslationManager.Translate("Checkout_TitleGroupNotice", "⚠️ Group Parameter Notice");
            TbSummary.Text = string.Format(
                TranslationManager.Translate("Checkout_SummaryGroupNotice", "✅ All {0} elements ready. Some parameters will be skipped in grouped elements."),
                _summary.TotalElements);
            TbSummary.Visibility = Visibility.Visible;

            // Show group warnings details
            ShowGroupWarnings();

            BtnRunSkip.Content = TranslationManager.Translate("General_Continue", "Continue");
            BtnRunSkip.Visibility = Visibility.Visible;
            return;
        }

        // Worked example: 5 already owned plus 3 checked out gives 8 ready; 1 failed plus 1
        // invalid gives 2 unavailable.
        int successCount = _summary.AlreadyOwned + _summary.SuccessfulCheckouts;
        int failCount = _summary.FailedCheckouts + _summary.InvalidElements;

        // When every element fails, the proceed button is hidden, so the user cannot go on with
        // the import from this window.
        if (_summary.AllFailed)
        {
            TbTitle.Text = TranslationManager.Translate("Checkout_TitleAllFailed", "❌ Cannot Import");
            TbSummary.Text = string.Format(
                TranslationManager.Translate("Checkout_SummaryAllFailed", "All {0} elements are unavailable for editing."),
                failCount);

            BtnRunSkip.Visibility = Visibility.Collapsed;
        }
        else
        {
            TbTitle.Text = TranslationManager.Translate("Checkout_TitlePartial", "⚠️ Element Checkout Results");
            TbSummary.Text = string.Format(
                TranslationManager.Translate("Checkout_SummaryPartial", "✅ {0} elements ready    ❌ {1} elements unavailable"),
                successCount, failCount);

            BtnRunSkip.Content = TranslationManager.Translate("Checkout_RunSkip", "Run & Skip These");
            BtnRunSkip.Visibility = Visibility.Visible;
        }

        TbSummary.Visibility = Visibility.Visible;
        // The grid binds to the same failed list that GetSkipElementIds turns into ids.
        DgFailedElements.ItemsSource = _summary.FailedElements;
        DgFailedElements.Visibility = Visibility.Visible;

        // Show group parameter warnings if any
        ShowGroupWarnings();
    }

    private void ShowGroupWarnings()
    {
        if (_summary.GroupParameterWarnings == null || _summary.GroupParameterWarnings.Count == 0)
            return;

        var sb = new StringBuilder();
        sb.AppendLine("⚠️ Some parameters in grouped elements will be skipped:");
        foreach (var warning in _summary.GroupParameterWarnings)
        {
            sb.AppendLine($"  • {warning}");
        }
        // TrimEnd drops the final line break that AppendLine leaves.
        TbGroupWarnings.Text = sb.ToString().TrimEnd();
        TbGroupWarnings.Visibility = Visibility.Visible;
    }

    private void BtnRunSkip_Click(object sender, RoutedEventArgs e)
    {
        // User chose to proceed — skip failed elements
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        _isCancelled = true;
        DialogResult = false;
    }
}
