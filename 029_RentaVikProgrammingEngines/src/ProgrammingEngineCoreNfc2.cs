/*
 * Programs one batch of NFC tags that share a single configuration, in one pass of
 * SingleProgrammingRun. It identifies every tag and checks that all are the same device type, then
 * picks the configuration or maps it to the detected device. It reads the first tag's table of
 * contents, unlocks protected banks and, unless disabled, stops if any device reports it is on. It
 * then checks passwords and permissions, builds per-bank byte images from the configuration merged
 * over current tag content, adds a control-register block, writes everything (broadcast when
 * several tags are present), reads it back per tag and optionally writes per-tag active data.
 * Progress, status, errors and log lines leave through the events, and the helper loops poll the
 * halt token stored by SingleProgrammingRun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using RentaVik.NfcHw;
using RentaVik.Common;
using RentaVik.XmlData;
using RentaVik.ProgrammingCommon;
using RentaVik.MemoryBanks;
using RentaVik.FamilyProgramming;
using System.Threading;
using System.Xml.Serialization;
using System.Globalization;
using static RentaVik.ProgrammingEngines.ProgrammingEnginesUtils;

namespace RentaVik.ProgrammingEngines
{
    internal class ProgrammingEngineCoreNfc2 : IProgrammingEngineNfcCore
    {
        /// <summary>
        /// Assigned at the start of each SingleProgrammingRun; before that it is the default token,
        /// which never reports cancellation. The read, write and verify loops check it before each
        /// tag or block and throw UserHaltRequest, which the run catches and turns into
        /// ProgrammingCoreResult.End without raising a critical error.
        /// </summary>
        private CancellationToken HaltProgrammingToken;

        public event Action<int> OnDetectedEcgUpdated;
        public event Action OnProgrammingThreadFinished;
        public event Action OnEcgProgrammingStarted;
        public event Action<int> OnProgressUpdated;
        /// <summary>
        /// Status and error events carry an enum plus a text key such as "tMSCReaderErr" rather
        /// than a finished message.
        /// </summary>
        public event Action<ProgrammingMessagesEnum, string> OnCurrentStatusUpdated;
        public event Action<ProgrammingErrorsEnum, string> OnCriticalError;
        public event Action<List<ProgrammedEcgData>> OnProgrammedSerialsUpdate;
        public event Action OnProgrammingSuccessful;
        public event Action<FamilyProgrammingMessagesContainer> OnFamilyProgrammingShowErrors;
        public event EventHandler<MissinPermissionsEventArgs> OnEcgPermissionWarning;
        public event EventHandler<LogEventArgs> OnLog;
        public event EventHandler<ProgrammingUserQueryEventArgs> UserConfirmation;
        /// <summary>
        /// Outcome of HandleEcgUnlocking. SingleProgrammingRun maps each value to continue, ask the
        /// user about missing permissions, or abort with a specific error; Unknown and DriverLocked
        /// both fall into its default branch and abort as a locked driver.
        /// </summary>
        private enum MskUnlockingResultEnum
        {
            Unknown,
            UnlockSuccessful,
            DriverLocked,
            DriverMustBeRestarted,
            DriverNotMatching,
            InsufficientPermissions,
            NothingToProgram,
            FitMissingPermissions
        }

        /// <summary>
        /// Forwards to OnLog; with no subscriber the message is dropped. Callers pass ToString() as
        /// the source.
        /// </summary>
        private void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }

        /**************************************
         *  Reading ECG ID tags information
         **************************************/
        public void ReadTagsListDeviceIdentification(NFC2_HwInterface NfcReaderInstance, List<TagInfoData> tag_list)
        {
            // A null list is accepted and reads nothing. Tags are passed to
            // ReadTagDeviceIdentification in list order, and SingleProgrammingRun reads
            // IdentificationString, Fw_high, Hw_high and GTIN from these objects only after this
            // call.
            if (tag_list != null)
            {
                foreach (TagInfoData tagInformationData in tag_list)
                {
                    // Checked before each tag, so a halt takes effect between reads rather than
                    // during one.
                    if (HaltProgrammingToken.IsCancellationRequested)
                        throw new UserHaltRequest();

                    NfcReaderInstance.ReadTagDeviceIdentification(tagInformationData);
                }
            }
        }

        /**************************************
         *  Reading previously programmed data
         **************************************/
        private void CheckMemoryBanksUnderPwd2(NFC2_HwInterface NfcReaderInstance, TOC tagToc, List<TagInfoData> Tags)
        {
            // Password 2 is presented only if bank 0, 29 or 27 appears in the TOC and starts at or
            // above the first tag's protected address; banks absent from the TOC do not count.
            // Example: with ProtectedMemoryAddress 0x100, a bank 29 entry at 0x120 needs the
            // password and one at 0x80 does not.
            bool needsRfPassword = false;
            // The list must hold at least one tag; the caller treats any exception from this
            // method as a reader communication error.
            uint passwordProtectedStart = Tags.First().ProtectedMemoryAddress;

            TocEntry memoryBankInTagInformationConfigurationZone = tagToc.FindMemoryBank(0);
            if ((memoryBankInTagInformationConfigurationZone != null) && (memoryBankInTagInformationConfigurationZone.address >= passwordProtectedStart))
            {
                needsRfPassword = true;
            }
            memoryBankInTagInformationConfigurationZone = tagToc.FindMemoryBank(29);
            if ((memoryBankInTagInformationConfigurationZone != null) && (memoryBankInTagInformationConfigurationZone.address >= passwordProtectedStart))
            {
                needsRfPassword = true;
            }
            memoryBankInTagInformationConfigurationZone = tagToc.FindMemoryBank(27);
            if ((memoryBankInTagInformationConfigurationZone != null) && (memoryBankInTagInformationConfigurationZone.address >= passwordProtectedStart))
            {
                needsRfPassword = true;
            }

            if (needsRfPassword)
            {
                // The all-zero password is tried first and the tag's own Rf_pwd second. Only the
                // first tag's answer decides which one is used; the other tags receive the same
                // choice and their answers are ignored.
                byte[] zero_password = new byte[4];
                if (NfcReaderInstance.PresentPassword(Tags[0], 2, zero_password) == 0)
                {
                    //cover all Tags
                    for (int i = 1; i < Tags.Count; i++)
                    {
                        NfcReaderInstance.PresentPassword(Tags[i], 2, zero_password);
                    }
                }
                else
                {
                    if (NfcReaderInstance.PresentPassword(Tags[0], 2, Tags[0].Rf_pwd) == 0)
                    {
                        //cover all Tags
                        for (int i = 1; i < Tags.Count; i++)
                        {
                            NfcReaderInstance.PresentPassword(Tags[i], 2, Tags[i].Rf_pwd);
                        }
                    }
                    else
                    {
                        // Reached only when the first tag rejects both passwords;
                        // SingleProgrammingRun catches this as a reader error and ends the run.
                        throw new Exception("Unlocking impossible!");
                    }
                }
            }
        }

        /// <summary>
        /// Sets SerialNumber on every tag from bank 0, read separately from each tag because
        /// serials differ per tag. If the TOC has no bank 0, serials stay as they were. The serial
        /// later labels each tag's verification record and is what the active-data step matches on.
        /// </summary>
        private void ReadAllMemoryBank0(NFC2_HwInterface NfcReaderInstance, TOC TagTOC, List<TagInfoData> ECGs)
        {
            var mb0 = TagTOC.FindMemoryBank(0);
            if (mb0 != null)
            {
                foreach (var ecg in ECGs)
                {
                    var data = NfcReaderInstance.ReadByteAddress(ecg, mb0.address, (int)mb0.length);
                    // The read buffer is resized to exactly the bank length, zero-padded if
                    // shorter and cut if longer, before decoding.
                    Array.Resize(ref data, (int)mb0.length);
                    MemoryBank0 mb0_data = new MemoryBank0();
                    mb0_data.DecodeNfcRawData(data);
                    ecg.SerialNumber = mb0_data.SerialNumber.ToString();
                }
            }
        }

        /// <summary>
        /// Decides whether the configuration may be written with the given role and key. MSK path:
        /// reads the stored master and service passwords from bank 29, or from bank 27 when 29 is
        /// absent, requires every tag to hold the same pair, checks permissions and the key, then
        /// rewrites the configuration's passwords for the role. PWM path: the same checks against
        /// bank 50, without changing the configuration. MissingPermissions holds the mask reported
        /// by ArePermissionEnough, cleared in the MSK path when permissions are enough.
        /// </summary>
        private MskUnlockingResultEnum HandleEcgUnlocking(NFC2_HwInterface NfcReaderInstance, List<TagInfoData> Tags,
            EcgDescriptionData EcgProgramData, TOC TagTOC,
            bool UnlockEcg, string UnlockPwd, ProgrammingRoleEnum UserType, out uint MissingPermissions)
        {
            // The first tag is the reference; the others are only compared against it.
            TagInfoData MasterTag = Tags[0];
            MissingPermissions = 0;

            if (EcgProgramData.HasMSK())
            {
                // if the ecg programming configuration contains any MSK settings

                IMasterServicePassword mskMemoryBank;

                TocEntry mbEntry = TagTOC.FindMemoryBank(29);
                TocEntry mbEntryMSK = TagTOC.FindMemoryBank(27);

                // Bank 29 takes precedence: bank 27 is used only when the TOC has no bank 29, and
                // with neither present the method throws.
                if (mbEntry != null)
                {
                    MemoryBankBIO bankBio = new MemoryBankBIO(MemoryBankRawSource.ReadFromTag,
                        NfcReaderInstance.ReadByteAddress(MasterTag, mbEntry.address, (int)mbEntry.length));

                    if (Tags.Count > 1)
                    {
                        // One decoder is reused for every other tag, and only the two password
                        // fields are compared, so tags that differ in permissions still pass.
                        MemoryBankBIO mbCheck = new MemoryBankBIO();
                        for (int i = 1; i < Tags.Count; i++)
                        {
                            var data = NfcReaderInstance.ReadByteAddress(Tags[i], mbEntry.address, (int)mbEntry.length);
                            mbCheck.DecodeNfcRawData(data);
                            if (bankBio.MasterPassword != mbCheck.MasterPassword ||
                                 bankBio.ServicePassword != mbCheck.ServicePassword)
                            {
                                return MskUnlockingResultEnum.DriverNotMatching;
                            }
                        }
                    }

                    mskMemoryBank = bankBio;
                }
                else if (mbEntryMSK != null)
                {
                    MemoryBankMSK bankMsk = new MemoryBankMSK(MemoryBankRawSource.ReadFromTag,
                        NfcReaderInstance.ReadByteAddress(MasterTag, mbEntryMSK.address, (int)mbEntryMSK.length));

                    if (Tags.Count > 1)
                    {
                        MemoryBankMSK mbCheck = new MemoryBankMSK();
                        for (int i = 1; i < Tags.Count; i++)
                        {
                            var data =
                                NfcReaderInstance.ReadByteAddress(Tags[i], mbEntryMSK.address, (int)mbEntryMSK.length);
                            mbCheck.DecodeNfcRawData(data);
                            if (bankMsk.MasterPassword != mbCheck.MasterPassword ||
                                 bankMsk.ServicePassword != mbCheck.ServicePassword)
                            {
                                return MskUnlockingResultEnum.DriverNotMatching;
                            }
                        }
                    }

                    mskMemoryBank = bankMsk;

                    // Only the bank 27 path reads the control registers, from the master tag's
                    // ControlRegisterAddress.
                    ControlRegistersNfc2 mbControlRegisters = new ControlRegistersNfc2(NfcReaderInstance.ReadControlRegisters
                        (
                            MasterTag,
                            (int)MasterTag.ControlRegisterAddress
                        ));

                    // Example: with bank 27 at TOC index 3 the mask is 1 << 3 = 0x08; if that bit
                    // is set in the tag's PRR and the stored master password is nonzero, the run
                    // stops with DriverMustBeRestarted.
                    if (((mbControlRegisters.PRR & (1 << mbEntryMSK.index)) != 0) && (bankMsk.MasterPassword != 0))
                    {
                        return MskUnlockingResultEnum.DriverMustBeRestarted;
                    }
                }
                else
                {
                    throw new Exception("Unlocking: cannot read MSK, BIO");
                }

                // Enough clears the mask; NotEnough keeps it, which leads to
                // InsufficientPermissions at the end so the caller can put it to the user;
                // NothingToProgram returns at once, before any key check.
                switch (ArePermissionEnough(EcgProgramData, UserType, mskMemoryBank, out MissingPermissions))
                {
                    case PermissionCheckResult.Enough:
                        MissingPermissions = 0;
                        break;
                    case PermissionCheckResult.NotEnough:
                        // we can pass this point only if missing permissions were accepted by user 
                        break;
                    case PermissionCheckResult.NothingToProgram:
                        return MskUnlockingResultEnum.NothingToProgram;
                }

                // The key is read as hex and passed through EncryptMsk so it can be compared with
                // the stored value; with no key supplied, the configuration's own master password
                // is used. Example: "1A2B" parses to 0x1A2B before encryption. For Monitoring, or
                // when UnlockEcg is false, the encrypted value stays 0 and the plain key becomes
                // all zeros.
                uint encUnlockPwd = 0;
                if (UnlockEcg && UserType != ProgrammingRoleEnum.Monitoring)
                {
                    if (UnlockPwd != null)
                    {
                        encUnlockPwd =
                            Syrovio.Encryptor.Pin.EncryptMsk(uint.Parse(UnlockPwd, NumberStyles.HexNumber));
                    }
                    else
                    {
                        UnlockPwd = EcgProgramData.GetMasterPassword();
                        encUnlockPwd =
                            Syrovio.Encryptor.Pin.EncryptMsk(uint.Parse(EcgProgramData.GetMasterPassword(),
                                NumberStyles.HexNumber));
                    }
                }
                else
                {
                    UnlockPwd = "00000000";
                }

                uint msk_pwd;
                // The stored password for the role is what the key must match; Monitoring always
                // uses 0.
                switch (UserType)
                {
                    case ProgrammingRoleEnum.Administrator:
                        msk_pwd = mskMemoryBank.MasterPassword;
                        break;
                    case ProgrammingRoleEnum.Service:
                        msk_pwd = mskMemoryBank.ServicePassword;
                        break;
                    case ProgrammingRoleEnum.Monitoring:
                        msk_pwd = 0;
                        break;
                    default:
                        throw new Exception("Impossible error");
                }

                // A stored value of 0 skips the key check and resets the plain key to zeros; any
                // other value must equal the encrypted key exactly.
                if (msk_pwd == 0)
                {
                    UnlockPwd = "00000000";
                }
                else if (encUnlockPwd != msk_pwd)
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                        "Unlocking: encrypted password is not matching the ECG password.");
                    return MskUnlockingResultEnum.DriverLocked;
                }


                // The configuration that is later turned into tag bytes gets the key in the role's
                // own slot: Administrator writes it as master password, Service as service
                // password with master zeroed, Monitoring zeroes both.
                switch (UserType)
                {
                    case ProgrammingRoleEnum.Administrator:
                        EcgProgramData.SetMasterPassword(UnlockPwd);
                        break;
                    case ProgrammingRoleEnum.Service:
                        EcgProgramData.SetMasterPassword("00000000");
                        EcgProgramData.SetServicePassword(UnlockPwd);
                        break;
                    case ProgrammingRoleEnum.Monitoring:
                        EcgProgramData.SetMasterPassword("00000000");
                        EcgProgramData.SetServicePassword("00000000");
                        break;
                    default:
                        throw new Exception("Impossible error");
                }

                // When unlocking is requested and MSK-0 is not yet marked for programming, it is
                // switched on with passwords invalidated and its service and user permissions
                // taken from the tag as text, so the values written for them are the ones read
                // from the tag.
                var MskSubDevice = EcgProgramData.GetSubDevice("MSK-0");
                if (UnlockEcg && !MskSubDevice.Programming)
                {
                    EcgProgramData.MskInvalidatePasswords();
                    EcgProgramData.MskSetServicePermissions(mskMemoryBank.ServicePermissions.ToString());
                    EcgProgramData.MskSetUserPermissions(mskMemoryBank.UserPermissions.ToString());
                    MskSubDevice.Programming = true;
                }

                // InsufficientPermissions is returned only after the key check passed.
                return MissingPermissions == 0
                    ? MskUnlockingResultEnum.UnlockSuccessful
                    : MskUnlockingResultEnum.InsufficientPermissions;
            }
            else if (EcgProgramData.HasPwmConfig())
            {
                // PWM path: only bank 50 is consulted; without it the result is Unknown, which the
                // caller treats as a locked driver.
                TocEntry mbEntry = TagTOC.FindMemoryBank(50);
                if (mbEntry != null)
                {
                    MemoryBankPwmConfig bankBio = new MemoryBankPwmConfig();
                    byte[] data;
                    // A CRC failure on the first tag is taken as an unset configuration and
                    // accepted at once, skipping the other tags, the permission check and the key
                    // check.
                    if (NfcReaderInstance.ReadByteAddressedWithCrc(MasterTag, mbEntry.address, (int)mbEntry.length,
                            out data) ==
                        NfcReadResult.BlockInvalid)
                    {
                        // If the configuration is not defined tag returns CRC ERROR, that can be ignored
                        return MskUnlockingResultEnum.UnlockSuccessful;
                    }

                    bankBio.DecodeNfcRawData(data);

                    if (Tags.Count > 1)
                    {
                        MemoryBankPwmConfig mbCheck = new MemoryBankPwmConfig();
                        for (int i = 1; i < Tags.Count; i++)
                        {
                            if (NfcReaderInstance.ReadByteAddressedWithCrc(Tags[i], mbEntry.address, (int)mbEntry.length,
                                    out data) == NfcReadResult.BlockInvalid)
                            {
                                // An undefined configuration cannot match a master that holds passwords
                                if (bankBio.MasterPassword != 0 || bankBio.ServicePassword != 0)
                                {
                                    return MskUnlockingResultEnum.DriverNotMatching;
                                }
                                continue;
                            }

                            mbCheck.DecodeNfcRawData(data);
                            if (bankBio.MasterPassword != mbCheck.MasterPassword ||
                                 bankBio.ServicePassword != mbCheck.ServicePassword)
                            {
                                return MskUnlockingResultEnum.DriverNotMatching;
                            }
                        }
                    }

                    // Unlike the MSK path, missing permissions here end the run as
                    // FitMissingPermissions instead of being offered to the user.
                    switch (ArePermissionEnough(EcgProgramData, UserType, bankBio, out MissingPermissions))
                    {
                        case PermissionCheckResult.NotEnough:
                            return MskUnlockingResultEnum.FitMissingPermissions;
                        case PermissionCheckResult.NothingToProgram:
                            return MskUnlockingResultEnum.NothingToProgram;
                        case PermissionCheckResult.Enough:
                        default:
                            break;
                    }

                    // There is no fallback to the configuration's password here: with no key
                    // supplied the encrypted value stays 0, so a nonzero stored password for the
                    // role yields DriverLocked.
                    uint encUnlockPwd = 0;
                    if (UnlockEcg && UserType != ProgrammingRoleEnum.Monitoring && UnlockPwd != null)
                    {
                        encUnlockPwd =
                            Syrovio.Encryptor.Pin.EncryptMsk(uint.Parse(UnlockPwd, NumberStyles.HexNumber));
                    }

                    uint msk_pwd;
                    switch (UserType)
                    {
                        case ProgrammingRoleEnum.Administrator:
                            msk_pwd = bankBio.MasterPassword;
                            break;
                        case ProgrammingRoleEnum.Service:
                            msk_pwd = bankBio.ServicePassword;
                            break;
                        case ProgrammingRoleEnum.Monitoring:
                            msk_pwd = 0;
                            break;
                        default:
                            throw new Exception("Impossible error");
                    }

                    // A zero stored password accepts any key.
                    if (msk_pwd != 0 && encUnlockPwd != msk_pwd)
                    {
                        Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                            "Unlocking: encrypted password is not matching the ECG password.");
                        return MskUnlockingResultEnum.DriverLocked;
                    }

                    // The configuration's passwords are left as they are on this path.
                    return MskUnlockingResultEnum.UnlockSuccessful;
                }

                return MskUnlockingResultEnum.Unknown;
            }

            // Configurations with neither MSK settings nor a PWM configuration also end here as
            // Unknown.
            return MskUnlockingResultEnum.Unknown;
        }

        /// <summary>
        /// Seeds memoryBanksData with the current content of banks that will be rewritten only in
        /// part, read from the first tag, so bytes the configuration does not set come from the tag
        /// rather than from a fresh block. The dictionary is expected to be empty on entry, since
        /// Add throws for a bank already present.
        /// </summary>
        private void PreFillMemoryBankToWrite(NFC2_HwInterface NfcReaderInstance, TOC tagToc, List<TagInfoData> Tags, EcgDescriptionData ecgDescription, Dictionary<int, MemoryBankDataBlock> memoryBanksData)
        {
            HashSet<int> banksNeedingPrefill = new HashSet<int>();

            // Check subdevice banks that need reading and get used NFC blocks
            if (ecgDescription.SubDevices != null)
            {
                foreach (SubDeviceData subDevice in ecgDescription.SubDevices.SubDevice)
                {
                    if (subDevice.Programming)
                    {
                        // Only a programmed subdevice with both skipped and non-skipped properties
                        // adds its NFC banks; all-skipped or none-skipped subdevices add nothing.
                        if (subDevice.Properties.Any(o => o.InternalSkipProgramming))
                        {
                            if (subDevice.Properties.Any(o => !o.InternalSkipProgramming))
                            {
                                banksNeedingPrefill.UnionWith(subDevice.GetSubdeviceBankNumbers("NFC"));
                            }
                        }
                    }
                }
            }

            // Check DALI properties banks that need reading and get used NFC blocks
            if (ecgDescription.DALIProperties != null)
            {
                if (ecgDescription.DALIProperties.Programming)
                {
                    banksNeedingPrefill.UnionWith(ecgDescription.GetDaliPropertiesMemoryBanksList("NFC"));
                }
            }

            // The set holds each bank once, so each bank is read once. A null read leaves the bank
            // out, and CompactProgrammingRawData then builds it from a new block.
            foreach (int i in banksNeedingPrefill)
            {
                byte[] mb = NfcReaderInstance.ReadByteAddress(Tags.First(), tagToc.GetBaseAddress(i), tagToc.GetLength(i));
                if (mb != null)
                {
                    memoryBanksData.Add(i, new MemoryBankDataBlock(i, mb));
                }
            }
        }

        /// <summary>
        /// Merges property records into per-bank blocks, creating a block the first time a bank is
        /// seen. Records are applied in list order onto the same block.
        /// </summary>
        private void CompactProgrammingRawData(Dictionary<int, MemoryBankDataBlock> compactData, List<RawProgrammablePropertyData> rawData)
        {
            foreach (RawProgrammablePropertyData data in rawData)
            {
                if (!compactData.ContainsKey(data.bank))
                {
                    compactData.Add(data.bank, new MemoryBankDataBlock(data.bank));
                }

                // A nonzero bitMask changes only the masked bits at that byte; a zero mask copies
                // byteData as whole bytes. The address is cast to byte, so only its low 8 bits are
                // kept as the offset in the bank.
                if (data.bitMask != 0)
                {
                    compactData[data.bank].InsertBitfield((byte)data.address, data.bitData, data.bitMask);
                }
                else
                {
                    compactData[data.bank].InsertRaw((byte)data.address, data.byteData);
                }
            }
        }

        /// <summary>
        /// Computes a CRC over data[0 .. crc_position) and stores it in the two bytes at
        /// crc_position, CRC[1] first and CRC[0] second, growing the array when it is too short.
        /// Example: for the 9-byte control block crc_position is 9, the array grows to 11 and bytes
        /// 9 and 10 get the checksum. Null data or a negative position only logs an error and
        /// leaves the block unchanged.
        /// </summary>
        private void AppendBlockChecksum(ref TagDataBlock mbBlock, int crc_position)
        {
            if ((mbBlock.data == null) || (crc_position < 0))
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui, "Appending checksum to data failed!");
                return;
            }

            if (mbBlock.data.Length < crc_position + 2)
            {
                Array.Resize(ref mbBlock.data, crc_position + 2);
            }

            byte[] modified_data = new byte[crc_position];
            Array.Copy(mbBlock.data, modified_data, crc_position);
            Crc16Ccitt crc_gen = new Crc16Ccitt(InitialCrcValue.NonZero1);
            byte[] CRC = crc_gen.ComputeChecksumBytes(modified_data);

            mbBlock.data[crc_position] = CRC[1];
            mbBlock.data[crc_position + 1] = CRC[0];
        }


        /// <summary>
        /// Turns each bank block into one TagDataBlock placed by the TOC: content padded to whole
        /// 4-byte words, checksum at the bank's TOC length, shift by the bank's sector offset, then
        /// padding again to a multiple of 4. Null arguments give an empty list; a bank with a
        /// negative sector offset throws, which the main run reports with the key
        /// "dErrorInLuminareFile".
        /// </summary>
        private List<TagDataBlock> GenerateRawTagData(Dictionary<int, MemoryBankDataBlock> compactData, TOC tagToc)
        {
            List<TagDataBlock> rawInformation = new List<TagDataBlock>();

            if ((compactData != null) && (tagToc != null))
            {
                foreach (MemoryBankDataBlock mb in compactData.Values)
                {
                    // Negative bank numbers are skipped; the TOC lookups use the bank number cut
                    // to its low 8 bits.
                    if (mb.MB >= 0)
                    {
                        TagDataBlock mbBlock = new TagDataBlock();
                        int mbBlockLength = tagToc.GetSectorOffset((int)(byte)mb.MB);
                        // Number of 4-byte words needed for the content. Example: 10 bytes give
                        // (10 + 3) / 4 = 3 words, a 12-byte buffer.
                        int lenght = (mb.Content.Length + 3) / 4;

                        if (mbBlockLength < 0)
                        {
                            throw new Exception("Bank is outside TOC range! Bank: " + mb.MB);
                        }


                        mbBlock.address = tagToc.GetBaseSector((int)(byte)mb.MB);
                        mbBlock.data = new byte[lenght * 4];
                        Array.Copy(mb.Content, 0, mbBlock.data, 0, mb.Content.Length);
                        // The checksum goes at the bank's TOC length, which can lie past the
                        // padded content; AppendBlockChecksum then grows the buffer to that length
                        // plus 2.
                        AppendBlockChecksum(ref mbBlock, tagToc.GetLength((int)(byte)mb.MB));
                        // ShiftRightArray receives the offset from GetSectorOffset while the block
                        // address is the base sector; the padding step after it restores a length
                        // that is a multiple of 4.
                        Utils.ShiftRightArray(ref mbBlock.data, mbBlockLength);
                        if ((mbBlock.data.Length % 4) != 0)
                        {
                            Array.Resize(ref mbBlock.data, mbBlock.data.Length + (4 - mbBlock.data.Length % 4));
                        }

                        rawInformation.Add(mbBlock);
                    }
                }
            }
            return rawInformation;
        }

        /// <summary>
        /// Sets one bit per programmed bank. For example, banks 0 and 29 give 0x20000001. Negative
        /// keys are skipped, and so are keys above 31, which have no bit in the register.
        /// </summary>
        private uint GeneratePRR(Dictionary<int, MemoryBankDataBlock> programmingData)
        {
            uint PRR = 0;

            foreach (KeyValuePair<int, MemoryBankDataBlock> pair in programmingData)
            {
                if (pair.Key >= 0 && pair.Key < 32)
                {
                    PRR |= (uint)1 << pair.Key;
                }
            }
            return PRR;
        }

        /// <summary>
        /// Builds the control block: PRR, then URR, each most significant byte first, then memLock,
        /// the checksum at byte 9 and padding to 12 bytes. Example: PRR 0x20000001 gives the bytes
        /// 20 00 00 01. blockAddress is used as given; the caller passes the register's byte
        /// address divided by 4.
        /// </summary>
        private TagDataBlock GenerateControlRegisters(uint blockAddress, uint PRR, uint URR, byte memLock)
        {
            TagDataBlock mbBlock = new TagDataBlock();

            byte[] raw = new byte[9];
            raw[0] = (byte)(PRR >> 24 & 0xFF);
            raw[1] = (byte)(PRR >> 16 & 0xFF);
            raw[2] = (byte)(PRR >> 8 & 0xFF);
            raw[3] = (byte)(PRR & 0xFF);

            raw[4] = (byte)(URR >> 24 & 0xFF);
            raw[5] = (byte)(URR >> 16 & 0xFF);
            raw[6] = (byte)(URR >> 8 & 0xFF);
            raw[7] = (byte)(URR & 0xFF);

            raw[8] = memLock;

            mbBlock.address = (int)blockAddress;
            mbBlock.data = raw;

            AppendBlockChecksum(ref mbBlock, 9);

            if ((mbBlock.data.Length % 4) != 0)
            {
                Array.Resize(ref mbBlock.data, mbBlock.data.Length + (4 - mbBlock.data.Length % 4));
            }

            return mbBlock;
        }

        /// <summary>
        /// Presents password number pwdNumber to every tag, trying each tag's Rf_pwd first and the
        /// all-zero password second; the first tag's answer picks which one, and the other tags'
        /// answers are ignored. Returns false only when the first tag rejects both. The order is
        /// the reverse of CheckMemoryBanksUnderPwd2.
        /// </summary>
        private bool UnlockTagPassword(NFC2_HwInterface NfcReaderInstance, byte pwdNumber, List<TagInfoData> Tags)
        {
            byte[] zero_password = new byte[4];
            if (NfcReaderInstance.PresentPassword(Tags[0], pwdNumber, Tags[0].Rf_pwd) == 0)
            {
                //cover all Tags
                for (int i = 1; i < Tags.Count; i++)
                {
                    NfcReaderInstance.PresentPassword(Tags[i], pwdNumber, Tags[i].Rf_pwd);
                }

                return true;
            }

            if (NfcReaderInstance.PresentPassword(Tags[0], pwdNumber, zero_password) == 0)
            {
                //cover all Tags
                for (int i = 1; i < Tags.Count; i++)
                {
                    NfcReaderInstance.PresentPassword(Tags[i], pwdNumber, zero_password);
                }

                return true;
            }
            return false;
        }


        /***********************************
         *  Writing programmed data to tag
         ***********************************/
        private void WriteAllDataM24(NFC2_HwInterface NfcReaderInstance, List<TagDataBlock> dataToWrite, List<TagInfoData> Tags, bool isBroadcast, ref float progressCounter, int finalProgress)
        {
            // Each block adds an equal share of the distance from the starting value to
            // finalProgress. Example: from 40 with finalProgress 85 and 10 blocks, each write adds
            // 4.5 and the last reaches 85. A finalProgress of -1, as used for active data, turns
            // progress updates off.
            float currentProgress = progressCounter;
            // The protected address is in bytes; dividing by 4 gives a block number comparable
            // with TagDataBlock.address. Blocks are not sorted here, so unlocking happens at the
            // first protected block met in list order and then covers all later blocks.
            uint passwordProtectionAddress = Tags[0].ProtectedMemoryAddress / 4;
            bool userUnlocked = false;

            foreach (TagDataBlock tagData in dataToWrite)
            {
		        if (HaltProgrammingToken.IsCancellationRequested)
				    throw new RentaVik.ProgrammingCommon.UserHaltRequest();

                // Unlocking is attempted once per call; userUnlocked is set even when the status
                // needed no password.
                if ((tagData.address >= passwordProtectionAddress) && (!userUnlocked))
                {
                    //Find right password to enter into User space
                    byte tagState = NfcReaderInstance.GetTagSecurityStatus(Tags[0], tagData.address);
                    // A status of 0xFF leads to password 2. Otherwise, when bit 0 is set, the
                    // password number comes from bits 3-4. Example: status 0x11 gives (0x11 >> 3)
                    // & 0x03 = 2. With bit 0 clear, no password is presented.
                    if (tagState == 0xFF)
                    {
                        if (UnlockTagPassword(NfcReaderInstance, 2, Tags) == false)
                        {
                            Log(ToString(), LogMessageSeverity.Warning, LogDestination.FileAndGui, "Unknown tag password!");
                            throw new Exception("Unknown tag password!");
                        }
                    }
                    else if ((tagState & 0x01) != 0)
                    {
                        byte ActiveWriteKey = (byte)((tagState >> 3) & 0x03);
                        if (UnlockTagPassword(NfcReaderInstance, ActiveWriteKey, Tags) == false)
                        {
                            Log(ToString(), LogMessageSeverity.Warning, LogDestination.FileAndGui, "Unknown tag password!");
                            throw new Exception("Unknown tag password!");
                        }
                    }
                    userUnlocked = true;
                }

                // With several tags and broadcast on, one broadcast write through the first tag
                // serves them all; otherwise the write goes to the first tag only, which is why
                // the active-data step passes a one-tag list.
                if ((Tags.Count > 1) & isBroadcast)
                {
                    NfcReaderInstance.WriteBroadcast(Tags.First(), tagData.address, tagData.data);
                }
                else
                {
                    NfcReaderInstance.WriteAddressed(Tags.First(), tagData.address, tagData.data);
                }

                if (finalProgress > 0)
                {
                    progressCounter += (finalProgress - currentProgress) / (float)dataToWrite.Count;
                    OnProgressUpdated?.Invoke((int)progressCounter);
                }
            }
        }

        /// <summary>
        /// Writes blocks in ascending address order so the password areas are entered in sequence.
        /// For each block the highest area whose start it reaches is chosen, area 4 being checked
        /// first. sectionNeedsUnlocking remembers the last password number handled, so following
        /// blocks with the same number do not present it again. Blocks below StartArea1 need no
        /// password. Each tag gets its own Rf_pwd, with the all-zero password as fallback, and the
        /// fallback's result is not checked.
        /// </summary>
        private void WriteAllDataMultiSectionTag(NFC2_HwInterface NfcReaderInstance, List<TagDataBlock> dataToWrite, List<TagInfoData> Tags, bool isBroadcast, ref float progressCounter, int finalProgress)
        {
            float currentProgress = progressCounter;
            int sectionNeedsUnlocking = -1;
            List<TagDataBlock> data_to_write_sorted = dataToWrite.OrderBy(x => x.address).ToList();
            // Runs before the loop, which reads StartArea1-4 and PwdArea1-4 from the first tag and
            // applies them to all tags.
            NfcReaderInstance.UpdateTagVariablePasswordAreas(Tags);

            foreach (TagDataBlock tagData in data_to_write_sorted)
            {
		        if (HaltProgrammingToken.IsCancellationRequested)
				    throw new UserHaltRequest();

                // fix for multisection EH7xxx
                if (tagData.address >= Tags[0].StartArea4)
                {
                    //Find right password for EH7xxxT
                    if (sectionNeedsUnlocking != Tags[0].PwdArea4)
                    {
                        // A negative password number means nothing is presented for that area, but
                        // it is still recorded so the check is not repeated for the next block.
                        if (Tags[0].PwdArea4 >= 0)
                        {
                            foreach (TagInfoData tag in Tags)
                            {
                                if (NfcReaderInstance.PresentPassword(tag, (byte)Tags[0].PwdArea4, tag.Rf_pwd) != 0)
                                {
                                    NfcReaderInstance.PresentPassword(tag, (byte)Tags[0].PwdArea4, new byte[] { 0, 0, 0, 0 });
                                }
                            }
                        }
                        sectionNeedsUnlocking = Tags[0].PwdArea4;
                    }
                }
                else if (tagData.address >= Tags[0].StartArea3)
                {
                    // multisection sections 3
                    if (sectionNeedsUnlocking != Tags[0].PwdArea3)
                    {
                        if (Tags[0].PwdArea3 >= 0)
                        {
                            foreach (TagInfoData tag in Tags)
                            {
                                if (NfcReaderInstance.PresentPassword(tag, (byte)Tags[0].PwdArea3, tag.Rf_pwd) != 0)
                                {
                                    NfcReaderInstance.PresentPassword(tag, (byte)Tags[0].PwdArea3, new byte[] { 0, 0, 0, 0 });
                                }
                            }
                        }
                        sectionNeedsUnlocking = Tags[0].PwdArea3;
                    }
                }
                else if (tagData.address >= Tags[0].StartArea2)
                {
                    // multisection sections 2
                    if (sectionNeedsUnlocking != Tags[0].PwdArea2)
                    {
                        if (Tags[0].PwdArea2 >= 0)
                        {
                            foreach (TagInfoData tag in Tags)
                            {
                                if (NfcReaderInstance.PresentPassword(tag, (byte)Tags[0].PwdArea2, tag.Rf_pwd) != 0)
                                {
                                    NfcReaderInstance.PresentPassword(tag, (byte)Tags[0].PwdArea2, new byte[] { 0, 0, 0, 0 });
                                }
                            }
                        }
                        sectionNeedsUnlocking = Tags[0].PwdArea2;
                    }
                }
                else if (tagData.address >= Tags[0].StartArea1)
                {
                    // multisection EH7xxx
                    if (sectionNeedsUnlocking != Tags[0].PwdArea1)
                    {
                        if (Tags[0].PwdArea1 >= 0)
                        {
                            foreach (TagInfoData tag in Tags)
                            {
                                if (NfcReaderInstance.PresentPassword(tag, (byte)Tags[0].PwdArea1, tag.Rf_pwd) != 0)
                                {
                                    NfcReaderInstance.PresentPassword(tag, (byte)Tags[0].PwdArea1, new byte[] { 0, 0, 0, 0 });
                                }
                            }
                        }
                        sectionNeedsUnlocking = Tags[0].PwdArea1;
                    }
                }

                if (isBroadcast && Tags.Count > 1)
                {
                    NfcReaderInstance.WriteBroadcast(Tags.First(), tagData.address, tagData.data);
                }
                else
                {
                    NfcReaderInstance.WriteAddressed(Tags.First(), tagData.address, tagData.data);
                }

                if (finalProgress > 0)
                {
                    // Progress is spread over dataToWrite.Count, which equals the sorted list's
                    // count.
                    progressCounter += (finalProgress - currentProgress) / (float)dataToWrite.Count;
                    OnProgressUpdated?.Invoke((int)progressCounter);
                }
            }
        }
        /***********************************
         *  Verifying data on tag
         ***********************************/

        private bool VerifyBlockList(NFC2_HwInterface NfcReaderInstance, TagInfoData tag, List<TagDataBlock> rawData)
        {
            // Reads back data.Length / 4 blocks at each block's address from the given tag and
            // compares them with what was written. All blocks are checked even after a mismatch so
            // every difference is logged. The result is true only when none differed, an empty
            // list gives true, and a null read counts as a mismatch.
            bool foundMissread = false;
            foreach (TagDataBlock data_block in rawData)
            {
		if (HaltProgrammingToken.IsCancellationRequested)
                            throw new UserHaltRequest();

                byte[] read_data = NfcReaderInstance.ReadBlocks(tag, data_block.address, data_block.data.Length / 4);
                if ((read_data == null) || (!Utils.CompareArrayData(data_block.data, read_data)))
                {
                    Log(ToString(), LogMessageSeverity.Warning, LogDestination.FileAndGui, "Error in verification: UUID = " + tag.UUID + ", address = " + data_block.address + ", Expected: " + BitConverter.ToString(data_block.data) + ", Read: " + BitConverter.ToString(read_data ?? new byte[0]));
                    foundMissread = true;
                }
            }
            return !foundMissread;
        }

        /// <summary>
        /// Verifies each tag separately and builds one ProgrammedEcgData per tag, in EcgsToVerify
        /// order, with code 0 on success and 311 when any block differed; the serial read from bank
        /// 0 labels the record.
        /// </summary>
        private List<ProgrammedEcgData> VerifyAllEcgs(NFC2_HwInterface NfcReaderInstance, List<TagInfoData> EcgsToVerify, List<TagDataBlock> rawData, EcgDescriptionData ecgData, uint readerCode, ref float progressCounter, int finalProgress)
        {
            float currentProgress = progressCounter;
            List<ProgrammedEcgData> resultData = new List<ProgrammedEcgData>();
            foreach (TagInfoData ecg in EcgsToVerify)
            {
                bool result = VerifyBlockList(NfcReaderInstance, ecg, rawData);

                progressCounter += (finalProgress - currentProgress) / (float)(EcgsToVerify.Count * rawData.Count);
                OnProgressUpdated?.Invoke((int)(progressCounter));
                resultData.Add(new ProgrammedEcgData(ecgData, ecg.SerialNumber, result ? 0 : 311, "NFC", readerCode, EcgsToVerify.Count));
            }

            return resultData;
        }

        /// <summary>
        /// Sets GFM-1:DaliAutoAddressing to "0" in the configuration about to be programmed; if the
        /// GFM-1 subdevice or that property is absent, nothing changes.
        /// </summary>
        private void RemoveMacAutoAddressing(EcgDescriptionData Ecg)
        {
            SubDeviceData gfmSubDevice = Ecg.GetSubDevice("GFM-1");
            if (gfmSubDevice == null)
                return;

            DaliPropertyData autoAddressing = gfmSubDevice.GetProperty("GFM-1:DaliAutoAddressing");
            if (autoAddressing == null)
                return;

            autoAddressing.SetSetValue("0", 0);
        }

        /// <summary>
        /// Returns End after any failure, after a halt, or when SingleProgramming is set, and
        /// Continue only after a fully verified success with SingleProgramming off. Failures raise
        /// OnCriticalError before returning, except a halt and a failed family mapping, where the
        /// error handlers are handed to FamilyProgrammingCheck. Progress is reported at 30 and 40,
        /// rises toward 85 while writing, and ends at 100.
        /// </summary>
        public ProgrammingCoreResult SingleProgrammingRun(NfcProgrammingTaskConfiguration taskConfiguration, List<TagInfoData> tagsList, CancellationToken haltRequest)
        {
            Log(ToString(), LogMessageSeverity.Success, LogDestination.FileAndGui,
                "NFC2 tag detected");

            HaltProgrammingToken = haltRequest;
            float progressCounter = 10;
            NFC2_HwInterface NfcReaderInstance = new NFC2_HwInterface(taskConfiguration.InterfaceInUse);
            // May be replaced below by a key converted to the mapped device's lock key type.
            string unlockKey = taskConfiguration.UnlockKey;

            // identify readers and ECG data
            try
            {
                ReadTagsListDeviceIdentification(NfcReaderInstance, tagsList);
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Warning, LogDestination.FileAndGui,
                    "ReadID: Exception: " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            progressCounter = 30;
            OnProgressUpdated?.Invoke((int)progressCounter);

            //Check configuration and decide what to do
            HashSet<string> ecgsIdentification = new HashSet<string>();
            foreach (TagInfoData tagInfo in tagsList)
            {
                ecgsIdentification.Add(tagInfo.IdentificationString);
            }

            // More than one distinct identification string means mixed device types, and the run
            // ends before anything is written.
            if (ecgsIdentification.Count > 1)
            {
                Log(ToString(), LogMessageSeverity.Attention, LogDestination.FileAndGui,
                    "Different ECGs detected. Number: " + ecgsIdentification.Count.ToString());
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.DifferentEquipmentDetected, "tMSCDiffEcgTypeInRange");
                return ProgrammingCoreResult.End;
            }

            EcgDescriptionData EcgProgrammingData;

            //check if firmware does not match the configuration...
            if (ecgsIdentification.Contains(taskConfiguration.GetEcgString()) == false)
            {
                if (tagsList.First().Fw_high == taskConfiguration.FwMajor &&
                    tagsList.First().Hw_high == taskConfiguration.HwMajor &&
                    FamilyProgrammingDeviceList.IsTheSameEcg(tagsList.First().GTIN, taskConfiguration.GTIN))
                {
                    EcgProgrammingData =
                        taskConfiguration.lumDescription.GetFirstEcg().Clone();
                    EcgProgrammingData.MetaData.GTIN = tagsList.First().GTIN;
                }
                else
                {
                    OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.errorDeviceMapping,
                        "tFamilyConversionInProgress");
                    // we have probably different ECG type with the same firmware, try to find mapping data

                    if (ProgrammingEnginesCommon.FamilyProgrammingCheck(taskConfiguration.familyProgrammingEngine,
                        taskConfiguration.lumDescription,
                        new List<EcgIdentification>() {new EcgIdentification(tagsList[0].GTIN,
                            (int)tagsList[0].Fw_high, (int)tagsList[0].Hw_high)},
                        OnFamilyProgrammingShowErrors, OnCriticalError,
                        out LuminaireDescriptionData newLumData))
                    {
                        // The configured key is read as hex, blank meaning 0, so it can be
                        // converted between the two lock key types below.
                        uint originalPassword = uint.Parse(string.IsNullOrWhiteSpace(taskConfiguration.UnlockKey) ? "0" : taskConfiguration.UnlockKey, NumberStyles.HexNumber);

                        newLumData.CopyMetadataPasswordData();

                        ProgrammingEnginesCommon.CopyPowerOnTimeValue(
                            taskConfiguration.lumDescription, newLumData);

                        ProgrammingEnginesCommon.FixDaliAddressNfc(newLumData);
                        EcgDescriptionData newEcgData = newLumData.GetFirstEcg();
                        XmlFixes.FixSubdevicesKnownBugs(newEcgData);

                        ProgrammingEnginesCommon.PrepareEcgDescriptionPasswords(newEcgData);

                        EcgProgrammingData = newEcgData;

                        // The converted key replaces unlockKey for HandleEcgUnlocking; "x8" gives
                        // eight lowercase hex digits, so 0x1A2B becomes "00001a2b".
                        unlockKey = XmlFixes.ConvertKey(originalPassword,
                            taskConfiguration.lumDescription.GetLockKeyType(),
                            newLumData.GetLockKeyType()).ToString("x8");

                        Log(ToString(), LogMessageSeverity.Information, LogDestination.FileAndGui,
                            "Using family programming mapped data.");
                    }
                    else
                    {
                        return ProgrammingCoreResult.End;
                    }
                }
            }
            else
            {
                EcgProgrammingData =
                    taskConfiguration.lumDescription.GetFirstEcg().Clone();
            }

            // A false result stops the run before the TOC is read.
            if (!EcgProgrammingData.ApplyWorkarounds())
            {
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.FamilyProgrammingInvalidParameter,
                    "tFamilyProgrammingInvalidParameter");
                return ProgrammingCoreResult.End;
            }

            TOC TagTOC;
            try
            {
                // The TOC is read from the first tag only and used for all tags, which the check
                // above requires to share one identification string.
                TagTOC = NfcReaderInstance.ReadTOC(tagsList[0], 20, (int)tagsList[0].MpcCount);
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                    "ReadTOC: Exception: " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }


            // check if it can be programmed...
            try
            {
                // Unlocking banks 0, 29
                if (tagsList[0].Type == NfcTagType.Nfc2Type)
                {
                    // Only Nfc2Type tags go through this password check; other types go straight
                    // to the serial read.
                    CheckMemoryBanksUnderPwd2(NfcReaderInstance, TagTOC, tagsList);
                }

                // Read memory bank 0 anyway for serial number acquisition (default TNA)
                ReadAllMemoryBank0(NfcReaderInstance, TagTOC, tagsList);
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                    "ReadSN: Exception: " + ex.Message);

                OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            // check if ECG is off
            if (!taskConfiguration.DisablePowerOnCheck)
            {
                byte ECGStatus = 0;
                try
                {
                    foreach (TagInfoData ti_data in tagsList)
                    {
                        // Status bytes of all tags are ORed, so one tag with any bit in the upper
                        // nibble set stops the run. Example: 0x00 and 0x12 combine to 0x12, and
                        // (0x12 >> 4) & 0x0F = 1, which is nonzero.
                        ECGStatus |= NfcReaderInstance.ReadStatusRegister(ti_data, (int)ti_data.StatusRegisterAddress);
                    }
                }
                catch (Exception ex)
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                        "Check Status: Exception: " + ex.Message);
                    OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError,
                        "tMSCReaderErr");
                    return ProgrammingCoreResult.End;
                }


                if (((ECGStatus >> 4) & 0x0F) != 0)
                {
                    // ECG is on
                    Log(ToString(), LogMessageSeverity.Attention, LogDestination.FileAndGui,
                        "ECG status is On");
                    OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgOn, "tMSCEcgOn");
                    return ProgrammingCoreResult.End;
                }
            }

            // Unlocking tags
            uint MissingPermissions;
            try
            {
                // Must come after the TOC read and before data is built, because it can rewrite
                // passwords and MSK settings in EcgProgrammingData that the extraction below turns
                // into bytes.
                var unlocking_result = HandleEcgUnlocking(NfcReaderInstance, tagsList, EcgProgrammingData, TagTOC,
                    taskConfiguration.UnlockEcg, unlockKey, taskConfiguration.UserType, out MissingPermissions);
                switch (unlocking_result)
                {
                    case MskUnlockingResultEnum.UnlockSuccessful:
                        if (MissingPermissions != 0)
                        {
                            Log(ToString(), LogMessageSeverity.Attention, LogDestination.FileAndGui,
                                "Missing permissions: " + EcgProgrammingData.PermissionMaskToText(MissingPermissions));
                        }
                        break;
                    case MskUnlockingResultEnum.DriverMustBeRestarted:
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgMskLocked, "tMSCUnlockPasswordErrorMustRestart");
                        return ProgrammingCoreResult.End;
                    case MskUnlockingResultEnum.DriverNotMatching:
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgMskNotMatching, "tMSCUnlockPasswordNotMatchingEcgs");
                        return ProgrammingCoreResult.End;
                    case MskUnlockingResultEnum.InsufficientPermissions:
                        // Subscribers to OnEcgPermissionWarning decide through StopExecution
                        // whether the run ends; if it is not set to stop, programming continues
                        // with the missing permissions logged.
                        if (MissingPermissions != 0)
                        {
                            MissinPermissionsEventArgs eventArgs = new MissinPermissionsEventArgs(EcgProgrammingData.PermissionMaskToList(MissingPermissions));
                            OnEcgPermissionWarning?.Invoke(this, eventArgs);

                            Log(ToString(), LogMessageSeverity.Attention, LogDestination.FileAndGui,
                                "Missing permissions: " + EcgProgrammingData.PermissionMaskToText(MissingPermissions));

                            if (eventArgs.StopExecution)
                            {
                                OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgMskNotMatching, "tInsufficientPermissions");
                                return ProgrammingCoreResult.End;
                            }
                        }
                        else
                        {
                            OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgMskNotMatching, "tInsufficientPermissions");
                            return ProgrammingCoreResult.End;
                        }
                        break;
                    case MskUnlockingResultEnum.NothingToProgram:
                    case MskUnlockingResultEnum.FitMissingPermissions:
                        // NothingToProgram and FitMissingPermissions share one outcome and end the
                        // run with "tInsufficientPermissions".
                        Log(ToString(), LogMessageSeverity.Attention, LogDestination.FileAndGui, "Nothing to program! Missing permissions: " + EcgProgrammingData.PermissionMaskToText(MissingPermissions));
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgMskNotMatching, "tInsufficientPermissions");
                        return ProgrammingCoreResult.End;
                    default:
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgMskLocked, "tMSCDrvLocked");
                        return ProgrammingCoreResult.End;
                }
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                    "CheckMSK: Exception: " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            // From here the configuration is turned into bytes; nothing has been written to the
            // tags yet.
            progressCounter = 40;
            OnProgressUpdated?.Invoke((int)progressCounter);

            // At this point we are sure we can (re)program the ECG...

            // Section: prepare the data
            // -------------------------

            RemoveMacAutoAddressing(EcgProgrammingData);

            // generate data related to last known EEPROM state
            Dictionary<int, MemoryBankDataBlock> compactMemoryBanksData = new Dictionary<int, MemoryBankDataBlock>();
            try
            {
                // mark fields that are not affected by OM change
                EcgProgrammingData.MarkOperatingModeSettings();

                // read content of banks that will be modified
                PreFillMemoryBankToWrite(NfcReaderInstance, TagTOC, tagsList, EcgProgrammingData, compactMemoryBanksData);
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                    "Error while reading from the tag. " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            // The current operating mode's instance count sets how many setting sets are
            // extracted, and a count below 1 falls back to the maximum. Example: 0 current
            // instances with a maximum of 4 extracts instances 0 to 3.
            int settingsInstancesCount = EcgProgrammingData.GetCurrentOperatingModeInstances();
            if (settingsInstancesCount < 1)
            {
                settingsInstancesCount = EcgProgrammingData.GetMaxInstances();
            }

            // For each instance, DALI data is merged before subdevice data, on top of any
            // prefilled bank content.
            for (int instance = 0; instance < settingsInstancesCount; instance++)
            {
                CompactProgrammingRawData(compactMemoryBanksData,
                    EcgProgrammingData.ExtractDaliProgrammingData("NFC",
                        instance));
                CompactProgrammingRawData(compactMemoryBanksData,
                    EcgProgrammingData.ExtractSubdevicesProgrammingData(
                        "NFC", instance));
            }

            List<TagDataBlock> rawDataBlockToWrite;
            try
            {
                rawDataBlockToWrite = GenerateRawTagData(compactMemoryBanksData, TagTOC);
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui, "Errro during coversion. " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError, "dErrorInLuminareFile");
                return ProgrammingCoreResult.End;
            }

			// The control block goes last in the list, at the control register's byte address
			// divided by 4, with one PRR bit per bank in compactMemoryBanksData (prefilled banks
			// included), URR 0 and lock byte 0.
			rawDataBlockToWrite.Add(GenerateControlRegisters(tagsList[0].ControlRegisterAddress / 4, GeneratePRR(compactMemoryBanksData), 0, 0x00));

            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.errorWritingConfiguration, "tMSCWriteCfg");

            // Section: write the data
            // -----------------------
            try
            {
                // Both writers get broadcast on and a progress target of 85; Nfc2Type tags use the
                // single-password writer, all others the multi-area writer.
                if (tagsList[0].Type == NfcTagType.Nfc2Type)
                {
                    WriteAllDataM24(NfcReaderInstance, rawDataBlockToWrite, tagsList, true, ref progressCounter, 85);
                }
                else
                {
                    WriteAllDataMultiSectionTag(NfcReaderInstance, rawDataBlockToWrite, tagsList, true, ref progressCounter, 85);
                }
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Warning, LogDestination.FileAndGui, "WriteBlocks: Exception: " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            OnProgressUpdated?.Invoke((int)progressCounter);

            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.errorReadyForVerification, "tMSCVerifyData");
            List<ProgrammedEcgData> verifiedSerials = new List<ProgrammedEcgData>();

            // Section: verify data
            // --------------------

            try
            {
                // Every tag is read back on its own, even though writing was broadcast, so each
                // gets its own pass or fail record.
                verifiedSerials = VerifyAllEcgs(NfcReaderInstance, tagsList, rawDataBlockToWrite, EcgProgrammingData,
                    taskConfiguration.PI.ReaderType, ref progressCounter, 99);
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                    "Verify: Exception:" + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            // do Active Data programming, if enabled and there is something to be written
            if (EcgProgrammingData.HasActiveRef())
            {
                // Active data differs per tag, so after the shared broadcast it is written and
                // verified tag by tag. The index starts at 1, counts tags in list order and is
                // passed to PrepareDataSources before the references are updated.
                int programmedEcgIndeks = 0;
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.errorWritingConfiguration,
                    "tProgrammingActiveData");

                // This first extraction only finds which banks hold active data; the values are
                // extracted again for each tag below.
                List<RawProgrammablePropertyData> rawData =
                    EcgProgrammingData.ExtractSubdevicesActiveRefData("NFC", 0);

                // Instance 0 is extracted first and the others appended, matching the instance
                // loop used for the broadcast data.
                for (int instance = 1; instance < settingsInstancesCount; instance++)
                {
                    rawData.AddRange(EcgProgrammingData.ExtractSubdevicesActiveRefData(
                        "NFC", instance));
                }

                if (rawData.Count != 0)
                {
                    HashSet<int> inUseMemoryBanks = new HashSet<int>(
                        rawData.Select(o => o.bank));

                    // extract only banks needed for updates
                    Dictionary<int, MemoryBankDataBlock> activeReferenceDataContent =
                        new Dictionary<int, MemoryBankDataBlock>();

                    // Only banks that were already part of the broadcast data are taken over,
                    // through Clone(); active data in any other bank is not written.
                    foreach (int mbi in inUseMemoryBanks)
                    {
                        if (compactMemoryBanksData.ContainsKey(mbi))
                        {
                            activeReferenceDataContent.Add(mbi, compactMemoryBanksData[mbi].Clone());
                        }
                    }

                    if (activeReferenceDataContent.Count != 0)
                    {
                        // activeReferenceDataContent is reused for every tag, so each tag's
                        // records are merged over what the previous tag left. The full banks are
                        // then regenerated and written to that tag alone, without progress
                        // updates.
                        foreach (TagInfoData ecg in tagsList)
                        {
                            programmedEcgIndeks++;

                            EcgProgrammingData.PrepareDataSources(programmedEcgIndeks);
                            EcgProgrammingData.UpdateAllActiveReferences();

                            rawData = EcgProgrammingData.ExtractSubdevicesActiveRefData(
                                "NFC", 0);
                            for (int instance = 1; instance < settingsInstancesCount; instance++)
                            {
                                rawData.AddRange(EcgProgrammingData.ExtractSubdevicesActiveRefData(
                                    "NFC", instance));
                            }

                            // Records for banks outside activeReferenceDataContent are filtered
                            // out, so CompactProgrammingRawData adds no new banks.
                            CompactProgrammingRawData(activeReferenceDataContent,
                                rawData.Where(o => activeReferenceDataContent.ContainsKey(o.bank)).ToList());

							List<TagDataBlock> refDataBlocksToWrite = GenerateRawTagData(activeReferenceDataContent, TagTOC);


                                    try
                                    {
                                        if (tagsList[0].Type == NfcTagType.Nfc2Type)
                                        {
                                            WriteAllDataM24(NfcReaderInstance, refDataBlocksToWrite, new List<TagInfoData>() { ecg }, false, ref progressCounter, -1);
                                        }
                                        else
                                        {
                                            WriteAllDataMultiSectionTag(NfcReaderInstance, refDataBlocksToWrite, new List<TagInfoData>() { ecg }, false, ref progressCounter, -1);
                                        }
                            }
                                    catch (UserHaltRequest)
                                    {
                                        return ProgrammingCoreResult.End;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                                            "Writing ActiveData failed: Exception:" + ex.Message);
                                        OnCriticalError?.Invoke(
                                            ProgrammingErrorsEnum.MasterSidePeripheralsCommunicationError,
                                            "tMSCReaderErr");
                            return ProgrammingCoreResult.End;
                        }

                                    try
                                    {
                                    // The broadcast verification record is found by serial number,
                                    // given EcgProgrammingData.Clone() for this tag, and marked
                                    // 311 if the active-data read-back differs.
                                    ProgrammedEcgData data = verifiedSerials.FirstOrDefault(o => Utils.StrCmpT(o.SN, ecg.SerialNumber));
                                    data.ecgData = EcgProgrammingData.Clone();

                                        if (!VerifyBlockList(NfcReaderInstance, ecg, refDataBlocksToWrite))
                                        {
                                            data.PassFailCode = 311;
                                        }
                                    }
                                    catch (UserHaltRequest)
                                    {
                                        return ProgrammingCoreResult.End;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log(ToString(), LogMessageSeverity.Error, LogDestination.FileAndGui,
                                            "Verification of ActiveData failed: Exception:" + ex.Message);
                                        OnCriticalError?.Invoke(
                                            ProgrammingErrorsEnum.BadConfiguration,
                                            "tMSCReaderErr");
                            return ProgrammingCoreResult.End;
                        }

                    } // foreach (TagInfoData ecg in tagsList)
                } // if (activeReferenceDataContent.Count != 0)
            } // if (rawData.Count != 0)
			} // if (EcgProgrammingData.HasActiveRef())


            // Subscribers receive all records, passed or failed, before the overall result is
            // decided.
            OnProgrammedSerialsUpdate?.Invoke(verifiedSerials);

            // return result
            if (verifiedSerials.Any(x => x.PassFailCode != 0))
            {
                // Any nonzero code, from either verification, fails the whole run.
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.BadConfiguration, "tMSCVerifyErr");
                return ProgrammingCoreResult.End;
            }
            else
            {
                Log(ToString(), LogMessageSeverity.Success, LogDestination.FileAndGui,
                    "ECGs successfully programmed");

                // Success reports 100 progress, then the success event and the ready status; the
                // return value tells the caller whether another run follows (Continue) or not
                // (End).
                OnProgressUpdated?.Invoke(100);
                OnProgrammingSuccessful?.Invoke();
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.ready, "tMSCProgSuccess");

                if (taskConfiguration.SingleProgramming)
                    return ProgrammingCoreResult.End;
                else
                    return ProgrammingCoreResult.Continue;
            }
        }
    }
}
