/*
 * Declares family programming over an uploaded production file. It can generate a converted file
 * as a stream, validate the conversion into a ValidationSummary, or import the file as a kept
 * project and return its id. Targets come either as one GTIN/FW/HW triple or as one driverInfos
 * string.
 */
using evvito.Models;

namespace evvito.Services.FamilyProgService;

/// <summary>Family programming: production files for a driver family built from an uploaded one.</summary>
public interface IFamilyProgService
{
    Task<Stream> GenerateFamilyProgrammingPf(Stream prodFile, string gtin, string fwVersion, string hwVersion, string oemId);
    Task<Stream> GenerateFamilyProgrammingPf(Stream prodFile, string driverInfos, string oemId);
    ValidationSummary ValidateFamilyProgrammingPf(Stream prodFile, string gtin, string fwVersion, string hwVersion, string oemId);
    ValidationSummary ValidateFamilyProgrammingPf(Stream prodFile, string driverInfos, string oemId);
    long GenerateFamilyProgrammingImport(string fileName, Stream prodFile, string oemId);
}
