// Stand-in for Revit's API (Autodesk.Revit.DB): plain state holding only what the add-in calls, so
// that a caller can build a document. Revit itself is a CAD host and is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum BuiltInParameter { ELEM_TYPE_PARAM, ALL_MODEL_DESCRIPTION }
    public enum BuiltInParameterGroup { PG_DATA }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => Equals(a, b);
        public static bool operator !=(ElementId a, ElementId b) => !Equals(a, b);
    }

    public class ElementSet { }

    public class Element
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public Category Category { get; set; }
        public Document Document { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public List<Parameter> Parameters { get; } = new List<Parameter>();
        public ElementId GetTypeId() => TypeId;
        public Parameter LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter id) => Parameters.FirstOrDefault(p => p.BuiltInId == id);
    }

    public class ElementType : Element { }
    public class Family : Element { }
    public class FamilySymbol : ElementType { public Family Family { get; set; } }
    public class FamilyInstance : Element { public FamilySymbol Symbol { get; set; } }
    public class MEPCurve : Element { }
    public class Wall : Element { }
    public class Floor : Element { }
    public class Ceiling : Element { }

    public class Definition
    {
        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; }
        public ForgeTypeId GetDataType() => DataType;
    }

    public class Parameter
    {
        public Parameter(string name, StorageType storageType, object value = null, ForgeTypeId dataType = null)
        {
            Definition = new Definition { Name = name, DataType = dataType };
            StorageType = storageType;
            Value = value;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; set; }
        public object Value { get; set; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => Value != null;
        public BuiltInParameter? BuiltInId { get; set; }
        public double AsDouble() => Convert.ToDouble(Value);
        public int AsInteger() => Convert.ToInt32(Value);
        public string AsString() => Value as string;
        /// <summary>
        /// Plain ToString of the stored value, unlike Revit, which formats the value in the
        /// document's display units.
        /// </summary>
        public string AsValueString() => Value?.ToString();
        /// <summary>
        /// Always stores the string and returns true whatever IsReadOnly and StorageType say,
        /// unlike Revit, which does not write a read-only parameter or a string into a parameter of
        /// another storage type.
        /// </summary>
        public bool Set(string value) { Value = value; return true; }
    }

    public class Category { public string Name { get; set; } }

    public class Document
    {
        public List<Element> Elements { get; } = new List<Element>();
        public ApplicationServices.Application Application { get; set; } = new ApplicationServices.Application();
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id == id);
    }

    /// <summary>
    /// Start, Commit and Dispose do nothing and Start returns nothing, unlike Revit, where Start
    /// returns a TransactionStatus, document changes need an open transaction, and disposing an
    /// uncommitted transaction rolls it back.
    /// </summary>
    public class Transaction : IDisposable
    {
        public Transaction(Document document, string name) { }
        public void Start() { }
        public void Commit() { }
        public void Dispose() { }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly IEnumerable<Element> _elements;
        public FilteredElementCollector(Document document) : this(document.Elements) { }
        private FilteredElementCollector(IEnumerable<Element> elements) { _elements = elements; }
        /// <summary>
        /// Returns a new collector and leaves this one unfiltered, unlike Revit, where OfClass and
        /// WhereElementIsNotElementType narrow and return the same collector; this stub also allows
        /// iteration with no filter, which Revit refuses.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) => new FilteredElementCollector(_elements.Where(type.IsInstanceOfType));
        public FilteredElementCollector WhereElementIsNotElementType() => new FilteredElementCollector(_elements.Where(e => !(e is ElementType)));
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => Equals(a, b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !Equals(a, b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("length");
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("text"); }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId type) { Name = name; Type = type; }
        public string Name { get; }
        public ForgeTypeId Type { get; }
    }

    public class Definitions
    {
        private readonly List<Definition> _items = new List<Definition>();
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            var definition = new Definition { Name = options.Name };
            _items.Add(definition);
            return definition;
        }
    }

    public class DefinitionGroup
    {
        public string Name { get; set; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class DefinitionGroups
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup { Name = name };
            _items.Add(group);
            return group;
        }
    }

    public class DefinitionFile { public DefinitionGroups Groups { get; } = new DefinitionGroups(); }

    public class CategorySet
    {
        public List<Category> Items { get; } = new List<Category>();
        public bool Insert(Category category) { Items.Add(category); return true; }
    }

    public abstract class Binding { }
    public abstract class ElementBinding : Binding { public CategorySet Categories { get; set; } }
    public class InstanceBinding : ElementBinding { }
    public class TypeBinding : ElementBinding { }

    public class BindingMap : Dictionary<Definition, Binding>
    {
        public bool Insert(Definition definition, Binding binding, BuiltInParameterGroup group)
        {
            if (ContainsKey(definition)) return false;
            Add(definition, binding);
            return true;
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}
