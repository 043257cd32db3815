// Stand-in for Revit's UI API (Revit is a CAD host that is not rebuilt here): applications, documents, commands and events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        // The session external events and posted commands run in (the last one made).
        internal static UIApplication Current;

        /// <summary>
        /// Unlike Revit, making a UIApplication here also makes it the session that external events
        /// and posted commands run on, and hooks their queue to the end of each transaction.
        /// </summary>
        public UIApplication(Application application)
        {
            Application = application;
            application.TransactionEnded += ExternalEvent.RunPending;
            Current = this;
        }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Revit gives the main window's handle; this stub always gives IntPtr.Zero.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            if (!System.IO.File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file does not exist: " + fileName);
            return ActiveUIDocument = new UIDocument(Application.OpenDocument(fileName));
        }

        // Runs the command behind the id once Revit is idle (at once when no transaction is open).
        public void PostCommand(RevitCommandId commandId)
        {
            if (commandId == null) throw new ArgumentNullException(nameof(commandId));
            // Revit runs a posted command only after the current API call returns; here it can run
            // inside PostCommand, and an id whose class cannot be found is skipped without error.
            ExternalEvent.Enqueue(app =>
            {
                string message = "";
                commandId.CreateCommand()?.Execute(new ExternalCommandData { Application = app }, ref message, new ElementSet());
            });
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The view is null.");
        }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    // Raised requests run on the session once no transaction is open, in the order raised.
    public class ExternalEvent
    {
        private static readonly object Gate = new object();
        private static readonly Queue<Action<UIApplication>> Pending = new Queue<Action<UIApplication>>();
        private static bool _running;
        private readonly IExternalEventHandler _handler;
        private bool _queued;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The handler is null."));

        /// <summary>
        /// Revit always runs the handler later from its idle loop; here the handler can run before
        /// Raise returns.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            lock (Gate)
            {
                if (_queued) return ExternalEventRequest.Pending;
                _queued = true;
            }
            Enqueue(app =>
            {
                lock (Gate) _queued = false;
                _handler.Execute(app);
            });
            return ExternalEventRequest.Accepted;
        }

        internal static void Enqueue(Action<UIApplication> action)
        {
            lock (Gate) Pending.Enqueue(action);
            RunPending();
        }

        internal static void RunPending()
        {
            while (true)
            {
                Action<UIApplication> next;
                var app = UIApplication.Current;
                lock (Gate)
                {
                    if (_running || app == null || app.Application.InTransaction || Pending.Count == 0) return;
                    next = Pending.Dequeue();
                    _running = true;
                }
                try { next(app); }
                finally { lock (Gate) _running = false; }
            }
        }
    }

    public class RevitCommandId
    {
        // Push buttons added to any ribbon panel, by their custom control id.
        internal static readonly Dictionary<string, PushButton> Buttons = new Dictionary<string, PushButton>();
        private readonly PushButton _button;

        private RevitCommandId(string name, PushButton button) { Name = name; _button = button; }

        public string Name { get; }

        public static RevitCommandId LookupCommandId(string name)
        {
            lock (Buttons) return Buttons.TryGetValue(name, out var b) ? new RevitCommandId(name, b) : null;
        }

        internal IExternalCommand CreateCommand()
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType(_button.ClassName) != null)
                ?? (System.IO.File.Exists(_button.AssemblyName) ? Assembly.LoadFrom(_button.AssemblyName) : null);
            var type = assembly?.GetType(_button.ClassName);
            return type == null ? null : (IExternalCommand)Activator.CreateInstance(type);
        }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close }

    public static class TaskDialog
    {
        // No dialog is drawn here; the text goes to the trace output.
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            System.Diagnostics.Trace.WriteLine(title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    public enum UITheme { Light, Dark }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }
}
