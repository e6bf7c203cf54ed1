/*
 * Checks that ParameterMapping writes its names to parameter_mapping.json beside the test assembly
 * and reads them back, and that a file that is not valid JSON gives the defaults. Each test
 * deletes the file in finally, so the next one starts with no file.
 */
using System.IO;
using Xunit;

namespace RevitUniClassWizard.Tests
{
    public class ParameterMappingTests
    {
        private static readonly string ConfigPath = Path.Combine(
            Path.GetDirectoryName(typeof(ParameterMapping).Assembly.Location), "parameter_mapping.json");

        [Fact]
        public void SavedNamesLoadBack()
        {
            try
            {
                new ParameterMapping { UniClassCode = "Classification Code", UniClassTitle = "Classification Title", CreateIfMissing = false }.Save();
                var loaded = ParameterMapping.Load();
                Assert.Equal("Classification Code", loaded.UniClassCode);
                Assert.Equal("Classification Title", loaded.UniClassTitle);
                // UniClassGroup was never set before Save, so its default survives the round trip.
                Assert.Equal("UniClass Group", loaded.UniClassGroup);
                Assert.False(loaded.CreateIfMissing);
            }
            finally
            {
                File.Delete(ConfigPath);
            }
        }

        [Fact]
        public void UnreadableFileLoadsDefaults()
        {
            try
            {
                File.WriteAllText(ConfigPath, "{ not json");
                var loaded = ParameterMapping.Load();
                Assert.Equal("UniClass Code", loaded.UniClassCode);
                Assert.True(loaded.CreateIfMissing);
            }
            finally
            {
                File.Delete(ConfigPath);
            }
        }
    }
}
