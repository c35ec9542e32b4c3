/*
 * Checks that ProgrammingStrategyFactory refuses with no interface selected, and refuses an NFC
 * reader for a luminaire with two ECGs. StartProgramming without a usable engine returns
 * NullProgrammingEngine. An OT programmer interface is accepted. Messages from OnReportError are
 * checked in the order they arrive.
 */
using RentaVik.ProgrammingCommon;
using RentaVik.ProgrammingEngines;
using RentaVik.XmlData;

namespace BackEnd.Tests.ProgrammingEngines;

public class GeneralProgrammingEngineTests
{
    [Fact]
    public void NoEngineWithoutAnInterfaceOrForAnNfcLuminaireOfTwoDrivers()
    {
        var engine = new GeneralProgrammingEngine();
        var errors = new List<string>();
        engine.OnReportError += errors.Add;
        var luminaire = LuminaireDescriptionData.Decode(OTProgrammingEngineTests.Luminaire);
        // Cloning the first ECG gives the luminaire two ECG descriptions.
        luminaire.ECGDescriptions.ECGDescription.Add(luminaire.GetFirstEcg().Clone());

        Assert.False(engine.ProgrammingStrategyFactory(luminaire, new ProgrammingTaskOption()));
        Assert.False(engine.ProgrammingStrategyFactory(luminaire, new ProgrammingTaskOption { SelectedPI = new NfcSelretecInterface(ReaderPortType.USB, 1, "", 86, "") }));
        // After the failed factory calls, StartProgramming returns NullProgrammingEngine instead
        // of programming.
        Assert.Equal(ProgrammingErrorsEnum.NullProgrammingEngine, engine.StartProgramming(luminaire, new ProgrammingTaskOption()));
        Assert.True(engine.ProgrammingStrategyFactory(luminaire, new ProgrammingTaskOption { SelectedPI = new OtProgrammerInterface("COM9", "") }));
        // Exactly three messages are expected across all the calls, in this order.
        Assert.Equal(new[] { "tConfigErrorNoEcg", "tConfigErrorNfcMultiEcg", "Currrent Programming Interface is not compatible with this ECG." }, errors);
    }
}
