namespace evvito.Services.ReportService
{
    public class ReportValue
    {
        private string _unit;

        public string Name { get; set; }
        public string Value { get; set; }
        public string Unit { get => _unit == null ? string.Empty : _unit; set => _unit = value; }
        public string PropName { get; }
        public bool Show { get; set; } = true;

        public ReportValue(string name, string value, string unit, string propName)
        {
            Name = name;
            Value = value;
            Unit = unit;
            PropName = propName;
        }

        /// <summary>
        /// For all names with '_', we will remove the instantiation and make it nice for the report customer :)
        /// </summary>
        public string GetNonInstanceName()
        {
            int lowDashIdx = PropName.IndexOf('_');
            if (lowDashIdx <= 0) return PropName;
            return PropName.Substring(0, lowDashIdx);
        }
    }
}
