/*
 * Checks how GlobalAppSettings merges its sources: a later added source overrides an earlier one
 * for the same key, while the default source only supplies keys that no other source has. A
 * missing settings file is allowed.
 */
using System;
using System.IO;
using Oblatix.ManicTime.Shared;
using Xunit;

namespace ManicTimeServer.Tests.Start
{
    public class GlobalAppSettingsTests
    {
        [Fact]
        public void ALaterSourceWinsAndTheDefaultSourceFillsOnlyMissingKeys()
        {
            // A unique temp name keeps parallel runs from sharing the file.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            File.WriteAllText(file, "{\"activityReport\": {\"enabled\": false}, \"server\": {\"url\": \"http://file\"}}");
            var settings = new GlobalAppSettings();
            settings.AddSource(new MemorySettingsSource(new DynamicSettings().Update("server.url", "http://memory").Update("name", "memory")));
            settings.AddSource(new FileSettingsSource(file));
            // This file does not exist; adding it must not break the snapshot.
            settings.AddSource(new FileSettingsSource(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
            settings.SetDefaultSource(new MemorySettingsSource(new DynamicSettings().Update("activityReport.enabled", "true").Update("groupReport.enabled", "true")));

            var snapshot = settings.GetSnapshot();

            Assert.Equal("http://file", snapshot.Get<string>("server.url"));
            Assert.Equal("memory", snapshot.Get<string>("name"));
            // The file's false wins over the default's true.
            Assert.False(snapshot.Get<bool?>("activityReport.enabled"));
            Assert.True(snapshot.Get<bool?>("groupReport.enabled"));
            Assert.Null(snapshot.Get<string>("absent.key"));
            // A missing array key gives an empty array, not null.
            Assert.Empty(snapshot.GetArray<string>("additionalSettings"));
        }
    }
}
