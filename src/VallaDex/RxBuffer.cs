using System.Collections.Generic;

namespace VallaDex
{
    /// <summary>
    /// Queue of byte arrays, one per BLE notification. AddBuffer is called on the notification
    /// thread and GetBuffer and ClearBuffer on the bridge thread, so every call takes the lock.
    /// </summary>
    public class RxBuffer
    {
        private Queue<byte[]> _bufferQueue = new Queue<byte[]>();
        private object _bufferLock = new object();

        public void AddBuffer(byte[] buffer)
        {
            lock (_bufferLock)
            {
                _bufferQueue.Enqueue(buffer);
            }
        }

        /// <summary>
        /// Takes the oldest array queued, or returns null when none is left.
        /// </summary>
        public byte[] GetBuffer()
        {
            lock (_bufferLock)
            {
                return (_bufferQueue.Count > 0) ? _bufferQueue.Dequeue() : null;
            }
        }

        public void ClearBuffer()
        {
            lock (_bufferLock)
            {
                _bufferQueue.Clear();
            }
        }
    }
}
