using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;
using System;
using RentaVik.MemoryBanks;

namespace RentaVik.ProgrammingEngines {
    /// <summary>
    /// Carries the missing permission bits as computed by ArePermissionEnough.
    /// </summary>
    internal class PeExceptionInsufficientPermissions : Exception {
        public uint MissingPermissions;

        public PeExceptionInsufficientPermissions(string message) : base(message) {
        }

        public PeExceptionInsufficientPermissions(string message, uint missingPermissions) : base(message) {
            MissingPermissions = missingPermissions;
        }
    }

    /// <summary>
    /// This class contains a set of methods useful during wireless programming.
    /// </summary>
    internal static class ProgrammingEnginesUtils {
        public enum PermissionCheckResult {
            Enough,
            NotEnough,
            NothingToProgram
        }

        /// <summary>
        /// This method determines if the user is allowed to program the ecg properties requested.
        /// Service Board can write everything on every ECG. 
        /// Service Password is needed to Hide an ECG, Lock if and Unlock it.
        /// User can write some properties and unlock the ECG.
        /// </summary>
        /// <param name="ecgData">The set og properties to be programmed on ECG.</param>
        /// <param name="UserRole">The user role.</param>
        /// <param name="pwdMemoryBank">The list of Master/Service permissions read from ecg.</param>
        /// <param name="MissingPermissions"> If the permissions are not enough, the missing bits are reported.</param>
        internal static PermissionCheckResult ArePermissionEnough(EcgDescriptionData ecgData, ProgrammingRoleEnum UserRole,
                IMasterServicePassword pwdMemoryBank, out uint MissingPermissions) {

            uint Needed = ecgData.RequiredProgrammingPermissionsMask();
            uint Available;

            switch (UserRole) {
                case ProgrammingRoleEnum.Service:
                    // Service role gets every bit, so it never lacks a permission.
                    Available = UInt32.MaxValue;
                    break;
                case ProgrammingRoleEnum.Master:
                    // Master role gets the service and user permission bits read from the driver.
                    Available = pwdMemoryBank.ServicePermissions;
                    Available |= pwdMemoryBank.UserPermissions;
                    break;
                case ProgrammingRoleEnum.User:
                    Available = pwdMemoryBank.UserPermissions;
                    break;
                // None and any unknown role are rejected with an exception rather than a result.
                case ProgrammingRoleEnum.None:
                default:
                    throw new Exception("Impossible error");
            }

            uint Common = Needed & Available;
            if (Common != Needed) {
                // Needed bits not granted; for example Needed 0b0110 and Available 0b0011 give
                // Common 0b0010 and Missing 0b0100.
                MissingPermissions = (~Common) & Needed;

                // Not one needed bit is granted, so nothing requested can be written; if Needed is
                // 0 the method returns Enough.
                if (Common == 0) {
                    return PermissionCheckResult.NothingToProgram;
                }

                return PermissionCheckResult.NotEnough;
            }

            MissingPermissions = 0;
            return PermissionCheckResult.Enough;
        }
    }
}
