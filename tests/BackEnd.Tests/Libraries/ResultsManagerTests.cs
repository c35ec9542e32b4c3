/*
 * Feeds programmed-driver results into a ResultsDB with a batch size of two. It then checks the
 * counters, the batch event, the saved XML structure and a reload from that structure.
 */
using RentaVik.ProgrammingCommon;
using RentaVik.ResultsManager;
using RentaVik.XmlData;

namespace BackEnd.Tests.Libraries;

public class ResultsManagerTests
{
    private const string EcgXml = """
        <LuminaireDescription Version="4" Author="test">
          <MetaData><LuminaireName>Hall</LuminaireName></MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData>
                <BasicCode>SDC35D</BasicCode>
                <DeviceTypeName>SDC 35W DALI</DeviceTypeName>
                <FW_Major>2</FW_Major>
                <GTIN>4052899123456</GTIN>
                <HW_Major>1</HW_Major>
                <InterfaceType BoxQty="0">DALI</InterfaceType>
              </MetaData>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    [Fact]
    public void ResultsAreCountedSavedAndReadBack()
    {
        var ecg = LuminaireDescriptionData.Decode(EcgXml).ECGDescriptions.ECGDescription[0];
        var db = new ResultsDB();
        db.ChangeBatchSize(2);
        int batchReached = 0;
        // Counts how often the event fires; completing the batch of two should raise it exactly
        // once.
        db.OnBatchSizeReached += () => batchReached++;

        db.AddBallasts(new List<ProgrammedEcgData> { new(ecg, "SN1", 5, "DALI"), new(ecg, "SN2", 0, "DALI") });
        // SN1 comes again with 0 after its earlier 5. Its later result replaces the earlier one,
        // giving two successes and no failures.
        db.AddBallasts(new List<ProgrammedEcgData> { new(ecg, "SN1", 0, "DALI") }); // a retried unit counts once
        Assert.Equal((2, 0, 0, 1), (db.GetSuccesses(), db.GetFailures(), db.GetRemainingBatch(), batchReached));
        Assert.True(db.BatchCompleted());
        Assert.True(db.GetDatabase().All(r => r.IsSmart && r.GTIN == 4052899123456 && r.EcgBC == "SDC35D"));

        var saved = db.GetLuminaireResultsStructure("DALI");
        var group = Assert.Single(saved.ECGMetadata);
        // The resubmitted SN1 is listed after SN2, in the order the results were last added.
        Assert.Equal(new[] { "SN2:Pass", "SN1:Pass" }, group.EcgInfo.Select(i => i.SN + ":" + i.Result));

        var reloaded = new ResultsDB();
        reloaded.LoadResultsFromXml(saved);
        // The reload restores the batch size from the saved structure as well as the counts.
        Assert.Equal((2, 2, 0), (reloaded.GetBatchSize(), reloaded.GetSuccesses(), reloaded.GetFailures()));
        Assert.Equal(group.EcgInfo.Select(i => i.GroupID), reloaded.GetDatabase().Select(r => r.GroupID));
    }
}
