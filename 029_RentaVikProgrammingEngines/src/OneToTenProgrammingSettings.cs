/*
 * Collects the programming options for one luminaire into a single object, taking the values from
 * a ProgrammingTaskOption. The parameterless constructor leaves every field at its default, for
 * callers that set the fields themselves. DisableFamilyProgramming and NoFamilyProgramming are
 * both copied from the same FamilyProgrammingDisabled flag.
 */
using System;
using System.Globalization;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingEngines
{
    class OneToTenProgrammingSettings
    {
        public LuminaireDescriptionData Luminaire;
        public bool DisableFamilyProgramming;
        public bool SingleProgramming;
        public bool VerifyData;
        public bool UnlockEcg;
        public uint UnlockKey;
        public bool NoFamilyProgramming;
        public IFamilyProgramming FamilyProgrammingEngine;
        public ProgrammingInterfaceBase ProgrammingInterface;

        public OneToTenProgrammingSettings() { }

        public OneToTenProgrammingSettings(LuminaireDescriptionData luminaire, ProgrammingTaskOption options)
        {
            Luminaire = luminaire;
            DisableFamilyProgramming = options.FamilyProgrammingDisabled;
            SingleProgramming = options.SingleProgramming;
            VerifyData = options.VerifyProgramming;
            ProgrammingInterface = options.SelectedPI;
            UnlockEcg = options.UnlockEcg;
            FamilyProgrammingEngine = options.FamilyProgrammingEngine;
            NoFamilyProgramming = options.FamilyProgrammingDisabled;

            // The key is read as bare hexadecimal, so "1A2B" gives 0x1A2B. A "0x" prefix, a null
            // value or bad text makes TryParse fail, and UnlockKey then stays 0.
            if (UInt32.TryParse(options.UnlockKey, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint parsedKeyValue))
            {
                UnlockKey = parsedKeyValue;
            }
        }
    }
}
