/*
 * Empty class inside the OBDEREN.Testbench namespace; it holds no members.
 */
namespace OBDEREN.Testbench
{
    class NamespaceDoc
    {
    }
}
