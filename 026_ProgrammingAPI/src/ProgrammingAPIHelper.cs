namespace ProgrammingAPI
{
}
