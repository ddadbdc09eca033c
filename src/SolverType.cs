/*
 * Enumerates solver kinds; the shown enum has one member, PHAVER.
 */
namespace Modest.Executables.Prohver
{
    public enum SolverType
    {
        PHAVER
    };
}
