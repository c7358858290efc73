/*
 * Four view modes, from no icon up to detail icons.
 */
namespace QuadaNor
{
    public enum ViewMode
    {
        NoIcon,
        SmallIcon,
        LargeIcon,
        DetailIcon
    }
}
