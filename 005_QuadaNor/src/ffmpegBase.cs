/*
 * An abstract base for running an external process out of a folder named ffmpeg next to the
 * program, exposing its logs, progress and outcome as properties. Each public setter raises
 * PropertyChanged only when the value really changes, so bound listeners see each change once.
 * Subclasses supply the three Execute overloads; they are expected to fill the log builders, the
 * timing fields and the step counters while the process runs. Abort can be called at any time and
 * only sets a flag and asks the running process to quit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace QuadaNor
{
    public abstract class ffmpegBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Folder name joined to the assembly's directory in the constructor.
        /// </summary>
        private const string dir = "ffmpeg";

        protected string path;

        //member variables
        internal ProcessStartInfo StartInfo;
        /// <summary>
        /// Set by subclasses; stays null until a run starts, which Abort checks before touching it.
        /// </summary>
        internal Process process;
        /// <summary>
        /// Standard output and error text collect here; the plain log and err strings are read only
        /// when a builder has been set to null.
        /// </summary>
        protected StringBuilder sbLog = new StringBuilder();
        protected StringBuilder sbErr = new StringBuilder();
        protected string log;
        protected string err;
        protected bool isAbortCalled;

        protected TimeSpan duration;
        protected static TimeSpan TimeSpanZero = TimeSpan.Zero;
        // Fortschritt in Prozent
        protected int progress;
        protected int exitCode;
        protected Exception exception;

        // events
        public event PropertyChangedEventHandler PropertyChanged;

        public const string FINISHED = "Finished";
        public const string PROGRESS = "Progress";

        protected bool finished;
        protected TimeSpan done;

        // der Wert des Eigenschaftsnamens wird automatisch vom Compiler übergeben, wenn dieser im Setter aufgerufen wird
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no subscribers the event is null, so nothing is raised.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ffmpegBase()
        {
			// The tools folder is resolved relative to the running assembly, not the working
			// directory: with the assembly in App\bin, path becomes App\bin\ffmpeg.
			string thisPath = Assembly.GetExecutingAssembly().Location;
            path = Path.Combine(Path.GetDirectoryName(thisPath), dir);
        }

        public string Log
        {
            get
            {
                if (sbLog != null)
                    return sbLog.ToString();
                return log;
            }
        }

        public string ErrorLog
        {
            get
            {
                if (sbErr != null)
                    return sbErr.ToString();
                return err;
            }
        }

        public bool IsAbortCalled
        {
            get
            {
                return isAbortCalled;
            }
        }

        /// <summary>
        /// Raises its change with the FINISHED constant, which equals the property name, so
        /// listeners can compare against the public constants.
        /// </summary>
        public bool Finished
        {
            get { return finished; }
            protected set 
            {
                if(value != finished)
                {
                    finished = value;
                    NotifyPropertyChanged(FINISHED);
                }
            }
        }

        public TimeSpan Done
        {
            get { return done; }
            protected set
            {
                if (value != done)
                {
                    done = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public TimeSpan Duration
        {
            get { return duration; }
            set
            {
                if (value != duration)
                { 
                    duration = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Percent value; like Finished, it reports its change under the PROGRESS constant rather
        /// than the caller name.
        /// </summary>
        public int Progress
        {
            get { return progress; }
            set
            {
                if (value != progress)
                {
                    progress = value;
                    NotifyPropertyChanged(PROGRESS);
                }
            }
        }


        // Rückgabe des Prozesses
        public int ExitCode 
        {
            get { return exitCode; }
            set
            {
                if (value != exitCode)
                {
                    exitCode = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The comparison is by reference, so assigning the same exception object again raises no
        /// event.
        /// </summary>
        public Exception Exception
        {
            get { return exception; }
            set
            {
                if (value != exception)
                {
                    exception = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int numberOfSteps; // Anzahl der Schritte wird gesetzt beim ausführen der Prozedur
        public int NumberOfSteps
        {
            get { return numberOfSteps; }
            set
            {
                if(value!=numberOfSteps)
                {
                    numberOfSteps = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int doneOfSteps; // zeigt die Anzahl der Schritte an die bereits ausgeführt wurden
        public int DoneOfSteps
        {
            get { return doneOfSteps; }
            set
            {
                if(value!=doneOfSteps)
                {
                    doneOfSteps = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ffmpeg_step and ffmpeg_steps are passed as they stand; CurrentStep compares with != and
        /// notifies on each new step.
        /// </summary>
        private ffmpeg_step currentStep;
        public ffmpeg_step CurrentStep
        {
            get { return currentStep; }
            set
            {
                if(value != currentStep)
                {
                    currentStep = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Three entry points: a raw argument string, a single step, or a step sequence.
        /// </summary>
        public abstract void Execute( string param );

        public abstract void Execute( ffmpeg_step step );

        public abstract void Execute( ffmpeg_steps steps );

        public void Abort()
        {
            // The flag is set before the process check, so a subclass can see the abort request
            // even when no process is running yet.
            isAbortCalled = true;
            try
            {
                // Skips the quit request when no run has started or the process has already ended.
                if (process != null)
                    if (!process.HasExited)
                    {
                        // Sends 'q' on standard input; this needs redirected input, and any
                        // exception from a closed or unredirected stream is swallowed by the catch
                        // below.
                        process.StandardInput.WriteLine('q');
                        process.StandardInput.Flush();
                    }
            }
            catch { } // make sure the exception is catched
        }
    }
}
