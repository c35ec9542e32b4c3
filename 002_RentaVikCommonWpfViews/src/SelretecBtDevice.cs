/*
 * SelretecBtDevice wraps a ProgrammingInterfaceBase for display. It exposes the interface's ID and
 * a label made of the name, formatted ID and version. Without an interface, both return an empty
 * string.
 */
using RentaVik.ProgrammingCommon;

namespace RentaVik.CommonWpf.Views
{
    public class SelretecBtDevice
    {
        public SelretecBtDevice(ProgrammingInterfaceBase programmingInterface)
        {
            this.ProgrammingInterface = programmingInterface;
        }

        public ProgrammingInterfaceBase ProgrammingInterface { get; set; }

        public string Id
        {
            get
            {
                // A missing interface gives an empty id instead of a null dereference.
                if (ProgrammingInterface == null)
                    return string.Empty;
                return ProgrammingInterface.ID;
            }
        }

        public override string ToString()
        {
            if (ProgrammingInterface == null)
                return string.Empty;
            return $"{ProgrammingInterface.Name} {ProgrammingInterface.FormattedID} {ProgrammingInterface.Version}";
        }
    }
}
