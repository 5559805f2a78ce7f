using System;
using System.Security;
using Microsoft.Win32;
using Xunit;

namespace TordaRex.Tests
{
    public class UninstallRegistryTests
    {
        // All registry cases in one test: they share the one per-user key.
        [Fact]
        public void EntryIsRegisteredAsDescribedKeptForOtherInstallationsAndNeverDowngraded()
        {
            var store = new WindowsUserUninstallRegistry();
            // Cleared before and after so leftovers never reach the assertions; false means a
            // missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(UserUninstallRegistration.Key, false);
            try
            {
                using (var root = new TestRoot())
                using (var other = new TestRoot())
                {
                    var version = new Version(1, 3, 0);
                    UserUninstallRegistry.Register(root.Path, version, store);
                    var expected = UserUninstallRegistration.Values(root.Path, version);
                    using (var key = Registry.CurrentUser.OpenSubKey(UserUninstallRegistration.Key))
                    {
                        // Equal counts mean no value beyond the described ones was written.
                        Assert.Equal(expected.Count, key.ValueCount);
                        foreach (var value in expected) Assert.Equal(value.Value, key.GetValue(value.Key));
                    }

                    // Removing for another root returns false and leaves the entry in place.
                    Assert.False(UserUninstallRegistry.Remove(other.Path, store));
                    Assert.Equal(root.Path, store.Read()["IXDALIXRoot"]);
                    // A lower version is refused, and DisplayVersion stays 1.3.0.
                    Assert.Throws<SecurityException>(() => UserUninstallRegistry.Register(root.Path, new Version(1, 2, 0), store));
                    Assert.Equal("1.3.0", store.Read()["DisplayVersion"]);

                    Assert.True(UserUninstallRegistry.Remove(root.Path, store));
                    Assert.Null(store.Read());
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(UserUninstallRegistration.Key, false); }
        }
    }
}
