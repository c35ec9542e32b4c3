/*
 * Declares an empty public class with no members or behavior.
 */
namespace ProgrammingCommonWpf
{
    public class ProgrammingCommonWpfPi
    {
    }
}
