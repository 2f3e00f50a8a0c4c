using System;
using ManicTime.Storage;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseVersioning
{
    /// <summary>
    /// Records that a database reached a version; the details are free text.
    /// </summary>
    public delegate DatabaseVersionRow SetDatabaseVersion(IDatabaseQueryable queryable, string databaseName, Version version, string details = null, RandomSequence currentTimestamp = null);
}
