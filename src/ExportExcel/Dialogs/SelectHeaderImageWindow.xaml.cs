using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using LanvoRo.Localization;

namespace LanvoRo.ExportExcel.Dialogs;

/// <summary>
/// ViewModel đơn giản cho từng dòng ảnh trong ListBox.
/// Không phụ thuộc MVVM để tránh ảnh hưởng phần còn lại.
/// </summary>
public class ImageItemViewModel
{
    public ImageType ImageType { get; set; }
    public string Name { get; set; }
    public ImageSource Preview { get; set; }
}

public partial class SelectHeaderImageWindow
{
    // Import DeleteObject để dọn rác Bitmap chống rò rỉ bộ nhớ
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// ImageType mà người dùng chọn trong danh sách.
    /// </summary>
    public ImageType SelectedImageType { get; private set; }

    /// <summary>
    /// Candidates whose preview cannot be produced are dropped from the list, so the list may show
    /// fewer items than passed in, or be empty.
    /// </summary>
    public SelectHeaderImageWindow(List<ImageType> candidates)
    {
        InitializeComponent();

        // Đa ngôn ngữ hóa toàn bộ UI
        Title = TranslationManager.Translate("Title_SelectHeaderImage", "Select Header Image");
        TxtMessage.Text = TranslationManager.Translate("Msg_SelectHeaderImage", "The program detected images in the schedule header, please select the appropriate image.");
        BtnApply.Content = TranslationManager.Translate("General_Apply", "Apply");

        // Wrap lại thành ViewModel cho ListBox
        var items = new List<ImageItemViewModel>();
        foreach (var type in candidates)
        {
            try
            {
                // A null image still yields a list row with no preview, so the type stays
                // selectable.
                using var bitmap = type.GetImage();
                ImageSource preview = null;
                if (bitmap != null)
                {
                    // GetHbitmap creates a GDI handle that the managed bitmap does not own;
                    // without DeleteObject each preview leaks one handle.
                    IntPtr hBitmap = bitmap.GetHbitmap();
                    try
                    {
                        // The BitmapSource copies the pixels, so deleting the handle afterwards
                        // leaves the preview intact.
                        preview = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    }
                    finally
                    {
                        // Xóa handle GDI ngay lập tức
                        DeleteObject(hBitmap);
                    }
                }

                items.Add(new ImageItemViewModel
                {
                    ImageType = type,
                    Name = type.Name,
                    Preview = preview
                });
            }
            catch (Exception)
            {
                // Bỏ qua ảnh bị lỗi
            }
        }

        // Apply starts disabled in XAML and is only enabled once a row is selected, so
        // SelectedImageType is set only through a real choice.
        LstImages.ItemsSource = items;
    }

    private void LstImages_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        BtnApply.IsEnabled = LstImages.SelectedItem != null;
    }

    private void BtnApply_OnClick(object sender, RoutedEventArgs e)
    {
        if (LstImages.SelectedItem is ImageItemViewModel vm)
        {
            SelectedImageType = vm.ImageType;
            // Setting DialogResult already closes a modal window; SelectedImageType must be set
            // before it so callers read it after ShowDialog returns.
            DialogResult = true;
            Close();
        }
    }
}
