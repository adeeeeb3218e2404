/*
 * Two image kinds: Signature is 0 and Logo is 1.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum ImageType
    {
        Signature = 0,
        Logo = 1
    }
}
