/*
 * Deserialization target for the classifier reply in the command's own namespace. Unlike the copy
 * under Models, each class match here also carries a match_confidence string.
 */
using System.Collections.Generic;

namespace RevitUniClassWizard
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
        public double class_confidence { get; set; }
        public string class_reason { get; set; }
        public List<Dictionary<string, object>> matches { get; set; }
        public string match_confidence { get; set; }
    }
} 
