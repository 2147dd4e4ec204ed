/*
 * Runs a subclass's DoWork once on a dedicated background thread; Start raises and Stop clears the
 * shared IsRunning flag that DoWork can read.
 */
using System.ComponentModel;
using System.Text;
using log4net;

namespace Workers {
    [LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    internal abstract class ThreadedWorker {
        protected ILog Logger;
        protected bool IsRunning;
        protected System.Threading.Thread WorkerThread;

        static ThreadedWorker() {
            LicenseManager.Validate(typeof(ThreadedWorker));
        }

        protected ThreadedWorker() {
            App.Startup.StartupHelper.Initialize();
            // Logger stays null until SetLogger is called, and Start and RunWork both log through
            // it, so SetLogger must come first.
            Logger = null;

            WorkerThread = new System.Threading.Thread(RunWork);
            WorkerThread.IsBackground = true;
        }

        protected void RunWork() {
            Logger.Debug(string.Format(ResourceStrings.StringTable.GetString(0), Name, IsRunning));
            DoWork();
            Logger.Debug(string.Format(ResourceStrings.StringTable.GetString(0), Name, IsRunning));
        }

        protected abstract void DoWork();

        public virtual void Start() {
            Logger.Debug(string.Format(ResourceStrings.StringTable.GetString(50), Name));
            WorkerThread.Name = Name;
            // Set before the thread starts so DoWork sees true from its first check.
            IsRunning = true;
            // A Thread can be started only once, so a second Start call throws.
            WorkerThread.Start();
        }

        public virtual void Stop() {
            Logger.Debug(string.Format(ResourceStrings.StringTable.GetString(88), Name));
            // Only clears the flag; the thread ends when DoWork returns.
            IsRunning = false;
        }

        public virtual void SetLogger(ILog value) {
            Logger = value;
        }

        public abstract string Name {
            get;
        }

        public System.Threading.ThreadState GetThreadState() {
            return WorkerThread.ThreadState;
        }
    }
}
