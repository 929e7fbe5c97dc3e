/*
 * Holds the live updater connections keyed by updater id. Every read and write of the dictionary
 * happens under the same lock object, so callers on different threads see a consistent set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;

namespace Ixdalin.OSSSO.Application.Services.UpdaterConnections
{
    public class UpdaterConnectionRepository : IUpdaterConnectionRepository, IDisposable
    {
        private readonly Dictionary<int, UpdateReaderConnection> _connections = new Dictionary<int, UpdateReaderConnection>();

        private readonly object _sync = new object();
        
        public void Add(int updaterId, UpdateReaderConnection connection)
        {
            lock (_sync)
            {
                // Dictionary.Add throws on a duplicate updater id and leaves the existing
                // connection in place.
                _connections.Add(updaterId, connection);
            }
        }

        public bool Remove(int updaterId, out UpdateReaderConnection connection)
        {
            lock (_sync)
            {
                // Removing does not dispose the connection; it is handed to the caller, which must
                // dispose it.
                return _connections.Remove(updaterId, out connection);
            }
        }
        
        public bool TryGetConnection(int updaterId, out UpdateReaderConnection connection)
        {
            lock (_sync)
            {
                return _connections.TryGetValue(updaterId, out connection);
            }
        }
        
        public IReadOnlyList<UpdateReaderConnection> GetAll()
        {
            lock (_sync)
            {
                // A copy is returned, so callers can iterate it outside the lock while other
                // threads add or remove connections.
                return _connections.Values.ToList().AsReadOnly();
            }
        }
        
        public void Dispose()
        {
            lock (_sync)
            {
                // Each connection is disposed and the dictionary is then emptied, all while the
                // lock is held.
                foreach (var entry in _connections.Values.ToList())
                {
                    entry.Dispose();
                }

                _connections.Clear();
            }
        }
    }
}
