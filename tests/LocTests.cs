/*
 * Checks the fallback paths of Loc: with no translation loaded, T returns the inline English with
 * its placeholders filled. A name lookup reduces the name to its letters and digits, so "Mk-2
 * Tank" and "Mk2Tank" reach the same tag.
 */
using ReforgedRedux;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReforgedRedux.Tests
{
    public class LocTests
    {
        // No loaded translation, so the inline English comes back with its placeholders filled.
        [Fact]
        public void MissingTagFallsBackToEnglish()
        {
            Assert.Equal("Picked #FF8000", Loc.T("#RDX_TestPicked", "Picked #<<1>>", "FF8000"));
            Assert.Equal("Mk-1 Pod", Loc.N("Mk-1 Pod"));
        }

        [Fact]
        public void NameTagKeepsOnlyLettersAndDigits()
        {
            // Writes straight into the shared Localizer.Tags table and never removes the entry, so
            // any test run later in this process can still see it.
            KSP.Localization.Localizer.Tags["#RDX_N_Mk2Tank"] = "Mk2-Tank (fr)";
            Assert.Equal("Mk2-Tank (fr)", Loc.N("Mk-2 Tank"));
            Assert.Equal("Mk2-Tank (fr)", Loc.N("Mk2Tank"));
        }
    }
}
