/*
 * Holds a database name and the minimum and maximum connection pool sizes, set once in the
 * constructor and read through properties.
 */
namespace Ion.Storage
{
    public class Database
    {
        private readonly string mName;
        private readonly uint mMinPoolSize;
        private readonly uint mMaxPoolSize;

        public string Name
        {
            get { return mName; }
        }

        public uint minPoolSize
        {
            get { return mMinPoolSize; }
        }

        public uint maxPoolSize
        {
            get { return mMaxPoolSize; }
        }

        public Database(string sName, uint minPoolSize, uint maxPoolSize)
        {
            mName = sName;
            mMinPoolSize = minPoolSize;
            mMaxPoolSize = maxPoolSize;
        }
    }
}
