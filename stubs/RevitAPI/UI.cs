// A stand-in for Revit's API, not Revit: the application, the command interface and TaskDialog, which
// writes each dialog to standard output and reads the pressed button from standard input.
using System;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Application(string versionNumber)
        {
            VersionNumber = versionNumber;
        }

        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    /// <summary>
    /// An empty class in this stub; Revit's ElementSet is a collection of elements with members
    /// such as Insert and Size.
    /// </summary>
    public class ElementSet
    {
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public View ActiveView { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application, UIDocument activeUIDocument)
        {
            Application = application;
            ActiveUIDocument = activeUIDocument;
        }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32
    }

    public enum TaskDialogResult
    {
        None,
        Ok,
        Cancel,
        Retry,
        Yes,
        No,
        Close
    }

    public class TaskDialog
    {
        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; }

        /// <summary>
        /// Writes the dialog and reads one line naming the pressed button, such as Ok or Cancel; the
        /// end of input, or a name that is not a button, answers Cancel.
        /// </summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine("[" + Title + "] " + MainInstruction);
            if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine(MainContent);
            if (!string.IsNullOrEmpty(ExpandedContent)) Console.WriteLine(ExpandedContent);
            Console.WriteLine("Buttons: " + CommonButtons + " (default " + DefaultButton + ")");
            string answer = Console.In.ReadLine();
            TaskDialogResult result;
            return answer != null && Enum.TryParse(answer.Trim(), true, out result) && result != TaskDialogResult.None ? result : TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
            // Returns Close at once without reading input, unlike the instance Show here; in Revit
            // this overload shows a modal dialog and waits for the user.
            return TaskDialogResult.Close;
        }
    }
}
