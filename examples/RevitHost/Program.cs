// Does what Revit does with the add-in, through the Revit API stand-in: loads the start,
// lists the ribbon it builds, runs the command named on the command line, then shuts down.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.Ribbon;
using Application = Autodesk.Revit.ApplicationServices.Application;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var application = new Application();
        var controlled = new UIControlledApplication(application);
        var addIn = new RibbonApp();
        // OnStartup builds the ribbon, so it has to run before the panels are listed.
        Console.WriteLine("OnStartup: " + addIn.OnStartup(controlled));

        string tab = LanvoRo.AppConfig.Instance.RibbonName;
        Console.WriteLine("Tab " + tab);
        foreach (RibbonPanel panel in controlled.GetRibbonPanels(tab))
        {
            Console.WriteLine("  Panel " + panel.Name);
            foreach (RibbonItem item in panel.GetItems())
            {
                // Line breaks in button text are flattened to keep one item per line; items that
                // are not push buttons print no class name.
                Console.WriteLine($"    {item.ItemText.Replace('\n', ' ')} -> {(item as PushButton)?.ClassName}");
            }
        }

        int exitCode = 0;
        if (args.Length > 0)
        {
            // Commands read ActiveUIDocument.Document, so an empty project document is supplied
            // for them.
            var uiApp = new UIApplication(application) { ActiveUIDocument = new UIDocument(new Document(application)) };
            // The argument must be a full type name from the add-in assembly; an unknown name
            // throws, and a type that is not an IExternalCommand fails the cast.
            var command = (IExternalCommand)Activator.CreateInstance(typeof(RibbonApp).Assembly.GetType(args[0], true));
            string message = string.Empty;
            Result result = command.Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
            Console.WriteLine($"{args[0]}: {result} {message}");
            // Only Failed gives exit code 1; Cancelled counts as success.
            exitCode = result == Result.Failed ? 1 : 0;
        }

        Console.WriteLine("OnShutdown: " + addIn.OnShutdown(controlled));
        return exitCode;
    }
}
