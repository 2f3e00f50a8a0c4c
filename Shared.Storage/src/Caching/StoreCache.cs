using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Caching
{
    /// <summary>
    /// All values of a store, read on first use and again when the store saved something since,
    /// or when the copy is a minute old, so values written by others show up too.
    /// </summary>
    public class StoreCache<T>
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);

        private readonly Func<CancellationToken, Task<T[]>> _load;
        private readonly Func<int> _getStoreVersion;
        private readonly object _syncRoot = new object();
        private T[] _values;
        private int _loadedVersion;
        private Stopwatch _age;

        public StoreCache(Func<CancellationToken, Task<T[]>> load, Func<int> getStoreVersion)
        {
            _load = load;
            _getStoreVersion = getStoreVersion;
        }

        public T[] Values
        {
            get
            {
                lock (_syncRoot)
                {
                    var version = _getStoreVersion();
                    if (_values == null || version != _loadedVersion || _age.Elapsed > MaxAge)
                    {
                        _values = _load(CancellationToken.None).GetAwaiter().GetResult();
                        _loadedVersion = version;
                        _age = Stopwatch.StartNew();
                    }
                    return _values;
                }
            }
        }
    }
}
