/*
 * Accepts a string whose length lies within Min to Max inclusive; null or non-string values fail,
 * and a Subject of Name yields "Name must be a string with length between 0 and 100".
 */
using System.Globalization;
using System.Windows.Controls;

namespace SdfBrowser
{
    public class StringRule : RuleBase
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!(value is string) || ((string)value).Length < Min || ((string)value).Length > Max)
                return new ValidationResult(false, string.Format("{0}{1} be a string with length between {2} and {3}", Subject, string.IsNullOrEmpty(Subject) ? "Must" : " must", Min, Max));
            return new ValidationResult(true, null);
        }
    }
}
