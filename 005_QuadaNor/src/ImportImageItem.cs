using System.Collections.ObjectModel;
using System.Windows.Media;

namespace QuadaNor
{
    /// <summary>
    /// One page image offered for import: the file, its picture, and whether it is taken.
    /// </summary>
    public class ImportImageItem
    {
        public string FileName { get; set; }
        public ImageSource ImageData { get; set; }
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// The images ImportDialog shows.
    /// </summary>
    public class ImportImageItems : ObservableCollection<ImportImageItem>
    {
    }
}
