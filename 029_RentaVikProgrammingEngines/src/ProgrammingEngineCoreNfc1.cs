/*
 * Programs one ECG configuration onto a group of NFC tags in range and verifies the result.
 * SingleProgrammingRun runs the whole sequence: it reads each tag's identification, picks the
 * description to apply (an exact match, a match on major firmware and hardware, or a family
 * conversion), checks the power state and the password locks, and then builds a TagModelNfc1 image
 * of tag memory from the description and from tag reads. The image is written by broadcast or by
 * addressed block writes and read back, and then per-class CRC blocks and a marker in block 0 are
 * written. Progress, status, errors and per-serial results go out through the events, and the
 * helper loops stop a run by throwing UserHaltRequest when the stored cancellation token is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using RentaVik.Common;
using RentaVik.FamilyProgramming;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;
using static Syrovio.Encryptor.Pin;

namespace RentaVik.ProgrammingEngines
{
    /// <summary>
    /// SingleProgrammingRun stores each run's cancellation token in HaltProgrammingToken, and the
    /// helper loops read that field rather than taking the token as a parameter.
    /// </summary>
    internal class ProgrammingEngineCoreNfc1 : IProgrammingEngineNfcCore
    {
        public event Action<int> OnDetectedEcgUpdated;
        /// <summary>
        /// Overall percentage for the run: 30 after identification, up to 60 or 70 after the
        /// configuration write, 70 before verification and 100 on success; the float progress
        /// values are cast to int, which drops the fraction.
        /// </summary>
        public event Action<int> OnProgressUpdated;
        public event Action<ProgrammingMessagesEnum, string> OnCurrentStatusUpdated;
        public event Action<ProgrammingErrorsEnum, string> OnCriticalError;
        /// <summary>
        /// Raised with one ProgrammedEcgData per tag, and only after verification; a nonzero
        /// PassFailCode marks a tag that failed.
        /// </summary>
        public event Action<List<ProgrammedEcgData>> OnProgrammedSerialsUpdate;
        public event Action OnProgrammingSuccessful;
        public event Action OnProgrammingThreadFinished;
        public event Action<FamilyProgrammingMessagesContainer> OnFamilyProgrammingShowErrors;
        public event Action OnEcgProgrammingStarted;
        public event EventHandler<MissinPermissionsEventArgs> OnEcgPermissionWarning;
        public event EventHandler<LogEventArgs> OnLog;
        public event EventHandler<ProgrammingUserQueryEventArgs> UserConfirmation;
        /// <summary>
        /// Set at the start of every SingleProgrammingRun and checked before each tag
        /// identification read and each block write or verify; a set token makes those loops throw
        /// UserHaltRequest, which the run turns into ProgrammingCoreResult.End.
        /// </summary>
        private CancellationToken HaltProgrammingToken;

        #region OnLog
        private void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            this.OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Builds an 8-bit mask of size bits starting at bit pos: for pos 2 and size 3, (1 &lt;&lt;
        /// 3) - 1 = 7, shifted by 2 gives 0x1C, and &amp; 0xFF keeps only the low byte.
        /// </summary>
        private int MaskFromPositionSize(int pos, int size)
        {
            return ((1 << size) - 1) << pos & 0xFF;
        }

        /// <summary>
        /// For subdevices that will be programmed but have some properties marked
        /// InternalSkipProgramming, reads the current tag bytes of every NFC-allocated property
        /// into the image. This runs after PrefillWithSubdeviceData and before
        /// CompactEcgProgrammingData, so the tag's present contents replace the prefilled values
        /// and only the writable, non-skipped properties are laid over them afterwards.
        /// </summary>
        private void PreReadTagData(NFC1_HwInterface NfcReaderInstance, List<TagInfoData> Tags, EcgDescriptionData ecgDescription, TagModelNfc1 tagMemory)
        {
            // subdevice with both skipped and programmed properties
            bool MixedSkip(ISubdeviceProcess s)
            {
                // True only when the subdevice has at least one skipped property and at least one
                // non-skipped property; subdevices that skip all or none are left to the
                // description values.
                if (s.PropertiesList.Any(p => p.InternalSkipProgramming == true))
                {
                    return s.PropertiesList.Any(t => t.InternalSkipProgramming == false);
                }
                return false;
            }

            foreach (ISubdeviceProcess currSubdevice in ecgDescription.GetDaliAndSubdevices())
            {
                if (currSubdevice.ToProgram && MixedSkip(currSubdevice))
                {
                    foreach (DaliPropertyData currRaw in currSubdevice.PropertiesList)
                    {
                        AllocationData currAlloc = currRaw.GetAllocation(AllocationInterfaceEnum.NFC);
                        if (currAlloc != null)
                        {
                            // read from tag
                            byte[] res = NfcReaderInstance.ReadByteAddress(Tags.First(), currAlloc.ByteAddress, currAlloc.ByteSize);
                            if (res != null)
                            {
                                // A positive ByteSize means whole bytes from ByteAddress;
                                // otherwise the property is a bit field, and only the bits
                                // selected by BitPosition and BitSize in the first read byte are
                                // merged.
                                if (currAlloc.ByteSize > 0)
                                {
                                    tagMemory.Merge(res, currAlloc.ByteAddress);
                                }
                                else
                                {
                                    tagMemory.Merge(res[0], currAlloc.ByteAddress, MaskFromPositionSize(currAlloc.BitPosition, currAlloc.BitSize));
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the identification of every tag into its TagInfoData; a null list reads nothing,
        /// and the halt token is checked before each tag.
        /// </summary>
        private void ReadTagsListDeviceIdentification(NFC1_HwInterface NfcReaderInstance, List<TagInfoData> Tags)
        {
            if (Tags != null)
            {
                foreach (TagInfoData currTag in Tags)
                {
                    if (HaltProgrammingToken.IsCancellationRequested) { throw new UserHaltRequest(); }
                    NfcReaderInstance.ReadTagDeviceIdentification(currTag);
                }
            }
        }

        /// <summary>
        /// Fill tag log with default values
        /// </summary>
        /// <param name="ecgDescription"></param>
        /// <param name="tagMemory"></param>
        /// <param name="instance"></param>
        private void PrefillWithSubdeviceData(EcgDescriptionData ecgDescription, TagModelNfc1 tagMemory, int instance)
        {
            // Unlike CompactEcgProgrammingData, this also merges skipped and read-only properties,
            // so every allocated byte of a programmed subdevice starts from the description's
            // value before the tag reads and the final compaction.
            foreach (ISubdeviceProcess currSubdevice in ecgDescription.GetDaliAndSubdevices())
            {
                if (currSubdevice.ToProgram)
                {
                    foreach (DaliPropertyData currRaw in currSubdevice.PropertiesList)
                    {
                        RawProgrammablePropertyData rpd = currRaw.GetProgrammableData("NFC", instance, false);
                        if (rpd != null)
                        {
                            // A nonzero bitMask means only the masked bits of bitData are placed
                            // into the byte at address; a zero mask copies byteData starting at
                            // address.
                            if (rpd.bitMask != 0)
                            {
                                tagMemory.Merge(rpd.bitData, rpd.address, rpd.bitMask);
                            }
                            else
                            {
                                tagMemory.Merge(rpd.byteData, rpd.address);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies fixed adjustments to selected subdevices that will be programmed, before the
        /// image is built.
        /// </summary>
        private void ProcessSpecialConfigurations(EcgDescriptionData ecgDescription)
        {
            foreach (SubDeviceData currSubdevice in ecgDescription.SubDevices.SubDevice)
            {
                if (currSubdevice.Programming)
                {
                    if (Utils.StrCmp(currSubdevice.PgmName, "tdicorridor-1"))
                    {
                        // When GetProgrammedDaliOperatingMode(0) returns 0x81, the TDCFEnable
                        // property of the corridor subdevice is set to 0 for this run.
                        if (ecgDescription.GetProgrammedDaliOperatingMode(0) == 0x81)
                        {
                            currSubdevice.FindProperty(":TDConfig-TDCFEnable")?.SetScaleSetValue("0", 0);
                        }
                    }
                    else if (Utils.StrCmp(currSubdevice.PgmName, "ThermProt-2"))
                    {
                        DaliPropertyData tmpEna = currSubdevice.FindProperty(":Command-TPMEnable");
                        // With ?. a missing TPMEnable gives null, and null == 0 is false, so
                        // ClearStatistic is reset only when TPMEnable exists and reads 0.
                        if (tmpEna?.GetSetValueInt(0) == 0)
                        {
                            currSubdevice.FindProperty(":Command-ClearStatistic")?.SetScaleSetValue("0", 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges the values that will actually be written into the image, overriding prefilled and
        /// pre-read bytes. Properties marked InternalSkipProgramming or without write access are
        /// left out; with activeRefOnly set, only properties whose format has ActiveRefEnable are
        /// merged, which is how the per-tag active data image is built.
        /// </summary>
        private void CompactEcgProgrammingData(EcgDescriptionData ecgDescription, TagModelNfc1 tagMemory, int instance, bool activeRefOnly)
        {
            foreach (ISubdeviceProcess currSubdevice in ecgDescription.GetDaliAndSubdevices())
            {
                if (currSubdevice.ToProgram)
                {
                    foreach (DaliPropertyData currRaw in currSubdevice.PropertiesList)
                    {
                        if (activeRefOnly && currRaw.Format.ActiveRefEnable == false)
                        {
                            continue;
                        }
                        if (currRaw.InternalSkipProgramming || !currRaw.HasWriteAccess())
                        {
                            continue;
                        }

                        RawProgrammablePropertyData rpd = currRaw.GetProgrammableData("NFC", instance, false);
                        if (rpd != null)
                        {
                            if (rpd.bitMask != 0)
                            {
                                tagMemory.Merge(rpd.bitData, rpd.address, rpd.bitMask);
                            }
                            else
                            {
                                tagMemory.Merge(rpd.byteData, rpd.address);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region tag programming operations
        /// <summary>
        /// Writes all data to tag via broadcast
        /// For M24LR-R
        /// </summary>
        /// <param name="nfcReader"></param>
        /// <param name="tag"></param>
        /// <param name="tagData"></param>
        /// <returns></returns>
        private void WriteAllDataBroadcastM24(NFC1_HwInterface nfcReader, TagInfoData tag, TagModelNfc1 tagData, float progressStart, float ProgressEnd)
        {
            // Progress rises by an equal step per written block: from 30 to 70 with 8 written
            // blocks, each block adds 5.
            float currentProgress = progressStart;
            // Number of blocks flagged Written; the division that uses it runs only inside the
            // Written branch, so a count of zero never reaches it.
            float encsCount = tagData.tagBlocks.Count(x => x.Written == true);
            for (int n = 0; n < tagData.tagBlocks.Length; n++)
            {
                if (HaltProgrammingToken.IsCancellationRequested) { throw new UserHaltRequest(); }
                if (tagData.tagBlocks[n].Written)
                {
                    // Block n covers byte addresses 4n to 4n+3 of the tag, and only blocks flagged
                    // Written are sent.
                    nfcReader.WriteBroadcast(tag, n, tagData.tagBlocks[n].Data);
                    currentProgress += (ProgressEnd - progressStart) / encsCount;
                    OnProgressUpdated?.Invoke((int)currentProgress);
                }
            }
            // The final report sets the exact end value, because the float steps are truncated on
            // each report and may stop short.
            OnProgressUpdated?.Invoke((int)ProgressEnd);
        }

        /// <summary>
        /// Writes all data to tag individually using Write Single Block command
        /// For M24LR-R64
        /// </summary>
        /// <param name="nfcReader"></param>
        /// <param name="tag"></param>
        /// <param name="tagData"></param>
        /// <returns></returns>
        private void WriteAllDataAddressedM24(NFC1_HwInterface nfcReader, TagInfoData tag, TagModelNfc1 tagData, float progressStart, float ProgressEnd)
        {
            // Same loop as the broadcast writer, but each written block goes to the one given tag
            // with an addressed write, which is used for a single tag and for per-tag active data.
            float currentProgress = progressStart;
            float encsCount = tagData.tagBlocks.Count(x => x.Written == true);
            for (int n = 0; n < tagData.tagBlocks.Length; n++)
            {
                if (HaltProgrammingToken.IsCancellationRequested) { throw new UserHaltRequest(); }
                if (tagData.tagBlocks[n].Written)
                {
                    nfcReader.WriteAddressed(tag, n, tagData.tagBlocks[n].Data);
                    currentProgress += (ProgressEnd - progressStart) / encsCount;
                    OnProgressUpdated?.Invoke((int)currentProgress);
                }
            }
            OnProgressUpdated?.Invoke((int)ProgressEnd);
        }

        /// <summary>
        /// Check if written data is correct
        /// </summary>
        /// <param name="nfcReader"></param>
        /// <param name="tag"></param>
        /// <param name="tagn1">M24 TagData</param>
        /// <returns>Result of check true = data is correct</returns>
        private bool VerifyTagDataAddressed(NFC1_HwInterface nfcReader, TagInfoData tag, TagModelNfc1 tagn1, float progressStart, float ProgressEnd)
        {
            // Reads back every block flagged Written, one block per read, and stops at the first
            // mismatch.
            float currentProgress = progressStart;
            float encsCount = tagn1.tagBlocks.Count(x => x.Written == true);
            for (int n = 0; n < tagn1.tagBlocks.Length; n++)
            {
                if (HaltProgrammingToken.IsCancellationRequested) { throw new UserHaltRequest(); }
                if (tagn1.tagBlocks[n].Written)
                {
                    byte[] read = nfcReader.ReadBlocks(tag, n, 1);

                    // A null read counts as a mismatch; the log gives the byte address as n * 4,
                    // so a failure in block 3 is reported at address 12.
                    if (read == null || !Utils.CompareArrayData(tagn1.tagBlocks[n].Data, read))
                    {
                        Log(ToString(), LogMessageSeverity.Error, LogDestination.ProgrammingLogLogger, "Error in verification: UUID = " + tag.UUID + ", address = " + (n * 4).ToString() + ", Expected: " + BitConverter.ToString(tagn1.tagBlocks[n].Data) + ", Read: " + (read == null ? "null" : BitConverter.ToString(read)));
                        // On failure progress jumps to the end of this phase so the bar stays
                        // consistent with the phase ranges.
                        OnProgressUpdated?.Invoke((int)ProgressEnd);
                        return false;
                    }

                    currentProgress += (ProgressEnd - progressStart) / encsCount;
                    OnProgressUpdated?.Invoke((int)currentProgress);
                }
            }

            OnProgressUpdated?.Invoke((int)ProgressEnd);
            return true;
        }

        /// <summary>
        /// Computes a CRC over every byte allocated to properties of the given class (volatile or
        /// non-volatile), taken from the tag's current contents. It then writes the CRC to block 1
        /// or block 2 and confirms it by reading it back. Returns false when a block read fails,
        /// the class has no CRC block, or the read-back differs.
        /// </summary>
        private bool CalculateAndWriteCrc(NFC1_HwInterface nfcReader, TagInfoData tag, EcgDescriptionData ecgDescription, ClassTypeEnum dataType)
        {
            TagModelNfc1 fullMemMap = new TagModelNfc1();
            // preset all blocks as not-read and all data as not-read
            SortedDictionary<int, CrcCalculatorHelper> Addressator = new SortedDictionary<int, CrcCalculatorHelper>();
            // One flag per byte address, so every allocation must fit in the first 512 bytes;
            // overlapping allocations mark a byte only once.
            bool[] dataRead = new bool[512];

            // add mem bank to be read
            if (ecgDescription.DALIProperties != null)
            {
                // Device-level properties and every subdevice are included whatever their
                // Programming flag, so the CRC covers the whole class region as stored on the tag,
                // not only what this run wrote.
                foreach (DaliPropertyData b in ecgDescription.DALIProperties.Properties)
                {
                    AllocationData ad = b.GetAllocation(AllocationInterfaceEnum.NFC);
                    // only matching class
                    if (ad == null || ad.ClassType != dataType)
                    {
                        continue;
                    }

                    // A ByteCount of 0 denotes a bit field, which still occupies one whole byte in
                    // the CRC.
                    int byteSize = ad.Size.ByteCount > 0 ? ad.Size.ByteCount : 1;
                    int byteAddr = ad.MemAddress.Byte;

                    for (int n = 0; n < byteSize; n++)
                    {
                        // Each block holds 4 bytes, so byte address 10 falls in block 10 >> 2 = 2.
                        fullMemMap.tagBlocks[(byteAddr + n) >> 2].Read = true;
                        dataRead[byteAddr + n] = true;
                    }

                    if (!Addressator.ContainsKey(byteAddr))
                    {
                        Addressator.Add(byteAddr, new CrcCalculatorHelper(byteAddr, byteSize));
                    }
                }
            }

            if (ecgDescription.SubDevices != null && ecgDescription.SubDevices.SubDevice != null)
            {
                foreach (SubDeviceData b in ecgDescription.SubDevices.SubDevice)
                {
                    foreach (DaliPropertyData x in b.Properties)
                    {
                        AllocationData ad = x.GetAllocation(AllocationInterfaceEnum.NFC);
                        // only matching class
                        if (ad == null || ad.ClassType != dataType)
                        {
                            continue;
                        }

                        int byteSize = ad.Size.ByteCount > 0 ? ad.Size.ByteCount : 1;
                        int byteAddr = ad.MemAddress.Byte;

                        for (int n = 0; n < byteSize; n++)
                        {
                            // Here + binds tighter than >>, so this computes the same block index
                            // as (byteAddr + n) >> 2.
                            fullMemMap.tagBlocks[ad.MemAddress.Byte + n >> 2].Read = true;
                            dataRead[byteAddr + n] = true;
                        }

                        if (!Addressator.ContainsKey(byteAddr))
                        {
                            Addressator.Add(byteAddr, new CrcCalculatorHelper(byteAddr, byteSize));
                        }
                    }
                }
            }

            // read updated data
            for (int n = 0; n < fullMemMap.tagBlocks.Length; n++)
            {
                if (fullMemMap.tagBlocks[n].Read)
                {
                    // Each needed block is read from this tag after the write, so the CRC reflects
                    // what the tag really holds.
                    byte[] r = nfcReader.ReadBlocks(tag, n, 1);
                    if (r != null)
                    {
                        // The 4 read bytes replace that block's data in the local model, from
                        // which the CRC bytes are then taken.
                        Array.Copy(r, fullMemMap.tagBlocks[n].Data, 4);
                    }
                    else
                    {
                        // A failed block read sets Error and ends the calculation without
                        // writing a CRC, reporting the check as failed.
                        fullMemMap.tagBlocks[n].Error = true;
                        return false;
                    }
                }
            }
            // calculate CRC
            CrcNfc32 crcCalc = new CrcNfc32();
            crcCalc.Reset();

            // Bytes enter the CRC in ascending address order, and only flagged bytes are used, so
            // unallocated bytes in a read block do not affect it.
            for (int n = 0; n < dataRead.Length; n++)
            {
                if (dataRead[n])
                {
                    // Takes byte n of the model through its byte-address indexer.
                    crcCalc.AddByte(fullMemMap[n]);
                }
            }
            byte[] crcBytes = crcCalc.GetCrcBytes();

            int targetBlock;
            // Volatile data gets its CRC in block 1 and non-volatile data in block 2; any other
            // class returns false without writing.
            switch (dataType)
            {
                case ClassTypeEnum.Volatile:
                    targetBlock = 1;
                    break;
                case ClassTypeEnum.NonVolatile:
                    targetBlock = 2;
                    break;
                default:
                    return false;
            }
            // The CRC is written to this tag alone and read back; the comparison result is the
            // return value.
            nfcReader.WriteAddressed(tag, targetBlock, crcBytes);
            byte[] crcBytesReadBack = nfcReader.ReadBlocks(tag, targetBlock, 1);
            return Utils.CompareArrayData(crcBytes, crcBytesReadBack);
        }

        private void WriteFinalBlock(NFC1_HwInterface nfcReader, TagInfoData tag)
        {
            // Marker written to block 0 only after every tag has passed data and CRC verification;
            // FinalCheck expects the same four bytes.
            byte[] euiSign = new byte[] { 0, 0, 0, 83 };

            // One broadcast write places the marker on all tags in range.
            nfcReader.WriteBroadcast(tag, 0, euiSign);
        }
        private bool FinalCheck(NFC1_HwInterface nfcReader, TagInfoData tag)
        {
            byte[] expectedEuiSign = new byte[] { 0, 0, 0, 83 };
            // Reads block 0 from the given tag and compares it with the marker; a null read or
            // other content gives false.
            byte[] gotEuiSign = nfcReader.ReadBlocks(tag, 0, 1);

            return Utils.CompareArrayData(expectedEuiSign, gotEuiSign);
        }
        #endregion

        #region unlock and password management
        /// <summary>
        /// Result of the password checks; Unlocked is the only value that lets SingleProgrammingRun
        /// carry on.
        /// </summary>
        private enum PasswordCheckResult
        {
            MultipleLockStatus = 0,
            WrongPassword = 1,
            Locked = 2,
            Unlocked = 3,
        }

        /// <summary>
        /// Prepares a password subdevice that is to be programmed: the configured Password value is
        /// moved to NewPassword and Password is set to 0. EncryptedPassword is marked
        /// InternalSkipProgramming, which keeps it out of CompactEcgProgrammingData and makes
        /// PreReadTagData copy its current tag bytes into the image.
        /// </summary>
        private void PrepareOemPwd(SubDeviceData pwdSub)
        {
            DaliPropertyData pp = pwdSub.FindProperty(":Password");
            DaliPropertyData np = pwdSub.FindProperty(":NewPassword");
            DaliPropertyData ep = pwdSub.FindProperty(":EncryptedPassword");

            // if programming OEM password
            if (pp != null & np != null)
            {
                // copy existing OEM password as new password
                string existingOEM = pp.GetSetValue(0);
                np.SetScaleSetValue(existingOEM, 0);
                pp.SetScaleSetValue("0", 0);
            }

            // skip write of internal data
            if (ep != null)
            {
                ep.InternalSkipProgramming = true;
            }
        }
        /// <summary>
        /// Sets PwdConfirm to the low byte of NewPassword plus its second byte, modulo 256: for
        /// 0x1234, 0x34 + 0x12 = 0x46 (70). A negative value leaves PwdConfirm unchanged.
        /// </summary>
        private void ConfirmOemPwd(SubDeviceData pwdSub)
        {
            DaliPropertyData np = pwdSub.FindProperty(":NewPassword");
            DaliPropertyData cp = pwdSub.FindProperty(":PwdConfirm");

            // compute confirmation
            // (same as for UI)
            if (cp != null & np != null)
            {
                int x = np.GetSetValueInt(0);
                if (x >= 0)
                {
                    int c = x & 0xff;
                    c += (x >> 8) & 0xff;
                    c &= 0xff;
                    cp.SetScaleSetValue(c.ToString(), 0);
                }
            }
        }

        /// <summary>
        /// Compare the key into the UI with the keys into the production file
        /// If a correct key is present, then unlock and prepare the programming of OEM password
        /// </summary>
        /// <param name="nfcReader"></param>
        /// <param name="Tags"></param>
        /// <param name="ecgDescription"></param>
        /// <param name="UnlockPassword"></param>
        /// <param name="UnlockEcg"></param>
        /// <returns></returns>
        private PasswordCheckResult ManagePasswordUnlocking(NFC1_HwInterface nfcReader, List<TagInfoData> Tags, EcgDescriptionData ecgDescription, string UnlockPassword, bool UnlockEcg)
        {
            // A nonblank key is read as hex after trimming: "1A2B" becomes "0x1A2B" and then 6699;
            // a null or blank key is passed on as it is.
            uint UnlockPwd = Utils.ParseUintOrZero(string.IsNullOrWhiteSpace(UnlockPassword) ? UnlockPassword : "0x" + UnlockPassword.Trim());

            // True when any subdevice whose PwdClass equals this password subdevice's PgmName is
            // to be programmed, meaning the run writes into a bank that password protects.
            bool GetMemoryBanksUnderProtection(string pwdStr, EcgDescriptionData ecg)
            {
                IEnumerable<SubDeviceData> pwdSubdevs = ecg.SubDevices.SubDevice.Where(x => Utils.StrCmp(x.PwdClass, pwdStr));
                if (pwdSubdevs != null)
                {
                    // have any to program
                    if (pwdSubdevs.Any(x => x.Programming == true))
                    {
                        return true;
                    }
                }
                return false;
            }
            // Checks one password subdevice against all tags and, when a locked bank must be
            // written, unlocks it with the given key. Missing subdevice or properties throw
            // "Invalid production file", which the caller reports as an error.
            PasswordCheckResult CheckAndUnlock(SubDeviceData pwdSub, uint unlockPassword)
            {
                if (pwdSub == null)
                {
                    throw new Exception("Invalid production file");
                }
                DaliPropertyData pass = pwdSub.FindProperty(":EncryptedPassword");
                DaliPropertyData lckS = pwdSub.FindProperty(":PwdStatusInfoCopy-PwdSet");
                if (pass == null || lckS == null)
                {
                    throw new Exception("Invalid production file");

                }

                AllocationData ad = pass.GetAllocation(AllocationInterfaceEnum.NFC);
                byte[] passwd = null;
                // A password area that reads as all 0xFF bytes is treated as empty, meaning no
                // password is stored on that tag.
                byte[] emptyRead = Enumerable.Repeat((byte)0xff, ad.ByteSize).ToArray();

                // check if the lock status is the same on all read tags
                for (int n = 0; n < Tags.Count; n++)
                {
                    passwd = nfcReader.ReadByteAddress(Tags[n], ad.ByteAddress, ad.ByteSize);
                    if (!Utils.CompareArrayData(passwd, emptyRead))
                    {
                        break;
                    }
                }
                // Any tag with a stored password that differs from the reference gives
                // MultipleLockStatus; empty tags are accepted next to a password-holding tag.
                for (int n = 0; n < Tags.Count; n++)
                {
                    byte[] ps = nfcReader.ReadByteAddress(Tags[n], ad.ByteAddress, ad.ByteSize);
                    // if password not equal to previous and not empty
                    if (!Utils.CompareArrayData(passwd, ps) && !Utils.CompareArrayData(ps, emptyRead))
                    {
                        return PasswordCheckResult.MultipleLockStatus;
                    }
                }

                // check password status
                ad = lckS.GetAllocation(AllocationInterfaceEnum.NFC);
                byte[] lck = null;

                // check if the lock status is the same on all read tags
                for (int n = 0; n < Tags.Count; n++)
                {
                    lck = nfcReader.ReadByteAddress(Tags[n], ad.ByteAddress, ad.ByteSize);
                    if (lck[0] != 0xff)
                    {
                        break;
                    }
                }
                for (int n = 0; n < Tags.Count; n++)
                {
                    byte[] ps = nfcReader.ReadByteAddress(Tags[n], ad.ByteAddress, ad.ByteSize);
                    if (!Utils.CompareArrayData(lck, ps) && ps[0] != 0xff)
                    {
                        return PasswordCheckResult.MultipleLockStatus;
                    }
                }

                // if locked
                if ((lck[0] & 1) != 0)
                {
                    // if has read right
                    if (!Utils.CompareArrayData(emptyRead, passwd))
                    {
                        // check if there are memory banks require protection
                        if (GetMemoryBanksUnderProtection(pwdSub.PgmName, ecgDescription) == false)
                        {
                            // nothing to unlock, keep prepared password
                            return PasswordCheckResult.Unlocked;
                        }
                        // memory bank needs password, we need password to unlock this pwd
                        else
                        {
                            // A protected bank needs both a nonzero key and the UnlockEcg option;
                            // without either the result is Locked.
                            if (unlockPassword == 0 || UnlockEcg == false)
                            {
                                return PasswordCheckResult.Locked;
                            }

                            // The stored password is read big-endian from its first two bytes:
                            // 0x12, 0x34 gives 0x1234.
                            ushort pwdVal = (ushort)(passwd[0] * 256 + passwd[1]);
                            // Only the low 16 bits of the key take part: the key is cast to
                            // ushort, encrypted with Encrypt from the Pin helper, and compared
                            // with the stored value.
                            if (Encrypt((ushort)unlockPassword) != pwdVal)
                            {
                                return PasswordCheckResult.WrongPassword;
                            }
                            DaliPropertyData up = pwdSub.FindProperty(":Password");
                            if (up == null)
                            {
                                throw new Exception("Invalid production file");
                            }
                            up.SetSetValue(unlockPassword.ToString(), 0);

                            // if it is not already unlocking as part of program of OEM password
                            if (pwdSub.Programming == false)
                            {
                                DaliPropertyData np = pwdSub.FindProperty(":NewPassword");
                                if (np == null)
                                {
                                    throw new Exception("Invalid production file");
                                }
                                np.SetScaleSetValue("0", 0);
                                DaliPropertyData cp = pwdSub.FindProperty(":PwdConfirm");
                                if (cp == null)
                                {
                                    throw new Exception("Invalid production file");
                                }
                                cp.SetScaleSetValue("255", 0);
                                DaliPropertyData ep = pwdSub.FindProperty(":EncryptedPassword");
                                if (ep != null)
                                {
                                    ep.InternalSkipProgramming = true;
                                }
                                pwdSub.Programming = true;
                            }
                        }
                    }
                }

                // Subdevices that will be programmed are flagged so their bank is pre-read.
                pwdSub.PreReadBank = pwdSub.Programming;
                return PasswordCheckResult.Unlocked;
            }

            PasswordCheckResult result;
            // Pwd1-1 is handled first and Pwd2-1 is checked only if Pwd1-1 ends Unlocked; each is
            // prepared before its check so that CheckAndUnlock sees the programming flags already
            // set.
            SubDeviceData pwd1 = ecgDescription.GetSubDevice("Pwd1-1");
            if (pwd1.Programming)
            {
                PrepareOemPwd(pwd1);
                // fill the confirmation
                ConfirmOemPwd(pwd1);
            }
            // The check may itself switch the subdevice to programming and fill its Password with
            // the key.
            result = CheckAndUnlock(pwd1, UnlockPwd);
            if (result != PasswordCheckResult.Unlocked)
            {
                return result;
            }

            SubDeviceData pwd2 = ecgDescription.GetSubDevice("Pwd2-1");
            if (pwd2.Programming)
            {
                PrepareOemPwd(pwd2);
                // fill the confirmation
                ConfirmOemPwd(pwd2);
            }
            result = CheckAndUnlock(pwd2, UnlockPwd);
            if (result != PasswordCheckResult.Unlocked)
            {
                return result;
            }
            return PasswordCheckResult.Unlocked;
        }
        #endregion

        #region main
        /// <summary>
        /// Ececute a single programming task, including preparation of programming file, console setup, programming, verification and report creation
        /// </summary>
        /// <param name="taskConfiguration">Programming task parameters description</param>
        /// <returns>Continue or End</returns>
        public ProgrammingCoreResult SingleProgrammingRun(NfcProgrammingTaskConfiguration taskConfiguration, List<TagInfoData> tagsList, CancellationToken haltRequest)
        {
            // Image of the tag memory that is prefilled, merged with tag reads and compacted, and
            // then written to every tag and used for verification.
            TagModelNfc1 progData = new TagModelNfc1();

            this.HaltProgrammingToken = haltRequest;

            Log(ToString(), LogMessageSeverity.Debug, LogDestination.ProgrammingLogLogger, "NFC1 tag detected");

            NFC1_HwInterface nfcReader = new NFC1_HwInterface(taskConfiguration.InterfaceInUse);

            // read tag info
            try
            {
                ReadTagsListDeviceIdentification(nfcReader, tagsList);
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.ProgrammingLogLogger, "ReadID: Exception: " + e.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            float currentProgress = 30;
            OnProgressUpdated?.Invoke((int)currentProgress);

            #region exit on error
            // filter detected ECGs
            HashSet<String> detectedEcgs = new HashSet<string>();
            // Tags of the same ECG type share one identification string, so the set holds one
            // entry per distinct type.
            foreach (TagInfoData cTag in tagsList)
            {
                detectedEcgs.Add(cTag.IdentificationString);
            }

            // abort of multiple ECGs are detected
            if (detectedEcgs.Count > 1)
            {
                Log(ToString(), LogMessageSeverity.Warning, LogDestination.ProgrammingLogLogger, "Different ECGs detected. Number: " + detectedEcgs.Count);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.CommunicationError, "tMSCDiffEcgTypeInRange");
                return ProgrammingCoreResult.End;
            }
            #endregion
            // decide what ECG to program = the detected one or the one from family conversion
            EcgDescriptionData ecgToProgram;
            String unlockKeyToUse;
            // Exact match: the tags report the same ECG as the task, so a clone of the planned
            // description and the task's unlock key are used unchanged.
            if (detectedEcgs.Contains(taskConfiguration.GetEcgString()))
            {
                // the same ECG as planned
                ecgToProgram = taskConfiguration.lumDescription.GetFirstEcg().Clone();
                unlockKeyToUse = taskConfiguration.UnlockKey;
            }
            else if (tagsList.First().Fw_high == taskConfiguration.FwMajor &&
                     tagsList.First().Hw_high == taskConfiguration.HwMajor &&
                     FamilyProgrammingDeviceList.IsTheSameEcg(tagsList.First().GTIN, taskConfiguration.GTIN))
            {
                // the same ECG as planned, but without FW_minor and HW_minor
                ecgToProgram = taskConfiguration.lumDescription.GetFirstEcg().Clone();
                ecgToProgram.MetaData.GTIN = tagsList.First().GTIN;
                unlockKeyToUse = taskConfiguration.UnlockKey;
            }
            else
                {
                    // not the same as planned, try the family programming
                    OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.Info, "tFamilyConversionInProgress");

                    LuminaireDescriptionData converted;

                    // Otherwise the family programming engine maps the planned luminaire
                    // description to the detected ECG; on failure it reports through the passed
                    // events and the run ends.
                    if (ProgrammingEnginesCommon.FamilyProgrammingCheck(
                            taskConfiguration.familyProgrammingEngine,
                            taskConfiguration.lumDescription,
                            new List<EcgIdentification>() { new EcgIdentification(tagsList[0].GTIN, (int)tagsList[0].Fw_high, (int)tagsList[0].Hw_high) },
                            OnFamilyProgrammingShowErrors,
                            OnCriticalError,
                            out converted))
                    {
                        // The planned key is hex and is converted to the key type of the converted
                        // description; a null or blank key becomes 0. A non-hex key throws here,
                        // outside any handler.
                        uint originalUnlockKey = uint.Parse(string.IsNullOrWhiteSpace(taskConfiguration.UnlockKey) ? "0" : taskConfiguration.UnlockKey, NumberStyles.HexNumber);

                        // Copy Metadata, OEM password and Tuning password data
                        converted.CopyMetadataPasswordData();

                        ProgrammingEnginesCommon.FixDaliAddressNfc(converted);
                        EcgDescriptionData convertedEcg = converted.GetFirstEcg();

                        // fix known issues
                        XmlFixes.FixSubdevicesKnownBugs(convertedEcg);

                        ProgrammingEnginesCommon.PrepareEcgDescriptionPasswords(convertedEcg);

                        ecgToProgram = convertedEcg;
                        // The key is converted between the two descriptions' lock key types and
                        // formatted as eight lowercase hex digits, the form that
                        // ManagePasswordUnlocking parses.
                        unlockKeyToUse = XmlFixes.ConvertKey(originalUnlockKey, taskConfiguration.lumDescription.GetLockKeyType(), converted.GetLockKeyType()).ToString("x8");

                        Log(ToString(), LogMessageSeverity.Info, LogDestination.ProgrammingLogLogger, "Using family programming mapped data.");
                    }
                    else
                    {
                        // Could not find a mapping to the needed led module
                        return ProgrammingCoreResult.End;
                    }
                }

            // A false result from the description's workaround step is reported as an invalid
            // family programming parameter.
            if (!ecgToProgram.ApplyWorkarounds())
            {
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.FamilyProgrammingDescriptionError, "tFamilyProgrammingInvalidParameter");
                return ProgrammingCoreResult.End;
            }

            // special block - quick hack
            ProcessSpecialConfigurations(ecgToProgram);

            // check for power state and pass-fail it if needed
            if (!taskConfiguration.DisablePowerOnCheck)
            {
                // detect power state
                byte status = 0;
                try
                {
                    // The status bytes of all tags are ORed together, so a single tag reporting
                    // nonzero stops the whole run.
                    foreach (TagInfoData cTag in tagsList)
                    {
                        status |= nfcReader.ReadEcgOn(cTag);
                    }
                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Fatal, LogDestination.ProgrammingLogLogger, "Check Status: Exception: " + e.Message);
                    OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderCommunicationError, "tMSCReaderErr");
                    return ProgrammingCoreResult.End;
                }

                if (status != 0)
                {
                    Log(ToString(), LogMessageSeverity.Warning, LogDestination.ProgrammingLogLogger, "ECG status is On");
                    OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgIsOnError, "tMSCEcgOn");
                    return ProgrammingCoreResult.End;
                }
            }
            // manage unlock
            try
            {
                // Only Unlocked continues; every other result, including values not listed, raises
                // a critical error and ends the run.
                switch (ManagePasswordUnlocking(nfcReader, tagsList, ecgToProgram, unlockKeyToUse, taskConfiguration.UnlockEcg))
                {
                    case PasswordCheckResult.WrongPassword:
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.ProgrammingCoreError, "tMSCDrvLocked"); // the provided password does not match with the one inside ECG
                        return ProgrammingCoreResult.End;
                    case PasswordCheckResult.Locked:
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.EcgLocked, "tMSCDrvLocked"); // the provided password has not been passed
                        return ProgrammingCoreResult.End;
                    case PasswordCheckResult.MultipleLockStatus:
                        // the tags do not have the same password set or the same lock state, this will interfere with the passwd ->>> should not be the case, tag filtering should filter according to lock status
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.ProgrammingCoreError, "tMSCUnlockPasswordNotMatchingEcgs");
                        return ProgrammingCoreResult.End;
                    default:
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.GeneralError, "dTitleError");
                        return ProgrammingCoreResult.End;
                    case PasswordCheckResult.Unlocked:
                        break;
                }
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Fatal, LogDestination.ProgrammingLogLogger, "Issue while processing the password. Exception: " + e.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            // prefill with desired values
            try
            {
                // The order matters: description values first, then the tag's current bytes for
                // partly skipped subdevices, and then the compaction that lays the writable values
                // on top.
                ecgToProgram.MarkOperatingModeSettings();
                PrefillWithSubdeviceData(ecgToProgram, progData, 0);
                PreReadTagData(nfcReader, tagsList, ecgToProgram, progData);
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Fatal, LogDestination.ProgrammingLogLogger, "Error while reading from the tag. " + e.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            // prepare config data
            CompactEcgProgrammingData(ecgToProgram, progData, 0, false);

            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.ProgressInfo, "tMSCWriteCfg");
            try
            {
                // With several tags one broadcast write programs them all; a single tag gets
                // addressed writes. Progress ends at 60 when active data follows, leaving 60 to 70
                // for it.
                if (tagsList.Count > 1)
                {
                    WriteAllDataBroadcastM24(nfcReader, tagsList.First(), progData, 30, ecgToProgram.HasActiveRef() ? 60 : 70);
                }
                else
                {
                    WriteAllDataAddressedM24(nfcReader, tagsList.First(), progData, 30, ecgToProgram.HasActiveRef() ? 60 : 70);
                }
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.ProgrammingLogLogger, "WriteBlocks failed: Exception: " + e.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderCommunicationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            List<ProgrammedEcgData> pel = new List<ProgrammedEcgData>();

            foreach (TagInfoData cTag in tagsList)
            {
                // One result record per tag keyed by serial number; later steps find it with
                // StrCmpT and set PassFailCode on failure.
                pel.Add(new ProgrammedEcgData(ecgToProgram, cTag.SerialNumber, 0, "NFC", taskConfiguration.PI.ReaderType, tagsList.Count));
            }

            // program active data
            if (ecgToProgram.HasActiveRef())
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.ProgressInfo, "tProgrammingActiveData");
                // activeData programming
                int ActiveDataCounter = 0;

                // update N times, change AD and program
                TagModelNfc1 progDataAd = new TagModelNfc1();
                foreach (TagInfoData cTag in tagsList)
                {
                    ecgToProgram.PrepareDataSources(ActiveDataCounter);
                    ecgToProgram.UpdateAllActiveReferences();
                    CompactEcgProgrammingData(ecgToProgram, progDataAd, 0, true);
                    // if no actual written bytes, skip the rest
                    if (progDataAd.tagBlocks.All(o => o.Written == false))
                    {
                        break;
                    }

                    try
                    {
                        // 5 / tagsList.Count is integer division: with 2 tags each step adds 2,
                        // and with 6 or more tags it adds 0.
                        WriteAllDataAddressedM24(nfcReader, cTag, progDataAd, currentProgress, currentProgress + 5 / tagsList.Count);
                        currentProgress = currentProgress + 5 / tagsList.Count;
                    }
                    catch (UserHaltRequest)
                    {
                        return ProgrammingCoreResult.End;
                    }
                    catch (Exception e)
                    {
                        Log(ToString(), LogMessageSeverity.Fatal, LogDestination.ProgrammingLogLogger, "Writing ActiveData failed: Exception:" + e.Message);
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderCommunicationError, "tMSCReaderErr");
                        return ProgrammingCoreResult.End;
                    }
                    try
                    {
                        // select the right programmed ECG to record
                        ProgrammedEcgData ped = pel.FirstOrDefault(o => Utils.StrCmpT(o.SN, cTag.SerialNumber));

                        // create a copy
                        ped.ecgData = ecgToProgram.Clone();

                        if (!VerifyTagDataAddressed(nfcReader, cTag, progDataAd, currentProgress, currentProgress + 5 / tagsList.Count))
                        {
                            ped.PassFailCode = (int)ProgrammingErrorsEnum.ProgrammingVerificationError;
                        }

                        currentProgress = currentProgress + 5 / tagsList.Count;
                    }
                    catch (UserHaltRequest)
                    {
                        return ProgrammingCoreResult.End;
                    }
                    catch (Exception e)
                    {
                        Log(ToString(), LogMessageSeverity.Fatal, LogDestination.ProgrammingLogLogger, "Verification of ActiveData failed: Exception:" + e.Message);
                        OnCriticalError?.Invoke(ProgrammingErrorsEnum.ProgrammingVerificationError, "tMSCReaderErr");
                        return ProgrammingCoreResult.End;
                    }
                    OnProgressUpdated?.Invoke((int)currentProgress);
                    ActiveDataCounter++;
                }

            }

            // Progress is reset to 70 whether or not active data was written.
            currentProgress = 70;
            OnProgressUpdated?.Invoke((int)currentProgress);

            // verification
            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.Verification, "tMSCVerifyData");
            // Each tag is verified on its own: the shared configuration image is read back first,
            // and only if it matches are the volatile and non-volatile CRCs calculated and
            // written.
            foreach (TagInfoData cTag in tagsList)
            {
                bool allCrcCorrect = true;
                // verify all old blocks
                try
                {
                    if (VerifyTagDataAddressed(nfcReader, cTag, progData, currentProgress, currentProgress + 30 / tagsList.Count))
                    {
                        // calculate CRCs and write them
                        allCrcCorrect &= CalculateAndWriteCrc(nfcReader, cTag, ecgToProgram, ClassTypeEnum.Volatile);
                        // &= does not short-circuit, so the non-volatile CRC is written even when
                        // the volatile one failed.
                        allCrcCorrect &= CalculateAndWriteCrc(nfcReader, cTag, ecgToProgram, ClassTypeEnum.NonVolatile);
                    }
                    else
                    {
                        allCrcCorrect = false;
                    }

                    // Integer division again: with 1 tag progress goes from 70 to 100, and with 4
                    // tags each adds 7.
                    currentProgress = currentProgress + 30 / tagsList.Count;
                }
                catch (UserHaltRequest)
                {
                    return ProgrammingCoreResult.End;
                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Fatal, LogDestination.ProgrammingLogLogger, "Data verification failed: Exception:" + e.Message);
                    OnCriticalError?.Invoke(ProgrammingErrorsEnum.ProgrammingVerificationError, "tMSCReaderErr");
                    return ProgrammingCoreResult.End;
                }

                // data or CRC verification failed
                if (!allCrcCorrect)
                {
                    ProgrammedEcgData ped = pel.FirstOrDefault(x => Utils.StrCmpT(x.SN, cTag.SerialNumber));
                    ped.PassFailCode = (int)ProgrammingErrorsEnum.ProgrammingVerificationError;
                }
            }

            // check if any ECG is alright or marked as failed
            if (pel.Any(x => x.PassFailCode != 0))
            {
                // just report as failed
                OnProgrammedSerialsUpdate?.Invoke(pel);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ProgrammingVerificationError, "tMSCVerifyErr");
                return ProgrammingCoreResult.End;
            }

            // write final block
            try
            {
                // write final block at the end
                WriteFinalBlock(nfcReader, tagsList.First());

                // check final block
                foreach (TagInfoData cTag in tagsList)
                {
                    if (!FinalCheck(nfcReader, cTag))
                    {
                        // just report as failed
                        pel.FirstOrDefault(x => Utils.StrCmpT(x.SN, cTag.SerialNumber)).PassFailCode = (int)ProgrammingErrorsEnum.ProgrammingVerificationError;
                    }
                }
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Fatal, LogDestination.ProgrammingLogLogger, "Data verification failed: Exception:" + e.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ProgrammingVerificationError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            // report
            OnProgrammedSerialsUpdate?.Invoke(pel);

            // check if any ECG is alright or marked as failed
            if (pel.Any(x => x.PassFailCode != 0))
            {
                // just report as failed
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ProgrammingVerificationError, "tMSCVerifyErr");
                return ProgrammingCoreResult.End;
            }

            OnProgressUpdated?.Invoke(100);
            OnProgrammingSuccessful?.Invoke();
            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.Success, "tMSCProgSuccess");

            // In single-programming mode the run ends after one success; otherwise Continue asks
            // for the next group of tags.
            if (taskConfiguration.SingleProgramming)
            {
                return ProgrammingCoreResult.End;
            }
            else
            {
                return ProgrammingCoreResult.Continue;
            }
        }
        #endregion
    }
}
