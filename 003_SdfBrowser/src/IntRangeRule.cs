/*
 * Accepts only strings that parse as an int within Min to Max inclusive; with the defaults and no
 * Subject, a failure reads "Must be a number between 0 and 100".
 */
using System.Globalization;
using System.Windows.Controls;

namespace SdfBrowser
{
    public class IntRangeRule : RuleBase
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int i;
            if (!(value is string) || !int.TryParse((string)value, out i) || i < Min || i > Max)
                return new ValidationResult(false, string.Format("{0}{1} be a number between {2} and {3}", Subject, string.IsNullOrEmpty(Subject) ? "Must" : " must", Min, Max));
            return new ValidationResult(true, null);
        }
    }
}
