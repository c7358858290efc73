/*
 * Enumerations giving where an image comes from and which loading stage it has reached.
 */
namespace QuadaNor.Model
{
    public enum IxranexImageSource
    {
        Url=0,
        File,
        Bitmap,
        Resource,
    }

    public enum IxranexImageState
    {
        None = 0,
        NotLoaded,
        Loading,
        LoadError,
        Loaded,
        LoadError2,
    }
}
