/*
 * Holds one value behind a private lock, so each get and each set is atomic across threads; a read
 * followed by a write is not.
 */
namespace AcsCore.MediaStreaming
{
    internal class Synchronized<T>
    {
        private readonly object syncRoot = new object();

        private T valueField;

        public Synchronized()
        {
            this.valueField = default(T);
        }

        public Synchronized(T valueField)
        {
            this.valueField = valueField;
        }

        public T Value
        {
            get
            {
                lock (this.syncRoot) return this.valueField;
            }

            set
            {
                lock (this.syncRoot) this.valueField = value;
            }
        }
    }
}
