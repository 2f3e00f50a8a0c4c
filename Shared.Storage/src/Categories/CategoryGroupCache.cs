/*
 * Gives the category groups through a StoreCache; the shared CategoryDatabase.Version also rises
 * on category saves, so those trigger a reread too, as does a minute's age.
 */
using Shared.Storage.Caching;

namespace Shared.Storage.Categories
{
    public class CategoryGroupCache
    {
        private readonly StoreCache<CategoryGroup> _cache;

        public CategoryGroupCache(CategoryDatabase categoryDatabase)
        {
            _cache = new StoreCache<CategoryGroup>(categoryDatabase.GetCategoryGroupsAsync, () => categoryDatabase.Version);
        }

        public CategoryGroup[] CategoryGroups => _cache.Values;
    }
}
