using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Game
{
    /// <summary>
    /// Lock-guarded pool of 1400-byte buffers. It preallocates 256 and keeps at most 1024.
    /// </summary>
    public class NetBufferPool
    {
        private const int InitialSize = 256;
        private const int MaxChunks = 1024;
  
        
        private Stack<byte[]> chunks = new Stack<byte[]> (MaxChunks);

        private Object LockObject = new Object();

        public NetBufferPool()
        {
            for (int i = 0; i < InitialSize; ++i)
            {
                // Every buffer has the same fixed size, so callers may rely on length 1400.
                chunks.Push (new byte[1400]);
            }
        }
        //Gets a fixed sized chunk from the byte pool.  If there are no chunks left, this will allocate a new one.
        public byte[] Take()
        {
            lock (LockObject)
            {
                if (chunks.Count > 0)
                    return chunks.Pop();
                else
                    return new byte[1400];
                
            }

        }


        //Returns a chunk to the pool.  Only release chunks gotten from this pool!!!  The pool itself does not check this.
        public void Put(byte[] buffer)
        {
            lock (LockObject)
            {
                    // Buffers returned beyond MaxChunks are dropped for the GC to collect.
                    if (chunks.Count < MaxChunks)
                        chunks.Push(buffer);
            }
        }
    }
}
