/*
 * Tests how adapters are listed, how the adapter pick is kept, and how a local address is found
 * for a device against the fixed adapters of the test namespace. Dispose resets the pick to
 * automatic, so no test inherits another test's choice.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace VelraZo.Tests
{
    /// <summary>
    /// build-and-test.sh runs the tests in a network namespace of their own whose only adapters are
    /// loopback and the veth pair velrazo0 (10.77.0.1/24) and velrazo1 (10.77.1.1/24, with
    /// 10.77.1.2 to 10.77.1.4 for the device stand-in).
    /// </summary>
    [Collection("Network")]
    public class LanTests : IDisposable
    {
        private static readonly string Preference = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "velrazo-adapter.txt");

        public void Dispose()
        {
            Lan.Select("");
        }

        [Fact]
        public void ListsAdaptersAndKeepsThePick()
        {
            // Choices is private, so it is invoked by reflection, and each entry's ToString gives
            // its label.
            var choices = ((IEnumerable)typeof(Lan).GetMethod("Choices", System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic).Invoke(null, null)).Cast<object>().Select(item => item.ToString()).ToList();
            Assert.Equal("自动 · 所有网卡 / Auto", choices[0]);
            // Adapter order is not fixed, so the labels after the Auto entry are compared after an
            // ordinal sort.
            Assert.Equal(new[] { "velrazo0 (10.77.0.1)", "velrazo1 (10.77.1.1)", "velrazo1 (10.77.1.2)", "velrazo1 (10.77.1.3)",
                "velrazo1 (10.77.1.4)" },
                choices.Skip(1).OrderBy(label => label, StringComparer.Ordinal));
            Lan.Select("10.77.1.1");
            Assert.Equal("10.77.1.1", Lan.Selected);
            Assert.Equal("10.77.1.1", File.ReadAllText(Preference));
        }

        [Fact]
        public void FindLocalMatchesTheSubnetOfThePick()
        {
            Assert.Equal("10.77.0.1", Lan.FindLocal("10.77.0.1", "10.77.1.20"));
            Assert.Equal("10.77.1.1", Lan.FindLocal("192.168.9.9", "10.77.1.20"));
            Assert.Null(Lan.FindLocal("192.168.9.9", "10.78.0.5"));
            Lan.Select("10.77.0.1");
            Assert.Null(Lan.FindLocal("10.77.1.1", "10.77.1.20"));
            Assert.Equal("10.77.0.1", Lan.FindLocal("10.77.1.1", "10.77.0.20"));
            Assert.Null(Lan.FindLocal("10.77.0.1", "not an address"));
        }
    }
}
