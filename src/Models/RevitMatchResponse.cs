/*
 * Mirrors the classifier's match reply using snake_case properties that JSON binding maps by name.
 * Each class match carries a code, a reason, a confidence and loosely typed match records.
 */
using System.Collections.Generic;

namespace RevitUniClassWizard.Models
{
    public class RevitMatchResponse
    {
        public string family_name { get; set; }
        
        public string enriched_description { get; set; }
        
        public List<ClassMatchResult> class_matches { get; set; }
    }

    public class ClassMatchResult
    {
        public string class_code { get; set; }
        
        public string class_reason { get; set; }
        
        public double class_confidence { get; set; }
        
        public List<Dictionary<string, object>> matches { get; set; }
    }
}
