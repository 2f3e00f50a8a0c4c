/*
 * Gives the categories through a StoreCache that rereads them when CategoryDatabase.Version has
 * moved or the copy is a minute old.
 */
using Shared.Storage.Caching;

namespace Shared.Storage.Categories
{
    public class CategoryCache
    {
        private readonly StoreCache<Category> _cache;

        public CategoryCache(CategoryDatabase categoryDatabase)
        {
            _cache = new StoreCache<Category>(categoryDatabase.GetCategoriesAsync, () => categoryDatabase.Version);
        }

        public Category[] Categories => _cache.Values;
    }
}
