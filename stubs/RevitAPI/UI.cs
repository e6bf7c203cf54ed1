// Stand-in for Revit's API (Autodesk.Revit.UI, ApplicationServices, Creation, Attributes): plain
// state holding only what the add-in calls. Revit itself is a CAD host and is not rebuilt.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData { public UIApplication Application { get; set; } }
    public class UIApplication { public UIDocument ActiveUIDocument { get; set; } }

    public class UIDocument
    {
        public Document Document { get; set; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Prints to the console instead of showing Revit's modal dialog.
        /// </summary>
        public static void Show(string title, string mainInstruction) => Console.WriteLine($"{title}: {mainInstruction}");
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        public List<ElementId> ElementIds { get; } = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => ElementIds;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private DefinitionFile _sharedParameters;
        public string SharedParametersFilename { get; set; }
        public Creation.Application Create { get; } = new Creation.Application();
        /// <summary>
        /// Reads no file: any non-empty name gives one in-memory DefinitionFile, reused on later
        /// calls, unlike Revit, which opens the named file.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) ? null : _sharedParameters ?? (_sharedParameters = new DefinitionFile());
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding { Categories = categories };
        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding { Categories = categories };
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
