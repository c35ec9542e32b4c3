namespace OnlineServices
{
    /// <summary>
    /// Interface codes reported to the cloud (ProgrammingResultsApi parses
    /// ProgrammedEcgData.InterfaceType into it); the same values as 026's
    /// ApplicationConstants.ProgInterfaceType, which 023 cannot reach because 026 references 023.
    /// </summary>
    public enum ProgInterfaceType
    {
        Unknown = 0,
        DALI = 0x01,
        OSRSER = 0x02,
        NFC = 0x04,
    }
}
