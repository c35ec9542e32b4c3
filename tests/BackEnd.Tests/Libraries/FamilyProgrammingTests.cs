/*
 * Checks that FamilyProgrammingCloud, given a source luminaire and a list of found drivers, uses a
 * converted luminaire already in its local cache and maps the source's bank 1 workaround onto it.
 * The test writes that cache file itself and deletes it afterwards.
 */
using RentaVik.Common;
using RentaVik.FamilyProgramming;
using RentaVik.Importers;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace BackEnd.Tests.Libraries;

public class FamilyProgrammingTests
{
    /// <summary>
    /// Builds a one-driver luminaire in which only the GTIN and the firmware major vary.
    /// </summary>
    private static LuminaireDescriptionData Luminaire(ulong gtin, int fw) => LuminaireDescriptionData.Decode($"""
        <LuminaireDescription Version="4" Author="test">
          <MetaData><LuminaireName>Hall</LuminaireName></MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData><FW_Major>{fw}</FW_Major><GTIN>{gtin}</GTIN><HW_Major>1</HW_Major><InterfaceType BoxQty="0">NFC</InterfaceType></MetaData>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """);

    [Fact]
    public void ConversionKeptInTheCacheIsMappedOntoTheFoundDriver()
    {
        var source = Luminaire(4052899123456, 2);
        source.GetFirstEcg().AddBank1Workaround("OEM:Name", "ACME");
        var converted = Luminaire(4052899654321, 3);
        var cache = new FamilyProgrammingCloud(30);
        // The cache file of this source for this driver, named and stored as FamilyProgrammingCloud does.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Tuner4TRONIC\RentaVik4\Cache")
            + @"\" + source.GetLuminaireHashAlternative() + "40528996543213.luc";
        // The file name ends in the target GTIN 4052899654321 followed by firmware 3, the driver
        // passed to the search below. The converted luminaire is then stored encrypted inside the
        // zip.
        selvolix_decoder.CreateZipFile(file);
        selvolix_decoder.UpdateFileAndEncryptInSelvolix(file, selvolix_decoder.OsrtupProductionLuminaireConfigurationName, converted.Encode());
        try
        {
            var result = cache.FamilyProgrammingSearchAndMap(source, new List<EcgIdentification> { new(4052899654321, 3, 1) }, out var destination, out var errors);

            // Success comes with no error container, and the destination takes the found driver's
            // GTIN instead of the source's 4052899123456.
            Assert.Equal((FamilyProgrammingResult.Ok, 4052899654321UL, (FamilyProgrammingMessagesContainer?)null), (result, destination.GetFirstEcg().GetGTIN(), errors));
            Assert.Equal(Tuple.Create("OEM:Name", "ACME"), Assert.Single(destination.GetFirstEcg().EcgWorkaroundData.Bank1Replacements));
        }
        finally
        {
            // Removed even after a failed assert, so a stale conversion cannot satisfy a later
            // run.
            File.Delete(file);
        }
    }
}
