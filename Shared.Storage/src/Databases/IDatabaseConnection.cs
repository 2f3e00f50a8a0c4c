/*
 * A queryable connection that Dispose hands back to its source.
 */
using System;

namespace Shared.Storage.Databases
{
    public interface IDatabaseConnection : IDatabaseQueryable, IDisposable
    {
    }
}
