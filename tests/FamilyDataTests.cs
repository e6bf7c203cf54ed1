/*
 * Tests the add-in's private GetFamilyData by reflection, feeding it elements built by hand on the
 * Revit stub and checking the family name, type, category, description and parameter values it
 * returns. Door() builds a document holding a family symbol and an instance that points at it, and
 * the service tests reuse both helpers. The cases cover a family instance, a wall whose type comes
 * from a built-in parameter, descriptions found only on the type, a double with no length data
 * type, and an element kind expected to be refused.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitUniClassWizard.Tests
{
    public class FamilyDataTests
    {
        /// <summary>
        /// The method is a private instance method, hence the flags; anything it throws arrives
        /// wrapped in TargetInvocationException, so the inner exception is rethrown to let
        /// Assert.Throws see its real type.
        /// </summary>
        internal static RevitFamilyData GetFamilyData(Element element)
        {
            var method = typeof(UniClassWizardCommand).GetMethod("GetFamilyData", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                return (RevitFamilyData)method.Invoke(new UniClassWizardCommand(), new object[] { element });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        internal static FamilyInstance Door()
        {
            var doc = new Document();
            var symbol = new FamilySymbol { Id = new ElementId(2), Name = "0915 x 2134mm", Family = new Family { Name = "Single Flush Door" }, Document = doc };
            // TypeId repeats the symbol's id and both elements sit in doc.Elements, so the type
            // can be reached through Symbol or through Document.GetElement.
            var door = new FamilyInstance { Id = new ElementId(3), Symbol = symbol, TypeId = symbol.Id, Category = new Category { Name = "Doors" }, Document = doc };
            door.Parameters.Add(new Parameter("Description", StorageType.String, "Internal timber doorset"));
            door.Parameters.Add(new Parameter("Width", StorageType.Double, 3.0, SpecTypeId.Length));
            door.Parameters.Add(new Parameter("Fire Rated", StorageType.Integer, 1));
            door.Parameters.Add(new Parameter("Comments", StorageType.String));
            door.Parameters.Add(new Parameter("Mark", StorageType.String, "D01") { IsReadOnly = true });
            doc.Elements.Add(symbol);
            doc.Elements.Add(door);
            return door;
        }

        [Fact]
        public void FamilyInstanceGivesFamilyTypeAndWritableValues()
        {
            var data = GetFamilyData(Door());

            Assert.Equal("Single Flush Door", data.family_name);
            Assert.Equal("0915 x 2134mm", data.family_type);
            Assert.Equal("Doors", data.category);
            Assert.Equal("Internal timber doorset", data.description);
            // Width is stored as 3.0 with the length data type and is expected back in
            // millimetres: 3.0 × 304.8 = 914.4, given as 914mm.
            Assert.Equal("914mm", data.parameters["Width"]);
            Assert.Equal("1", data.parameters["Fire Rated"]);
            // Comments has no value and Mark is read-only; neither is expected among the
            // parameters.
            Assert.False(data.parameters.ContainsKey("Comments"));
            Assert.False(data.parameters.ContainsKey("Mark"));
        }

        [Fact]
        public void SystemFamiliesUseBuiltInParameters()
        {
            var wall = new Wall { Id = new ElementId(5), Name = "Basic Wall", Category = new Category { Name = "Walls" } };
            wall.Parameters.Add(new Parameter("Type", StorageType.String, "Generic - 200mm") { BuiltInId = BuiltInParameter.ELEM_TYPE_PARAM, IsReadOnly = true });
            wall.Parameters.Add(new Parameter("Description", StorageType.String, "Blockwork partition") { BuiltInId = BuiltInParameter.ALL_MODEL_DESCRIPTION });
            wall.Parameters.Add(new Parameter("Unconnected Height", StorageType.Double, 10.0, SpecTypeId.Length));

            var data = GetFamilyData(wall);

            Assert.Equal("Basic Wall", data.family_name);
            // A wall has no symbol, so its type name is expected from the ELEM_TYPE_PARAM
            // parameter, and that read-only parameter is kept out of the values below; 10.0 ×
            // 304.8 = 3048mm.
            Assert.Equal("Generic - 200mm", data.family_type);
            Assert.Equal("Walls", data.category);
            Assert.Equal("Blockwork partition", data.description);
            Assert.Equal("3048mm", data.parameters["Unconnected Height"]);
            Assert.False(data.parameters.ContainsKey("Type"));
        }

        [Fact]
        public void DescriptionOnTheTypeIsSent()
        {
            var door = Door();
            door.Parameters.RemoveAll(p => p.Definition.Name == "Description");
            door.Symbol.Parameters.Add(new Parameter("Description", StorageType.String, "Internal timber doorset"));
            Assert.Equal("Internal timber doorset", GetFamilyData(door).description);

            var wallType = new ElementType { Id = new ElementId(6), Name = "Generic - 200mm", Document = door.Document };
            wallType.Parameters.Add(new Parameter("Description", StorageType.String, "Blockwork partition") { BuiltInId = BuiltInParameter.ALL_MODEL_DESCRIPTION });
            door.Document.Elements.Add(wallType);
            // This wall has no description of its own; the value sits only on the ElementType its
            // TypeId points to, which is in the same document.
            var wall = new Wall { Id = new ElementId(7), Name = "Basic Wall", TypeId = wallType.Id, Document = door.Document };
            Assert.Equal("Blockwork partition", GetFamilyData(wall).description);
        }

        [Fact]
        public void NonLengthValuesAreNotConvertedToMillimetres()
        {
            var door = Door();
            // No data type is given, so 90.0 is expected unchanged, written as 90.
            door.Parameters.Add(new Parameter("Swing Angle", StorageType.Double, 90.0));
            Assert.Equal("90", GetFamilyData(door).parameters["Swing Angle"]);
        }

        [Fact]
        public void OtherElementsAreNotSupported()
        {
            // A bare ElementType is expected to throw NotSupportedException rather than give
            // partial data.
            Assert.Throws<NotSupportedException>(() => GetFamilyData(new ElementType { Name = "Level" }));
        }
    }
}
