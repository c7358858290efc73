/*
 * Bindable holder for a marked video frame: the rotated original and edited file names and images,
 * rotation, marking text, border, and the duration, current and start positions. Each setter
 * stores the value and raises PropertyChanged with the property name only when the value differs,
 * so bindings refresh without repeated notifications. The constructor fills the names, images,
 * rotation and marking, while the times and border keep their defaults until set.
 */
using System;
using System.ComponentModel;

namespace QuadaNor
{
    public class VideoMarking : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName would supply the caller's name, but every setter passes its property
        /// name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "") {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private TimeSpan duration;
        public TimeSpan Duration {
            get {
                return duration;
            }
            set {
                // TimeSpan compares by value, so setting the same duration or position raises
                // nothing.
                if (value != duration) {
                    duration = value;
                    NotifyPropertyChanged("Duration");
                }
            }
        }

        private string rotatedOriginalFileName;
        public string RotatedOriginalFileName {
            get {
                return rotatedOriginalFileName;
            }
            set {
                // Strings compare by content with !=, so assigning an equal name raises no event.
                if (value != rotatedOriginalFileName) {
                    rotatedOriginalFileName = value;
                    NotifyPropertyChanged("RotatedOriginalFileName");
                }
            }
        }
        private string rotatedEdittedFileName;
        public string RotatedEdittedFileName {
            get {
                return rotatedEdittedFileName;
            }
            set {
                if (value != rotatedEdittedFileName) {
                    rotatedEdittedFileName = value;
                    NotifyPropertyChanged("RotatedEdittedFileName");
                }
            }
        }
        private TimeSpan videoPos;
        public TimeSpan VideoPos {
            get {
                return videoPos;
            }
            set {
                if (value != videoPos) {
                    videoPos = value;
                    NotifyPropertyChanged("VideoPos");
                }
            }
        }

        private TimeSpan startPos;
        public TimeSpan StartPos {
            get {
                return startPos;
            }
            set {
                if (value != startPos) {
                    startPos = value;
                    NotifyPropertyChanged("StartPos");
                }
            }
        }

        private System.Windows.Media.Imaging.BitmapSource originalImageSource;
        public System.Windows.Media.Imaging.BitmapSource OriginalImageSource {
            get {
                return originalImageSource;
            }
            set {
                // Images and the border compare by reference, so only a different object raises a
                // change.
                if (value != originalImageSource) {
                    originalImageSource = value;
                    NotifyPropertyChanged("OriginalImageSource");
                }
            }
        }
        private System.Windows.Media.Imaging.BitmapSource edittedImageSource;
        public System.Windows.Media.Imaging.BitmapSource EdittedImageSource {
            get {
                return edittedImageSource;
            }
            set {
                if (value != edittedImageSource) {
                    edittedImageSource = value;
                    NotifyPropertyChanged("EdittedImageSource");
                }
            }
        }

        private string marking;
        public string Marking {
            get {
                return marking;
            }
            set {
                if (value != marking) {
                    marking = value;
                    NotifyPropertyChanged("Marking");
                }
            }
        }

        private System.Windows.Controls.Border border;
        public System.Windows.Controls.Border Border {
            get {
                return border;
            }
            set {
                if (value != border) {
                    border = value;
                    NotifyPropertyChanged("Border");
                }
            }
        }
        private int rotate;

        public int Rotate {
            get {
                return rotate;
            }
            set {
                if (value != rotate) {
                    rotate = value;
                    NotifyPropertyChanged("Rotate");
                }
            }
        }

        /// <summary>
        /// PropertyChanged has no subscribers while the object is being built, so these assignments
        /// raise no visible events.
        /// </summary>
        public VideoMarking(string _fileName, string _fileName2, System.Windows.Media.Imaging.BitmapSource _img, System.Windows.Media.Imaging.BitmapSource _img2, int _rotate, string _marks) {
            RotatedOriginalFileName = _fileName;
            OriginalImageSource = _img;
            Rotate = _rotate;

            RotatedEdittedFileName = _fileName2;
            EdittedImageSource = _img2;

            Marking = _marks;
        }
    }
}
