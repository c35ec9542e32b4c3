/*
 * Verifies an API key and returns a string result for it.
 */
namespace DDStoreApi.Services.SecurityService.Contracts
{
    public interface IAuthServiceClient
    {
        string VerifyKey(string apiKey);
    }
}
