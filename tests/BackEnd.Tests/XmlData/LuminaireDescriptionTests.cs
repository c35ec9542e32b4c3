/*
 * Checks that a two-driver luminaire description decodes from XML, encodes back losslessly, and
 * answers queries on each driver description: identification, multiplicity, interfaces, instances,
 * version, bit-field extraction, operating-mode marking, active references and MSK passwords. Each
 * test decodes the constant afresh through Load, so changes one test makes to a description cannot
 * reach another. The first driver carries the DALI and NFC allocations, the operating mode and the
 * data source; the second holds only the MSK sub-device.
 */
using System.Xml.Linq;
using RentaVik.Common;
using RentaVik.XmlData;
using Xunit;

namespace BackEnd.Tests.XmlData;

public class LuminaireDescriptionTests
{
    // Written as LuminaireDescriptionData.Encode writes it, so a lossless round trip gives it back.
    private const string TwoEcgXml = """
        <?xml version="1.0" encoding="utf-16"?>
        <LuminaireDescription xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema" Version="4" Author="test" ToolName="ZENBEVIO-p4.0">
          <MetaData>
            <LockSettings>false</LockSettings>
            <VerifyParameters>true</VerifyParameters>
            <FamilyProgramming>false</FamilyProgramming>
            <IsEnableSingleProgramming>false</IsEnableSingleProgramming>
            <LuminaireName>Two drivers</LuminaireName>
            <OEM code="1234" toBeProgrammed="false" LockPartial="false" Type="0" />
            <Multiplicity>Multiple</Multiplicity>
            <Role>M</Role>
          </MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData>
                <BasicCode>SDC35D</BasicCode>
                <DALIClearAddress>false</DALIClearAddress>
                <DeviceTypeName>SDC 35W DALI</DeviceTypeName>
                <FW_Major>2</FW_Major>
                <GTIN>4052899123456</GTIN>
                <HW_Major>1</HW_Major>
                <InterfaceType BoxQty="0">DALI</InterfaceType>
                <InterfaceType BoxQty="4">NFC</InterfaceType>
                <Multiplicity>2</Multiplicity>
                <LEDSetVersion>0</LEDSetVersion>
                <MaxInstance>2</MaxInstance>
              </MetaData>
              <DALIProperties Programming="true" MultipleInstance="false" ForceInstanceEqual="false">
                <DALIdevicetype>6</DALIdevicetype>
                <Property AdditionalType="0" AccessType="RW" PgmName="PowerOnLevel" DeviceType="0" Volatile="false">
                  <Allocation Interface="NFC" Instance="0" NetworkByteOrder="true">
                    <MemAddress Bank="0" Bit="0" Byte="12" />
                    <Size BitCount="0" ByteCount="1" />
                  </Allocation>
                  <Format ActiveRef="false">
                    <Scale Instance="0" Default="254" SetValue="200" Type="xsd:unsignedByte" />
                  </Format>
                </Property>
              </DALIProperties>
              <SubDevices>
                <SubDevice PgmName="GFM-1" Programming="true" MultipleInstance="false" ForceInstanceEqual="false" CRCCheckNotSupported="false" LockProgramming="false">
                  <Property AdditionalType="0" AccessType="RW" PgmName="GFM-1:OpMode" Volatile="false" PermW="9">
                    <Allocation Interface="NFC" Instance="0" NetworkByteOrder="true">
                      <MemAddress Bank="30" Bit="2" Byte="4" />
                      <Size BitCount="3" ByteCount="0" />
                    </Allocation>
                    <Format ActiveRef="false">
                      <Scale Instance="0" SetValue="5" Type="xsd:unsignedByte" />
                    </Format>
                  </Property>
                </SubDevice>
                <SubDevice PgmName="INFO-0" Programming="true" MultipleInstance="false" ForceInstanceEqual="false" CRCCheckNotSupported="false" LockProgramming="false">
                  <Property AdditionalType="0" AccessType="RW" PgmName="INFO-0:Year" Volatile="false">
                    <Allocation Interface="NFC" Instance="0" NetworkByteOrder="true">
                      <MemAddress Bank="31" Bit="0" Byte="0" />
                      <Size BitCount="0" ByteCount="1" />
                    </Allocation>
                    <Format ActiveRef="true">
                      <Scale Instance="0" SetValue="0" Type="xsd:unsignedByte" />
                      <ActiveRef ID="Year" Offset="0" />
                    </Format>
                  </Property>
                </SubDevice>
              </SubDevices>
              <OperatingModes Programming="false" LockProgramming="false">
                <Mode Name="Two channels" Active="true">
                  <Setting Ref="GFM-1:OpMode" Value="5" />
                  <Module Ref="CV:Channels" Value="2" />
                </Mode>
              </OperatingModes>
              <LEDModule Name="LM 350" ID="7" Type="LED" Custom="false">
                <Property PgmName="Current" SetValue="350" />
              </LEDModule>
              <DataSource>
                <Ref ID="Year" SourceType="System.Date.YY" DataType="xsd:unsignedByte" ByteSize="1" />
              </DataSource>
            </ECGDescription>
            <ECGDescription Programming="false">
              <MetaData>
                <DALIClearAddress>false</DALIClearAddress>
                <DeviceTypeName>SDC 35W DALI V3</DeviceTypeName>
                <FW_Major>3</FW_Major>
                <GTIN>4052899654321</GTIN>
                <HW_Major>0</HW_Major>
                <InterfaceType BoxQty="0">NFC</InterfaceType>
                <LEDSetVersion>0</LEDSetVersion>
                <MaxInstance>0</MaxInstance>
              </MetaData>
              <SubDevices>
                <SubDevice PgmName="MSK-0" Programming="true" MultipleInstance="false" ForceInstanceEqual="false" CRCCheckNotSupported="false" LockProgramming="false">
                  <Property AdditionalType="0" AccessType="RW" PgmName="MSK-0:MasterPwd" Volatile="false">
                    <Format ActiveRef="false">
                      <Scale Instance="0" SetValue="0x0000ABCD" Type="xsd:MSKPassword" />
                    </Format>
                  </Property>
                  <Property AdditionalType="0" AccessType="RW" PgmName="MSK-0:NewMasterPwd" Volatile="false">
                    <Format ActiveRef="false">
                      <Scale Instance="0" SetValue="0" Type="xsd:MSKPassword" />
                    </Format>
                  </Property>
                  <Property AdditionalType="0" AccessType="RW" PgmName="MSK-0:MasterPwdConfirm" Volatile="false">
                    <Format ActiveRef="false">
                      <Scale Instance="0" SetValue="0" Type="xsd:unsignedByte" />
                    </Format>
                  </Property>
                </SubDevice>
              </SubDevices>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    /// <summary>
    /// The null-forgiving operator assumes Decode yields a description for this constant; the tests
    /// then use the result directly.
    /// </summary>
    private static LuminaireDescriptionData Load() => LuminaireDescriptionData.Decode(TwoEcgXml)!;

    [Fact]
    public void TwoEcgLuminaire_DecodesAndEncodesBackToTheSameXml()
    {
        LuminaireDescriptionData luminaire = Load();

        Assert.Equal(2, luminaire.GetEcgDescriptions().Count);
        // Both sides go through XDocument.Parse and ToString, so only the element tree and its
        // attributes are compared, not whitespace or the XML declaration.
        Assert.Equal(XDocument.Parse(TwoEcgXml).ToString(), XDocument.Parse(luminaire.Encode()).ToString());
    }

    [Fact]
    public void EcgDescriptions_ReportIdentificationMultiplicityInterfacesAndInstances()
    {
        // Load is called twice, so first and second come from separately decoded luminaires.
        var (first, second) = (Load().GetEcgDescriptions()[0], Load().GetEcgDescriptions()[1]);

        // GTIN, FW_Major and HW_Major come from each description's MetaData block.
        Assert.Equal((4052899123456ul, 2, 1), (first.GetGTIN(), first.GetFwMajor(), first.GetHwMajor()));
        Assert.Equal((4052899654321ul, 3, 0), (second.GetGTIN(), second.GetFwMajor(), second.GetHwMajor()));
        // The second description has no Multiplicity element and reports 1.
        Assert.Equal((2, 1), (first.GetEcgMultiplicity(), second.GetEcgMultiplicity()));
        Assert.Equal(new[] { "DALI", "NFC" }, first.GetProgrammingInterfaceList());
        Assert.Equal(new[] { "NFC" }, second.GetProgrammingInterfaceList());
        // The active mode's CV:Channels module, else MaxInstance (at least 1).
        Assert.Equal((2, 1), (first.GetCurrentOperatingModeInstancesOrMax(), second.GetCurrentOperatingModeInstancesOrMax()));
        // The configuration counts key each driver by its hash and weight it by its multiplicity:
        // 2 for the first and 1 for the second. The hash is built from GTIN, firmware major and
        // hardware major, here 4052899123456, 2 and 1.
        Assert.Equal(new Dictionary<string, int> { [first.GetEcgHashString()] = 2, [second.GetEcgHashString()] = 1 },
            Load().GetEcgsInConfigurationCounts());
        Assert.Equal(first.GetEcgHashString(), Utils.GenerateEcgHash(4052899123456, 2, 1));
    }

    [Fact]
    public void VersionCheck_RejectsAFileNewerThanSupported()
    {
        // Raising the Version attribute from 4 to 12 makes the same content unsupported, while the
        // unchanged file reports Correct.
        LuminaireDescriptionData luminaire = LuminaireDescriptionData.Decode(TwoEcgXml.Replace("Version=\"4\"", "Version=\"12\""))!;

        Assert.Equal(XmlVersionResult.NotSupported, luminaire.IsVersionValid());
        Assert.Equal(XmlVersionResult.Correct, Load().IsVersionValid());
    }

    [Fact]
    public void SubdeviceData_IsExtractedAsBitField_UnlessTheOperatingModeIsKept()
    {
        EcgDescriptionData ecg = Load().GetFirstEcg();

        // GFM-1:OpMode sits in bank 30, byte 4, bits 2 to 4 (Bit 2, BitCount 3), giving the mask
        // 0x1C; its SetValue 5 is shifted into place as 5 << 2 = 0x14.
        RawProgrammablePropertyData opMode = ecg.ExtractSubdevicesProgrammingData("NFC", 0).Single(o => o.name == "GFM-1:OpMode");
        Assert.Equal((30, 4, (byte)0x1C, (byte)(5 << 2)), (opMode.bank, opMode.address, opMode.bitMask, opMode.bitData));
        // PermW 9 on that property sets bit 9 of the required-permissions mask, 0x200.
        Assert.Equal(1u << 9, ecg.RequiredProgrammingPermissionsMask());

        // OperatingModes Programming="false": the settings the modes make are not written.
        ecg.MarkOperatingModeSettings();
        // Once marked, OpMode is left out of the extracted data, and since it is the only property
        // in this description with PermW, the mask drops to 0.
        Assert.DoesNotContain(ecg.ExtractSubdevicesProgrammingData("NFC", 0), o => o.name == "GFM-1:OpMode");
        Assert.Equal(0u, ecg.RequiredProgrammingPermissionsMask());
    }

    [Fact]
    public void ActiveReference_TakesTheValueOfItsDataSource()
    {
        EcgDescriptionData ecg = Load().GetFirstEcg();
        // In this description only INFO-0:Year has ActiveRef true, and it points at the Year data
        // source.
        Assert.True(ecg.HasActiveRef());

        // Data sources are prepared for instance 0 before the references are updated, so the Year
        // reference can take the value its source produces.
        ecg.PrepareDataSources(0);
        ecg.UpdateAllActiveReferences();

        // The single active-reference entry holds one byte, the last two digits of the current
        // year, in line with the source's System.Date.YY type and ByteSize 1.
        RawProgrammablePropertyData year = Assert.Single(ecg.ExtractSubdevicesActiveRefData("NFC", 0));
        Assert.Equal(new[] { (byte)(DateTime.Today.Year % 100) }, year.byteData);
    }

    [Fact]
    public void MskPasswords_AreReadAndSetByExactNameWithTheirConfirmationByte()
    {
        // The test works on a Clone of the second description, the one that holds the MSK
        // sub-device.
        EcgDescriptionData ecg = Load().GetEcgDescriptions()[1].Clone();

        // The SetValue 0x0000ABCD reads back as its eight hex digits without the prefix.
        Assert.Equal("0000ABCD", ecg.GetMasterPassword());
        // Setting a new master password fills NewMasterPwd and writes a confirmation byte into
        // MasterPwdConfirm: the sum of the password's four bytes, 0x114, kept to its low byte,
        // 0x14.
        ecg.SetMskNewMasterPasswordAndConfirm("12345678");
        SubDeviceData msk = ecg.GetSubDevice("MSK-0");
        Assert.Equal("12345678", msk.GetProperty("MSK-0:NewMasterPwd").GetSetValue());
        Assert.Equal(0x14, msk.GetProperty("MSK-0:MasterPwdConfirm").GetSetValueInt()); // 0x12+0x34+0x56+0x78
        // Setting a new password does not replace the current master password.
        Assert.Equal("0000ABCD", ecg.GetMasterPassword());
    }
}
