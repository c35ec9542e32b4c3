namespace OnlineServices
{
    /// <summary>
    /// How a reported feature value relates to its programmed value (see FeatureStrings.Conversion):
    /// exactly the same, or scaled up or down.
    /// </summary>
    public enum FeatureConversionType
    {
        None,
        ScaleUp,
        ScaleDown
    }
}
