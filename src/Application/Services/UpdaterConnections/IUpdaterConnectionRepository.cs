/*
 * Declares a disposable store of UpdateReaderConnection objects keyed by integer updater id, with
 * add, remove, lookup and a read-only listing of all entries.
 */
using System;
using System.Collections.Generic;

namespace Ixdalin.OSSSO.Application.Services.UpdaterConnections
{
    public interface IUpdaterConnectionRepository : IDisposable
    {
        void Add(int updaterId, UpdateReaderConnection connection);
        bool Remove(int updaterId, out UpdateReaderConnection connection);
        /// <summary>
        /// Follows the Try pattern: the bool reports whether a connection was found and handed back
        /// through the out parameter.
        /// </summary>
        bool TryGetConnection(int updaterId, out UpdateReaderConnection connection);
        IReadOnlyList<UpdateReaderConnection> GetAll();
    }
}
