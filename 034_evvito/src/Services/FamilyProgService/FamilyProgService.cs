using evvito.Models;

namespace evvito.Services.FamilyProgService;

/// <summary>
/// Not written yet (issue 9 covers project management only): every call fails, so the family
/// endpoints answer 500.
/// </summary>
public class FamilyProgService : IFamilyProgService
{
    public Task<Stream> GenerateFamilyProgrammingPf(Stream prodFile, string gtin, string fwVersion, string hwVersion, string oemId) => throw new NotImplementedException();
    public Task<Stream> GenerateFamilyProgrammingPf(Stream prodFile, string driverInfos, string oemId) => throw new NotImplementedException();
    public ValidationSummary ValidateFamilyProgrammingPf(Stream prodFile, string gtin, string fwVersion, string hwVersion, string oemId) => throw new NotImplementedException();
    public ValidationSummary ValidateFamilyProgrammingPf(Stream prodFile, string driverInfos, string oemId) => throw new NotImplementedException();
    public long GenerateFamilyProgrammingImport(string fileName, Stream prodFile, string oemId) => throw new NotImplementedException();
}
