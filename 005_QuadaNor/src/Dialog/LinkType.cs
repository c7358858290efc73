/*
 * Two link kinds: Url is 0 and Manual is 1.
 */
namespace QuadaNor.Dialog
{
    public enum LinkType
    {
        Url = 0,
        Manual
    }
}
