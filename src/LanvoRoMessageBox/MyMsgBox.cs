using System.Threading;
using System.Windows;

namespace LanvoRo.LanvoRoMessageBox
{
    /// <summary>
    /// The add-in's message box. A call from a background thread is shown on the UI dispatcher,
    /// or on a thread of its own where there is none.
    /// </summary>
    public static class MyMsgBox
    {
        public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                return dispatcher.Invoke(() => MessageBox.Show(text, caption, button, icon));
            }

            if (dispatcher == null && Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                var result = MessageBoxResult.None;
                var thread = new Thread(() => result = MessageBox.Show(text, caption, button, icon));
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                return result;
            }

            return MessageBox.Show(text, caption, button, icon);
        }
    }
}
