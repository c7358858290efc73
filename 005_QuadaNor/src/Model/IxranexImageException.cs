using System;

namespace QuadaNor.Model
{
    /// <summary>
    /// Thrown when an image cannot be uploaded because its display or original bitmap is missing.
    /// </summary>
    public class IxranexImageException : Exception
    {
        public IxranexImageException() : base("The image data to upload is missing.")
        {
        }
    }
}
