/*
 * Two provider choices: Jet is 0 and Ace is 1.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum ProviderType
    {
        Jet = 0,
        Ace = 1
    }
}
