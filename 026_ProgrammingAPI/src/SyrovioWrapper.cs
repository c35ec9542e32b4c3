/*
 * Forwards two calls to static ProgrammingAPI methods. It loads a production file in the
 * list-generator interface mode, and it returns the DALI command stream as CSV text.
 */
namespace ProgrammingAPI
{
    public class SyrovioWrapper
    {
        public ApplicationConstants.ReturnCode LoadProductionFile(string fileName)
        {
            return ProgrammingAPI.LoadProductionFile(
                fileName,
                Helper.InterfaceType.ListGenerator,
                ""
                );
        }

        public string GenerateDaliCommandStream()
        {
            return ProgrammingAPI.GenerateDaliCommandStreamAsCSV();
        }
        

    }
}
