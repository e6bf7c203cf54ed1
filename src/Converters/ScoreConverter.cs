/*
 * Formats a bound score as a one-decimal percentage string and shrinks values above 100 by a power
 * of ten. Null input, or input that cannot be converted to a number, shows 0.0%. Converting back
 * is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RevitUniClassWizard.Converters
{
    public class ScoreConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try 
            {
                if (value == null) return "0.0%";
                
                double score = 0;
                if (value is double doubleValue)
                {
                    score = doubleValue;
                }
                else
                {
                    score = System.Convert.ToDouble(value);
                }
                
                // Handle values that are larger than expected
                double normalizedScore;
                // Values are treated as percentages already, so 1500 gives 15.0%, 250 gives 25.0%,
                // 85 stays 85.0%, and a fraction such as 0.5 shows as 0.5% rather than 50%.
                if (score > 1000)
                {
                    normalizedScore = score / 100;
                }
                else if (score > 100)
                {
                    normalizedScore = score / 10;
                }
                else
                {
                    normalizedScore = score;
                }
                
                // The interpolation formats with the current thread culture, not the culture
                // argument.
                return $"{normalizedScore:0.0}%";
            }
            catch 
            {
                return "0.0%";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
} 
