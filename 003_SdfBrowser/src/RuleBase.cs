/*
 * Holds the bounds and message subject shared by the validation rules, defaulting to the range 0
 * to 100.
 */
using System.Windows.Controls;

namespace SdfBrowser
{
    public abstract class RuleBase : ValidationRule
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public string Subject { get; set; }

        protected RuleBase()
        {
            Min = 0;
            Max = 100;
            Subject = "";
        }
    }
}
