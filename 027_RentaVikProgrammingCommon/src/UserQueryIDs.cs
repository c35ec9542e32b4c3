namespace RentaVik.ProgrammingCommon
{
    // User prompting messages from Companion
    public static class UserQueryIDs
    {

        /// <summary>
        /// The value equals the field name; changing it breaks matching with the prompt's receiver.
        /// </summary>
        public const string UserQueryId_DaliMultipleEcgs = "UserQueryId_DaliMultipleEcgs";
    }
}
