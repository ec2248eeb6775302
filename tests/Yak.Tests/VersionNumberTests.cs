/*
 * Checks which strings `VersionNumber` parses, how it normalises and orders them, and how
 * `Platform.Parse` maps OS spellings.
 */
using System.Linq;
using Xunit;

namespace Yak.Tests
{
    public class VersionNumberTests
    {
        [Fact]
        public void Parse_AcceptsSemVerAndFourPart_RejectsOthers()
        {
            // Build metadata after "+" is dropped from the normalised form, while the prerelease
            // label is kept.
            Assert.True(VersionNumber.TryParse("1.2.3-beta+abc", out VersionNumber semver));
            Assert.Equal("beta", semver.Prerelease);
            Assert.Equal("1.2.3-beta", semver.ToNormalisedString());
            Assert.True(VersionNumber.TryParse("1.2.3.0", out VersionNumber four));
            Assert.Equal("1.2.3", four.ToNormalisedString());
            // Two parts are too few, and a leading zero such as "01" is rejected.
            Assert.False(VersionNumber.TryParse("1.2", out VersionNumber _));
            Assert.False(VersionNumber.TryParse("01.2.3.4", out VersionNumber _));
        }

        [Fact]
        public void Order_PrereleaseBeforeRelease_RevisionAfter()
        {
            // The inputs mix a prerelease, a fourth part and a two-digit part, so the expected
            // order checks all three rules.
            var numbers = new[] { "1.0.8.1", "1.0.8", "1.0.8-beta", "1.0.10", "1.0.7.9" };
            var sorted = numbers.Select(n => (VersionNumber)n).OrderBy(v => v).Select(v => v.ToString());
            // A prerelease sorts before its release, a fourth part after it, and 10 above 8 as a
            // number.
            Assert.Equal(new[] { "1.0.7.9", "1.0.8-beta", "1.0.8", "1.0.8.1", "1.0.10" }, sorted);
            // A trailing ".0" fourth part compares equal to the three-part form.
            Assert.Equal((VersionNumber)"1.0.8", (VersionNumber)"1.0.8.0");
        }

        [Fact]
        public void Platform_ParsesKnownSpellings()
        {
            // Spellings are matched ignoring case; "any" and null both map to `Other`.
            Assert.Equal(Platform.OS.Windows, Platform.Parse("Win"));
            Assert.Equal(Platform.OS.Mac, Platform.Parse("osx"));
            Assert.Equal(Platform.OS.Linux, Platform.Parse("linux"));
            Assert.Equal(Platform.OS.Other, Platform.Parse("any"));
            Assert.Equal(Platform.OS.Other, Platform.Parse(null));
        }
    }
}
