/*
 * Checks how programming data and results are shaped for the online services. A luminaire
 * description is decoded from XML, wrapped in ProgrammingDataAPIParameters and serialized with
 * Json.NET. One ECG of the same description is packed by ProgrammingResultsApi from a
 * ProgrammedEcgData record. Both tests share the XML, so editing a value in it moves both tests'
 * expectations.
 */
using Newtonsoft.Json.Linq;
using OnlineServices;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace BackEnd.Tests.Libraries;

public class OnlineServicesTests
{
    /// <summary>
    /// One ECG with a DALI property and two sub-devices that mix read-only and read-write
    /// properties and a non-zero and a zero password, so a single decode covers every case the key
    /// mapping has to sort.
    /// </summary>
    private const string LuminaireXml = """
        <LuminaireDescription Version="4" Author="test" ToolName="ZENBEVIO-p4.0">
          <MetaData>
            <LockSettings>true</LockSettings>
            <VerifyParameters>true</VerifyParameters>
            <FamilyProgramming>false</FamilyProgramming>
            <IsEnableSingleProgramming>false</IsEnableSingleProgramming>
            <LuminaireName>Hall</LuminaireName>
          </MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData>
                <FW_Major>2</FW_Major>
                <GTIN>4052899123456</GTIN>
                <HW_Major>1</HW_Major>
                <InterfaceType BoxQty="0">DALI</InterfaceType>
              </MetaData>
              <DALIProperties Programming="true" MultipleInstance="false" ForceInstanceEqual="false">
                <Property AccessType="RW" PgmName="PowerOnLevel">
                  <Format ActiveRef="false"><Scale Instance="0" SetValue="200" Type="xsd:unsignedByte" /></Format>
                </Property>
              </DALIProperties>
              <SubDevices>
                <SubDevice PgmName="ConstLum-0" Programming="true">
                  <Property AccessType="RW" PgmName="ConstLum-0:Command-ClmEnable">
                    <Format ActiveRef="false"><Scale Instance="0" SetValue="1" Type="xsd:unsignedByte" /></Format>
                  </Property>
                  <Property AccessType="R" PgmName="ConstLum-0:Version">
                    <Format ActiveRef="false"><Scale Instance="0" SetValue="3" Type="xsd:unsignedByte" /></Format>
                  </Property>
                </SubDevice>
                <SubDevice PgmName="MSK-0" Programming="true">
                  <Property AccessType="RW" PgmName="MSK-0:MasterPwd">
                    <Format ActiveRef="false"><Scale Instance="0" SetValue="0x0000ABCD" Type="xsd:MSKPassword" /></Format>
                  </Property>
                  <Property AccessType="RW" PgmName="MSK-0:NewMasterPwd">
                    <Format ActiveRef="false"><Scale Instance="0" SetValue="0" Type="xsd:MSKPassword" /></Format>
                  </Property>
                </SubDevice>
              </SubDevices>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    [Fact]
    public void ProgrammingDataIsSentUnderTheShortKeys()
    {
        // JObject.FromObject serializes the parameters the way they are sent, so the assertions
        // see the wire keys rather than the C# member names.
        var json = JObject.FromObject(new ProgrammingDataAPIParameters(LuminaireDescriptionData.Decode(LuminaireXml), "tool", "1.0"));

        Assert.Equal("4052899123456", (string)json["gtin0"]);
        // With a single ECG description the second slot is still present, holding JSON null rather
        // than being left out.
        Assert.Equal(JTokenType.Null, json["gtin1"].Type);
        Assert.True((bool)json["lum_locked"] && (bool)json["disable_fam"]);
        // Only readable-writable properties; a password only tells whether it is set.
        Assert.Equal(new Dictionary<string, string> { ["da:po"] = "200", ["cl0:EN"] = "1", ["ms0:MasterPwd"] = "mask" },
            json["data0"].ToObject<Dictionary<string, string>>());

        // A third ECG description has no slot; the first two are still sent.
        string ecg = LuminaireXml[LuminaireXml.IndexOf("<ECGDescription ")..(LuminaireXml.IndexOf("</ECGDescription>") + 17)];
        // The slice starts at "<ECGDescription " with its trailing space so it skips
        // "<ECGDescriptions>", and 17 is the length of "</ECGDescription>", so ecg is one whole
        // element; tripling it gives three descriptions with the same GTIN.
        var three = JObject.FromObject(new ProgrammingDataAPIParameters(LuminaireDescriptionData.Decode(LuminaireXml.Replace(ecg, ecg + ecg + ecg)), "tool", "1.0"));
        Assert.Equal("4052899123456", (string)three["gtin1"]);
    }

    [Fact]
    public void ProgrammingResultPacksInterfaceReaderAndBoxSize()
    {
        var ecg = LuminaireDescriptionData.Decode(LuminaireXml).ECGDescriptions.ECGDescription[0];
        var single = new ProgrammingResultsApi();
        single.InitFromResult(new ProgrammedEcgData(ecg, "SN1", 0, "NFC", 45, 1));
        var box = new ProgrammingResultsApi();
        box.InitFromResult(new ProgrammedEcgData(ecg, "SN2", 3, "DALI", 1045, 4));

        // The expected codes add an interface term (4 for NFC here, 1 for DALI below) and a term
        // of 4500 that both records share, though their reader values are 45 and 1045. A further
        // 400000 applies only to the second, boxed record.
        Assert.Equal((4 + 4500, "4052899123456", "0"), (single.ProgInterFaceType, single.GTIN, single.ProgramResult));
        Assert.Equal(1 + 4500 + 400000, box.ProgInterFaceType);
    }
}
