/*
 * Element data serialized as the classifier request body. Property names become JSON keys
 * unchanged, and parameters maps each parameter name to its text value.
 */
using System.Collections.Generic;

namespace RevitUniClassWizard
{
    public class RevitFamilyData
    {
        public string family_name { get; set; }
        public string family_type { get; set; }
        public string description { get; set; }
        public string category { get; set; }
        public string type_comments { get; set; }
        public Dictionary<string, string> parameters { get; set; }
    }
} 
