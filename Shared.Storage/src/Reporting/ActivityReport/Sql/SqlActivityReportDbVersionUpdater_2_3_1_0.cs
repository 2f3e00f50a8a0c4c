using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportDbVersionUpdater_2_3_1_0 : ISqlDatabaseVersionUpdater
    {
        private readonly string _keyColumnName;
        private readonly SHA256 _hashAlgorithm;

        public Version Version { get; } = new Version(2, 3, 1, 0);

        public bool ContainsPatch { get; } = true;

        /// <summary>
        /// Tries the CryptoServiceProvider SHA-256 first and falls back to SHA256Managed if
        /// creating it throws; both compute the same standard SHA-256 digest, so stored hashes do
        /// not depend on which one was chosen.
        /// </summary>
        public SqlActivityReportDbVersionUpdater_2_3_1_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
            try
            {
                _hashAlgorithm = new SHA256CryptoServiceProvider();
            }
            catch
            {
                ApplicationLog.WriteInfo("Hash algorithm is not FIPS compliant.");
                _hashAlgorithm = new SHA256Managed();
            }
        }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            // A non-transactional queryable is rejected with ArgumentException before any row is
            // touched.
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");

            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            // ToArray reads every matching row before the first update runs, so the enumeration is
            // finished before the table it reads is changed.
            var commonGroupLists = queryable.EnumerateValues($"select CommonId, Name from Ar_CommonGroupList where {_keyColumnName} <> Name")
                .Select(row => new { CommonId = row[0].AsInt32(), Name = row[1].AsString() })
                .ToArray();

            foreach (var commonGroupList in commonGroupLists)
            {
                // The same four parameters feed both update statements; only the first one uses
                // UpperKey.
                var parameters = new[]
                {
                    DbQueryParameter.Create("KeyHash", CreateKeyHash(commonGroupList.Name)),
                    DbQueryParameter.Create("Key", commonGroupList.Name),
                    DbQueryParameter.Create("UpperKey", ToUpperKey(commonGroupList.Name)),
                    DbQueryParameter.Create("CommonId", commonGroupList.CommonId),
                };

                // Wait blocks until each statement completes, so the two updates for a row run in
                // order before the next row starts.
                queryable.ExecuteNonQueryAsync(
                    $"update Ar_CommonGroupList set KeyHash = @KeyHash, {_keyColumnName} = @Key, UpperKey = @UpperKey where CommonId = @CommonId",
                    parameters,
                    System.Threading.CancellationToken.None).Wait();

                queryable.ExecuteNonQueryAsync(
                    $"update Ar_GroupList set KeyHash = @KeyHash, {_keyColumnName} = @Key where CommonId = @CommonId",
                    parameters,
                    System.Threading.CancellationToken.None).Wait();
            }
        }

        /// <summary>
        /// The key is cut with Left(400) and upper-cased, while the hash is taken over the full
        /// upper-cased key.
        /// </summary>
        private static string ToUpperKey(string value)
        {
            return value.Left(400).ToUpperInvariant();
        }

        /// <summary>
        /// Hashes the upper-cased key, so keys that differ only in case get the same hash: 'Work'
        /// and 'WORK' both hash the UTF-8 bytes of 'WORK'; a null key throws.
        /// </summary>
        private string CreateKeyHash(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            return GetHashAsBase32String(key.ToUpperInvariant());
        }

        private byte[] GetHash(byte[] value)
        {
            return _hashAlgorithm.ComputeHash(value);
        }

        private byte[] GetHash(string value)
        {
            return GetHash(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// The SHA-256 digest of the UTF-8 bytes is turned into text with Base32.Encode.
        /// </summary>
        private string GetHashAsBase32String(string value)
        {
            return Base32.Encode(GetHash(value));
        }
    }
}
