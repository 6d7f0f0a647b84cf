/*
 * Checks how TryDetectProjectType picks a project type, category column and type column for a
 * sheet. A row for the sheet in the projects table decides the type; without one, the mapped
 * column names decide. A sheet that cannot be used returns false after showing a message box.
 */
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace GalbeNor.Tests
{
    public class ProjectTypeTests : ClosesBoxes
    {
        /// <summary>
        /// Each row is a worksheet name followed by a type name, matching the two columns.
        /// </summary>
        private static DataTable Projects(params string[][] rows)
        {
            var projects = new DataTable();
            projects.Columns.Add("Worksheet");
            projects.Columns.Add("Type");
            foreach (var row in rows)
            {
                projects.Rows.Add(row);
            }
            return projects;
        }

        private static Dictionary<string, string> Mapping(params string[] keys)
        {
            // Each key maps to itself, so the returned column names are the keys exactly as given,
            // case included.
            var mapping = new Dictionary<string, string>();
            foreach (var key in keys)
            {
                mapping[key] = key;
            }
            return mapping;
        }

        [Fact]
        public void TryDetectProjectTypeReadsTheProjectsRow()
        {
            Assert.True(Utils.TryDetectProjectType("Walls", Projects(new[] { "Walls", "IFC" }),
                Mapping("Category", "IfcType"), out var projectType, out var categoryColumn, out var typeColumn));
            Assert.Equal(ProjectType.IFC, projectType);
            Assert.Equal("Category", categoryColumn);
            Assert.Equal("IfcType", typeColumn);
        }

        [Fact]
        public void TryDetectProjectTypeFindsColumnsOfEachType()
        {
            // The lower-case keys are still returned as the category and type columns, so names
            // are expected to match without regard to case.
            Assert.True(Utils.TryDetectProjectType("Walls", Projects(new[] { "Walls", "REVIT" }),
                Mapping("category", "type name", "Name"), out var projectType, out var categoryColumn, out var typeColumn));
            Assert.Equal(ProjectType.REVIT, projectType);
            Assert.Equal("category", categoryColumn);
            Assert.Equal("type name", typeColumn);

            // With no row for the sheet, an "ObjectType" column is enough to choose IFC.
            Assert.True(Utils.TryDetectProjectType("Walls", Projects(), Mapping("Width", "ObjectType"),
                out projectType, out categoryColumn, out typeColumn));
            Assert.Equal(ProjectType.IFC, projectType);
            Assert.Equal("ObjectType", typeColumn);

            // With neither a row nor a known type column, the result is REVIT with the default
            // names "Category" and "Type Name", even though no such keys are mapped.
            Assert.True(Utils.TryDetectProjectType("Walls", Projects(), Mapping("Width"),
                out projectType, out categoryColumn, out typeColumn));
            Assert.Equal(ProjectType.REVIT, projectType);
            Assert.Equal("Category", categoryColumn);
            Assert.Equal("Type Name", typeColumn);
        }

        [Fact]
        public void TryDetectProjectTypeWarnsWhenTheSheetCannotBeUsed()
        {
            // A "DWG" row and an IFC row without a type column both fail. Each shows one box, so
            // two equal captions are expected.
            Assert.False(Utils.TryDetectProjectType("Walls", Projects(new[] { "Walls", "DWG" }),
                Mapping("Name"), out _, out _, out _));
            Assert.False(Utils.TryDetectProjectType("Walls", Projects(new[] { "Walls", "IFC" }),
                Mapping("Category"), out _, out _, out _));
            Assert.Equal(new[] { "CyriVel", "CyriVel" }, Captions);
        }
    }
}
