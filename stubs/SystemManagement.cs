// Stand-in for WMI (System.Management): a device-change event watcher. A Win32_DeviceChangeEvent
// says only that something changed, so the watcher raises one, EventType 2, at each change of the
// device file.
using System;
using System.Collections.Generic;
using System.IO;
using Stubs;

namespace System.Management
{
    public sealed class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public sealed class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public ConnectionOptions Options { get; } = new();

        /// <summary>
        /// There is no WMI service to connect to; the watcher reads the device file itself.
        /// </summary>
        public void Connect()
        {
        }
    }

    public sealed class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly IReadOnlyDictionary<string, object> _properties;

        internal ManagementBaseObject(IReadOnlyDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public sealed class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public sealed class ManagementEventWatcher : IDisposable
    {
        private FileSystemWatcher? _fileWatcher;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
        }

        public event EventArrivedEventHandler? EventArrived;

        /// <summary>
        /// Watches the device file; with no file (or no folder for it) nothing ever changes.
        /// </summary>
        public void Start()
        {
            var path = DeviceFile.FilePath;
            var folder = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(Path.GetFullPath(path));
            if (folder is null || !Directory.Exists(folder))
            {
                return;
            }

            _fileWatcher = new FileSystemWatcher(folder, Path.GetFileName(path));
            _fileWatcher.Changed += OnFileChanged;
            _fileWatcher.Created += OnFileChanged;
            _fileWatcher.Deleted += OnFileChanged;
            _fileWatcher.Renamed += OnFileChanged;
            _fileWatcher.EnableRaisingEvents = true;
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            var deviceChange = new Dictionary<string, object> { ["EventType"] = (ushort)2 };
            EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(deviceChange)));
        }

        public void Stop()
        {
            _fileWatcher?.Dispose();
            _fileWatcher = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
