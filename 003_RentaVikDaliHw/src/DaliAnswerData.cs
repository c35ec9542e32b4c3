/*
 * Holds one DALI reply: the raw type byte cast to DaliAnswerType and the answer byte. ToString
 * prints them as "Type, Answer".
 */
using System;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;

namespace RentaVik.DaliHw
{
    public class DaliAnswerData
    {
        public DaliAnswerType Type;
        public byte Answer;

        public DaliAnswerData(byte type, byte answer)
        {
            Type = (DaliAnswerType)type;
            Answer = answer;
        }

        public override string ToString()
        {
            return Type.ToString() + ", " + Answer.ToString();
        }

    }

}
