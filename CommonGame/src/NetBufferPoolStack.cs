/*
 * Keeps a lock-guarded stack of byte buffers tied to a shared NetBufferPool. Popping or clearing
 * hands each buffer back to that pool rather than dropping it. Pop returns nothing, so callers
 * read the top buffer with Peek before releasing it with Pop.
 */
using System;
using System.Collections.Generic;

namespace Common.Game
{
    public class NetBufferPoolStack
    {
        private NetBufferPool bufferPool;
        public int Count { get { return chunks.Count; } }
        private Stack<byte[]> chunks = new Stack<byte[]> (128);

        private Object LockObject = new Object();

        public NetBufferPoolStack (NetBufferPool pool)
        {
            bufferPool = pool;
        }

        public void Push (byte[] buffer)
        {
            lock (LockObject)
            {
                chunks.Push (buffer);
            }
        }

        public byte[] Peek()
        {
            lock (LockObject)
            {
                return chunks.Peek();
            }
        }

        public void Pop()
        {
            lock (LockObject)
            {
                bufferPool.Put (chunks.Pop());
            }
        }

        public void Clear()
        {
            lock (LockObject)
            {
                while (chunks.Count > 0)
                {
                    bufferPool.Put (chunks.Pop());
                }
            }
        }
    }
}
