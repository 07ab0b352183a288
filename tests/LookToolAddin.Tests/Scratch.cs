using System;
using System.IO;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Xunit;

// The tests share the process's standard input (TaskDialog), environment and profile folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LookToolAddin.Tests
{
    /// <summary>A fresh folder for each test, with a project and the source files it writes.</summary>
    internal class Scratch
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "looktool-tests", Guid.NewGuid().ToString("N"));

        public Scratch()
        {
            Directory.CreateDirectory(Folder);
        }

        public string PathOf(string name) => Path.Combine(Folder, name);

        public Document NewProject(string name = "Project1.rvt") => new Document(PathOf(name));

        public string WriteText(string name, string text)
        {
            File.WriteAllText(PathOf(name), text);
            return PathOf(name);
        }

        /// <summary>Item/Qty in A1:B3 with B2 filled red and B3 blank, and A1:B1 bold.</summary>
        public string WriteWorkbook(string name, Action<XLWorkbook> more = null)
        {
            using (var workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.AddWorksheet("Sheet1");
                sheet.Cell("A1").Value = "Item";
                sheet.Cell("B1").Value = "Qty";
                sheet.Range("A1:B1").Style.Font.Bold = true;
                sheet.Cell("A2").Value = "Door";
                sheet.Cell("B2").Value = 2;
                sheet.Cell("B2").Style.Fill.BackgroundColor = XLColor.FromArgb(0xFF, 0x00, 0x00);
                sheet.Cell("A3").Value = "Window";
                more?.Invoke(workbook);
                workbook.SaveAs(PathOf(name));
            }
            return PathOf(name);
        }

        public static void Run(Document doc, Action action)
        {
            using (var tx = new Transaction(doc, "test"))
            {
                tx.Start();
                action();
                tx.Commit();
            }
        }
    }
}
