// Stand-in of the game's type Vintagestory.Common.FastRWLock: the engine's reader-writer lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.Common
{
    /// <summary>
    /// Passes each call straight to a ReaderWriterLockSlim that allows recursion.
    /// </summary>
    public class FastRWLock
    {
        readonly System.Threading.ReaderWriterLockSlim rw = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);
        public void AcquireReadLock() => rw.EnterReadLock();
        public void ReleaseReadLock() => rw.ExitReadLock();
        public void AcquireWriteLock() => rw.EnterWriteLock();
        public void ReleaseWriteLock() => rw.ExitWriteLock();
    }
}
