using System.IO;

namespace RevitUniClassWizard
{
    /// <summary>
    /// Defines where to find UniClass metadata in the Revit family
    /// </summary>
    public class ParameterMapping
    {
        // Parameter names to search for in Revit families
        public string UniClassCode { get; set; } = "UniClass Code";
        public string UniClassTitle { get; set; } = "UniClass Title";
        public string UniClassGroup { get; set; } = "UniClass Group";
        public string UniClassSystem { get; set; } = "UniClass System";
        
        /// <summary>
        /// Read by the match window before each apply; false leaves missing parameters uncreated.
        /// </summary>
        public bool CreateIfMissing { get; set; } = true;  // Create parameters if they don't exist
        
        /// <summary>
        /// The file sits beside the add-in assembly, so saving needs write access to that folder.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(ParameterMapping).Assembly.Location),
            "parameter_mapping.json");
            
        /// <summary>
        /// Any read or parse failure falls back to defaults instead of stopping the command.
        /// </summary>
        public static ParameterMapping Load()
        {
            if (File.Exists(ConfigPath))
            {
                try
                {
                    var json = File.ReadAllText(ConfigPath);
                    // A file holding the literal null deserializes to null, which this returns as
                    // is.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<ParameterMapping>(json);
                }
                catch
                {
                    return new ParameterMapping(); // Default
                }
            }
            return new ParameterMapping(); // Default
        }
        
        /// <summary>
        /// Overwrites the whole file; an IO failure here propagates to the caller.
        /// </summary>
        public void Save()
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(ConfigPath, json);
        }
    }
} 
