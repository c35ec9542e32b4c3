using System;
using System.Collections.Generic;
using System.Linq;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ResultsManager
{
    /// <summary>
    /// This class keeps track of all programmed ECGs and how well it went. It uses a List to store results of all the programmed gear.
    /// </summary>
    public class ResultsDB
    {
        private List<ProgrammedEcgResult> ProgrammedDB;
        private String TargetPath;
        private int BatchSize;
        public bool AllowMultipleSN { get; set; }

        /// <summary>
        /// Fired when batch is reached
        /// </summary>
        public event Action OnBatchSizeReached;

        /// <summary>
        /// Fired when counters change
        /// </summary>
        public event Action OnCountersChanged;

        /// <summary>
        /// Fired when the whole database is updated.
        /// </summary>
        public event Action OnDatabaseUpdate;

        /// <summary>
        /// Constructor of ResultsDB, sets up local variables.
        /// </summary>
        public ResultsDB()
        {
            ProgrammedDB = new List<ProgrammedEcgResult>();
        }

        /// <summary>
        /// Gets the current time as a formatted string
        /// </summary>
        private String GetDbDateString()
        {
            return DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        }

        /// <summary>
        /// Add a programmed ECG to the inner database.
        /// </summary>
        /// <param name="pEcgs"> Programmed ECG data.</param>
        public void AddBallast(ProgrammedEcgData pEcgs, string guid)
        {
            // Unless multiple entries per serial number are allowed, an earlier result for the
            // same SN is replaced, so a retried unit counts once with its latest outcome.
            if (!AllowMultipleSN && ProgrammedDB.Any(x => x.SN.Equals(pEcgs.SN)))
                ProgrammedDB.Remove(ProgrammedDB.FirstOrDefault(x => x.SN.Equals(pEcgs.SN)));

            ProgrammedDB.Add(new ProgrammedEcgResult(pEcgs, guid, GetDbDateString()));
            OnCountersChanged?.Invoke();

            // This fires on every add once successes reach the batch size, not only on the add
            // that first reaches it; a batch size of 0 or less turns it off.
            if (BatchSize > 0 && GetSuccesses() >= BatchSize)
                OnBatchSizeReached?.Invoke();
        }

        /// <summary>
        /// Add multiple programmed ECGs to the inner database. Used by multi-controls.
        /// </summary>
        public void AddBallasts(List<ProgrammedEcgData> pEcgs)
        {
            // Every unit added in one call shares one group id, which ties together gear
            // programmed together.
            String gid = Guid.NewGuid().ToString();
            foreach (ProgrammedEcgData ecg in pEcgs)
                AddBallast(ecg, gid);
            // Listeners get one database update for the whole list, after the per-unit counter
            // events.
            OnDatabaseUpdate?.Invoke();
        }

        /// <summary>
        /// Clear results in the database
        /// </summary>
        public void ClearResults()
        {
            ProgrammedDB.Clear();
            OnDatabaseUpdate?.Invoke();
            OnCountersChanged?.Invoke();
        }

        /// <summary>
        /// Get number of newly programmed ECGs with passing Pass/Fail code
        /// </summary>
        public int GetSuccesses()
        {
            return ProgrammedDB.Count(x => x.PassFailCode == 0);
        }

        /// <summary>
        /// Get number of failed programmed ECGs
        /// </summary>
        public int GetFailures()
        {
            return ProgrammedDB.Count(x => x.PassFailCode != 0);
        }

        /// <summary>
        /// Gets how many more ECGs are needed to complete the batch
        /// </summary>
        public int GetRemainingBatch()
        {
            // -1 means there is no batch limit. Otherwise the result can go negative: batch 10
            // with 12 successes returns -2.
            if (BatchSize == 0)
                return -1;
            return BatchSize - GetSuccesses();
        }

        /// <summary>
        /// Returns if batch is copleted
        /// </summary>
        /// <returns> Result</returns>
        public bool BatchCompleted()
        {
            // Completed when successes reach at least the batch size; a batch size of 0 never
            // completes.
            return BatchSize > 0 && !(BatchSize > GetSuccesses());
        }

        /// <summary>
        /// Gets the batch size
        /// </summary>
        public int GetBatchSize()
        {
            return BatchSize;
        }

        /// <summary>
        /// Changes the batch size and flushes the batch.
        /// </summary>
        /// <param name="newBatchSize"> New size</param>
        public void ChangeBatchSize(int newBatchSize)
        {
            BatchSize = newBatchSize;
            // A new batch size starts a new batch, so all results are dropped, including failures.
            ProgrammedDB.Clear();
            OnCountersChanged?.Invoke();
        }

        /// <summary>
        /// Access the inner serialization class instance serialized version and loads results data into inner object.
        /// </summary>
        /// <param name="savedData"> Data to input to inner object</param>
        public void LoadResultsFromXml(LuminaireResultsData savedData)
        {
            ProgrammedDB.Clear();
            // The saved Max becomes the batch size, so a load also restores the batch limit.
            BatchSize = savedData.Max;
            foreach (EcgMetadataData eMd in savedData.ECGMetadata)
                foreach (EcgResultIdentificationData ecgs in eMd.EcgInfo)
                    ProgrammedDB.Add(new ProgrammedEcgResult(null, ecgs.SN, ecgs.GroupID, eMd.GTIN, eMd.FWMajor, eMd.HWMajor, eMd.ModelID, eMd.InterfaceType, eMd.EcgName, eMd.EcgBasicCode,
                         eMd.EcgIsSmart, Utils.StrCmpT(ecgs.Result, "Pass") ? 0 : -1, ecgs.TimeStamp == null ? "" : ecgs.TimeStamp));
            TargetPath = savedData.FilePath;
            OnCountersChanged?.Invoke();
            OnDatabaseUpdate?.Invoke();
        }

        /// <summary>
        /// Convert ResultsDB to the easiser serializable LuminaireResultsData. Easier to read resulting XML. 
        /// </summary>
        public LuminaireResultsData GetLuminaireResultsStructure(string piType)
        {
            LuminaireResultsData returnData = new LuminaireResultsData();
            returnData.Max = BatchSize;
            foreach (ProgrammedEcgResult ecg in ProgrammedDB)
            {
                // Results are grouped under one metadata entry per GTIN, FW major, HW major and
                // ModelID. Name, basic code and smart flag are taken from the first result in each
                // group.
                EcgMetadataData eMd = returnData.ECGMetadata.FirstOrDefault(o => o.GTIN == ecg.GTIN && o.FWMajor == ecg.FwMajor && o.HWMajor == ecg.HwMajor && o.ModelID == ecg.ModelID);
                if (eMd == null)
                {
                    // Every group gets the interface type passed in here, not the one stored on
                    // each result.
                    returnData.ECGMetadata.Add(new EcgMetadataData(ecg.GTIN, ecg.FwMajor, ecg.HwMajor, ecg.ModelID, ecg.EcgName, ecg.EcgBC, ecg.IsSmart,piType));
                    eMd = returnData.ECGMetadata.FirstOrDefault(o => o.GTIN == ecg.GTIN && o.FWMajor == ecg.FwMajor && o.HWMajor == ecg.HwMajor && o.ModelID == ecg.ModelID);
                }
                // Any nonzero code is saved as "Fail", so the exact failure code does not survive
                // a save and reload.
                if (eMd != null) eMd.EcgInfo?.Add(new EcgResultIdentificationData(ecg.SN, ecg.PassFailCode == 0 ? "Pass" : "Fail", ecg.GroupID, ecg.TimeStamp));
            }
            returnData.FilePath = TargetPath;
            return returnData;
        }

        /// <summary>
        /// Returns the programmed list, used for exporting into Excel files.
        /// </summary>
        public List<ProgrammedEcgResult> GetDatabase()
        {
            // Callers get the live list itself, so changes they make alter the database without
            // raising any event.
            return ProgrammedDB;
        }
    }
}
