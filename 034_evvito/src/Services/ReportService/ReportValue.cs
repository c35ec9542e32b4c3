namespace evvito.Services.ReportService
{
    public class ReportValue
    {
        private string _unit;

        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Never returns null; a null unit reads back as an empty string.
        /// </summary>
        public string Unit { get => _unit == null ? string.Empty : _unit; set => _unit = value; }
        public string PropName { get; }
        public bool Show { get; set; } = true;

        public ReportValue(string displayName, string value, string unit, string propertyName)
        {
            Name = displayName;
            Value = value;
            Unit = unit;
            PropName = propertyName;
        }

        /// <summary>
        /// For all names with '_', we will remove the instantiation and make it nice for the report customer :)
        /// </summary>
        public string GetNonInstanceName()
        {
            // Only the first underscore counts: "ast.la_0" gives "ast.la", and "a_b_c" gives "a".
            // With no underscore, or one at index 0, the full name is kept.
            int lowDashIdx = PropName.IndexOf('_');
            if (lowDashIdx <= 0) return PropName;
            return PropName.Substring(0, lowDashIdx);
        }
    }
}
