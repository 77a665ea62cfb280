/*
 * A flag that is set while a file of the given name exists in the given folder, relative to the
 * working directory. Start reads the present state, reporting a flag that is already set, and then
 * watches the folder, raising onChanged on each change. Failures go to onException.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        public bool isSet { get; private set; }

        private readonly string folder;
        private readonly string name;
        private readonly object flagLock = new object();
        private FileSystemWatcher watcher;
        private bool disposed;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        public void Start()
        {
            try
            {
                check();
                Directory.CreateDirectory(folder);
                watcher = new FileSystemWatcher(folder, name);
                watcher.Created += (s, e) => check();
                watcher.Deleted += (s, e) => check();
                watcher.Renamed += (s, e) => check();
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                onException?.Invoke(nameof(SOLNOTECFileFlag), e);
            }
        }

        private void check()
        {
            bool now = File.Exists(Path.Combine(folder, name));
            lock (flagLock)
            {
                if (disposed || now == isSet) { return; }
                isSet = now;
            }
            onChanged?.Invoke(now);
        }

        public void Dispose()
        {
            lock (flagLock) { disposed = true; }
            watcher?.Dispose();
        }
    }
}
