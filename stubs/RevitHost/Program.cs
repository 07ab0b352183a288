// A stand-in for Revit loading the add-in, not Revit: it reads the .addin manifest named on its
// command line, loads the assembly and creates the command class named there, and runs the command on
// a new stand-in project, as Revit does when the user starts the command.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: RevitHost.exe <manifest.addin> <project path>");
                return 2;
            }
            XElement addIn = XDocument.Load(args[0]).Root.Element("AddIn");
            string folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")));
            var command = (IExternalCommand)assembly.CreateInstance((string)addIn.Element("FullClassName"));
            var application = new UIApplication(new Application("2024"), new UIDocument(new Document(args[1])));
            string message = "";
            try
            {
                Result result = command.Execute(new ExternalCommandData(application), ref message, new ElementSet());
                Console.WriteLine("Result: " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
                return result == Result.Succeeded ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("The command failed: " + ex.Message);
                return 1;
            }
        }
    }
}
