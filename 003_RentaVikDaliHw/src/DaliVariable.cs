/*
 * Holds a named variable with a numeric Value, a Size that defaults to 1 and an optional byte
 * list. LoadListByte grows ListData as needed: writing offset 5 into a 2-byte list resizes it to 6
 * bytes, keeps the existing bytes and zero-fills the new ones. ToString shows the name, value and
 * size but not the list.
 */
using System;

namespace RentaVik.DaliHw
{
    public class DaliVariable
    {
        public string Name;
        public uint Value;
        public int Size;
        public byte[] ListData;

        public DaliVariable(string name)
        {
            Name = name;
            Size = 1;
        }
        
        public DaliVariable(string name, uint value)
        {
            Name = name;
            Value = value;
            Size = 1;
        }

        public DaliVariable(string name, byte[] data, int size)
        {
            Name = name;
            ListData = data;
            Size = size;
        }

        public DaliVariable(string name, uint value, int size)
        {
            Name = name;
            Value = value;
            Size = size;
        }

        public void LoadListData(byte[] newData)
        {
            ListData = newData;
        }

        public void LoadListByte(int offset, byte data)
        {
            if (ListData == null)
                ListData = new byte[offset + 1];

            if (ListData.Length < (offset + 1))
                Array.Resize(ref ListData, offset + 1);

            ListData[offset] = data;
        }

        public override string ToString()
        {
            return Name + " = " + Value.ToString() + " (" + Size.ToString() + ")";
        }

    }
}
