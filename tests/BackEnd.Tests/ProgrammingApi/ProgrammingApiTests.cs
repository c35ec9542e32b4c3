/*
 * Drives ProgrammingAPI in-process against the PRG-MUL2 emulator on COM97. An encrypted production
 * file for another GTIN is loaded and mapped onto the emulator's driver through a cache file. The
 * test then checks that disableFamilyProgramming makes ProgramBlocking fail with PGM303 without
 * writing, while a plain call programs bank 2. IsWorking must read true at every progress event
 * and false once the calls return.
 */
using BackEnd.Tests.ProgrammingEngines;
using CalvarixStub;
using ProgrammingAPI;
using RentaVik.Importers;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace BackEnd.Tests.ProgrammingApi;

// ProgrammingAPI (026) as a host program calls it in-process, against the PRG-MUL2 stand-in.
[Collection("SerialHw")]
public class ProgrammingApiTests
{
    [Fact]
    public void ProgramBlockingIsBusyWhileItRunsAndKeepsFamilyProgrammingOffWhenAsked()
    {
        using var prg = CalvarixEmulator.Start("COM97");
        // Bank 2 starts blank, so bytes 4-5 reading 0xFF afterwards means nothing was written.
        prg.OneToTen.Banks[2] = MemoryBankImages.Blank(0x1F);
        // A file for another driver (GTIN ...24) that allows family programming; its cached
        // conversion maps it onto the stand-in's driver (GTIN ...17, firmware 1).
        var source = OneToTenProgrammingEngineTests.Luminaire.Replace("4000000000017", "4000000000024")
            .Replace("</LuminaireName>", "</LuminaireName><FamilyProgramming>true</FamilyProgramming><Multiplicity>Single</Multiplicity><Rework selected=\"false\" />");
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "family.osrtup");
        selvolix_decoder.CreateZipFile(file);
        selvolix_decoder.UpdateFileAndEncryptInSelvolix(file, selvolix_decoder.OsrtupProductionLuminaireConfigurationName, source);
        // The cache name joins the source's alternative hash with the target GTIN and firmware.
        // This cache holds the unmodified luminaire that the load maps onto.
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Tuner4TRONIC\RentaVik4\Cache")
            + @"\" + LuminaireDescriptionData.Decode(source).GetLuminaireHashAlternative() + "40000000000171.luc";
        selvolix_decoder.CreateZipFile(cache);
        selvolix_decoder.UpdateFileAndEncryptInSelvolix(cache, selvolix_decoder.OsrtupProductionLuminaireConfigurationName, OneToTenProgrammingEngineTests.Luminaire);
        var busy = new List<bool>();
        // The static event fires during programming, and each firing records whether the API
        // reports itself busy.
        EventHandler<ValueEventArgs> progress = (_, _) => busy.Add(ProgrammingAPI.ProgrammingAPI.IsWorking());
        ProgrammingAPI.ProgrammingAPI.ProgressChanged += progress;
        try
        {
            ProgrammingAPI.ProgrammingAPI.SetCloudEnable(false);
            Assert.Equal(ApplicationConstants.ReturnCode.Success, ProgrammingAPI.ProgrammingAPI.LoadProductionFile(file, Helper.InterfaceType.PRG_MUL2_1to10, "COM97"));

            // With family programming turned off, the file's foreign GTIN is rejected and bank 2
            // stays blank.
            Assert.Equal(ProgrammingErrorsEnum.PGM303, ProgrammingAPI.ProgrammingAPI.ProgramBlocking(disableFamilyProgramming: true));
            Assert.Equal(new byte[] { 0xFF, 0xFF }, prg.OneToTen.Banks[2][4..6]);
            Assert.Equal(ProgrammingErrorsEnum.PGM_SUCCESSFUL, ProgrammingAPI.ProgrammingAPI.ProgramBlocking());
            Assert.Equal(new byte[] { 0x02, 0xBC }, prg.OneToTen.Banks[2][4..6]);
        }
        finally
        {
            ProgrammingAPI.ProgrammingAPI.ProgressChanged -= progress;
            // The handler is removed and the cache file deleted even on failure, so later tests
            // don't see them.
            File.Delete(cache);
        }
        Assert.NotEmpty(busy);
        Assert.All(busy, Assert.True);
        Assert.False(ProgrammingAPI.ProgrammingAPI.IsWorking());
    }
}
