// Does the host's part on this machine: reads the add-in manifest, loads the add-in, calls OnStartup
// with the Revit stand-in's UIControlledApplication, prints the ribbon it got, then runs the command
// named on the command line (full or short class name) as a click would, against a stand-in document.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var dir = AppContext.BaseDirectory;
var manifest = XDocument.Load(Path.Combine(dir, "MelteLor.addin")).Descendants("AddIn").First();
var assembly = Assembly.LoadFrom(Path.Combine(dir, manifest.Element("Assembly")!.Value));
var app = (IExternalApplication)assembly.CreateInstance(manifest.Element("FullClassName")!.Value)!;

var ui = new UIControlledApplication(new Autodesk.Revit.ApplicationServices.Application());
Result startup = app.OnStartup(ui);
Console.WriteLine($"OnStartup: {startup}");
foreach (var tab in ui.Tabs) Console.WriteLine($"Tab {tab}");
foreach (var panel in ui.Panels)
{
    Console.WriteLine($"  Panel {panel.Name}");
    foreach (var item in panel.Items)
    {
        Console.WriteLine($"    {(item.Enabled ? "enabled" : "dimmed ")} {item.Name}: {item.ItemText?.Replace("\n", " ")}");
        if (item is PulldownButton pulldown)
            foreach (var child in pulldown.Items) Console.WriteLine($"        {child.Name} -> {child.ClassName}");
    }
}
Shown();

if (args.Length > 0)
{
    Type[] types;
    try { types = assembly.GetTypes(); }
    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
    var type = types.FirstOrDefault(t => t.FullName == args[0] || t.Name == args[0])
        ?? throw new ArgumentException("No command named " + args[0]);
    var data = new ExternalCommandData(new UIApplication(new Document()));
    string message = "";
    try
    {
        var command = (IExternalCommand)Activator.CreateInstance(type)!;
        Result result = command.Execute(data, ref message, new ElementSet());
        Console.WriteLine($"{type.FullName}: {result} {message}");
    }
    catch (Exception e) { Console.WriteLine($"{type.FullName}: {e.GetType().Name}: {e.Message.Split('\n')[0]}"); }
    Shown();
}

static void Shown()
{
    foreach (var dialog in TaskDialog.Shown) Console.WriteLine($"  dialog: {dialog}");
    TaskDialog.Shown.Clear();
}
