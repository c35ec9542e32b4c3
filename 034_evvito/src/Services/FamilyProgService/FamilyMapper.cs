/*
 * Decides whether a stored driver, identified by GTIN and firmware version, may be replaced by a
 * new one, by comparing family and generation entries looked up in the FamilyMappingInfo given to
 * the constructor.
 */
using evvito.Models;

namespace evvito.Services.FamilyProgService
{
    public class FamilyMapper
    {
        private FamilyMappingInfo _fmInfo;

        public FamilyMapper(FamilyMappingInfo fmInfo)
        {
            _fmInfo = fmInfo;
        }

        public bool CheckIfDriversAreCompatible(DdInfo oldDriverInfo, DdInfo newDriverInfo)
        {
            // Identical GTIN and firmware count as compatible even when neither pair appears in
            // the family table.
            if (oldDriverInfo.Gtin == newDriverInfo.Gtin && oldDriverInfo.FwVersion == newDriverInfo.FwVersion)
            {
                return true;
            }

            var oldDriverFamilyInfo = _fmInfo.DriverFamilyInfos.FirstOrDefault(i =>
                i.Gtin == oldDriverInfo.Gtin && i.FW == oldDriverInfo.FwVersion);
            var newDriverFamilyInfo = _fmInfo.DriverFamilyInfos.FirstOrDefault(i =>
                i.Gtin == newDriverInfo.Gtin && i.FW == newDriverInfo.FwVersion);

            if (oldDriverFamilyInfo == null || newDriverFamilyInfo == null)
                return false;//cannot look up what we have in storage
            
            // Same family with an equal or higher generation passes: old generation 2 against new
            // 3 returns true, against new 1 returns false. Only the first table entry matching
            // each GTIN/firmware pair is used.
            if (oldDriverFamilyInfo.Family == newDriverFamilyInfo.Family && oldDriverFamilyInfo.Generation <= newDriverFamilyInfo.Generation)
            {
                return true;
            }

            return false;
        }
    }
}
