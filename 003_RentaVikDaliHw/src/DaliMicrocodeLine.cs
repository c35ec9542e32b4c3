/*
 * Holds a named microcode step made of an opcode string and zero, one or two uint parameters,
 * depending on the constructor used. With no parameters, Parameter stays null and ToString ends
 * with an empty field after the last comma.
 */
namespace RentaVik.DaliHw
{
    internal class DaliMicrocodeLine
    {
        public string Name;
        public string OpCode;
        public uint[] Parameter;

        public DaliMicrocodeLine(string name, string opCode)
        {
            Name = name;
            OpCode = opCode;
        }

        public DaliMicrocodeLine(string name, string opCode, uint parameter)
        {
            Parameter = new uint[1];
            Name = name;
            OpCode = opCode;
            Parameter[0] = parameter;
        }

        public DaliMicrocodeLine(string name, string opCode, uint parameter, uint parameter2)
        {
            Parameter = new uint[2];
            Name = name;
            OpCode = opCode;
            Parameter[0] = parameter;
            Parameter[1] = parameter2;
        }

        public override string ToString()
        {
            return Name + ", " + OpCode + ", " + (Parameter == null ? "" : string.Join(", ", Parameter));
        }

    }
}
