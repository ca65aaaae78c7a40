using System.IO;
using ReforgedRedux.Example;
using Xunit;

namespace ReforgedRedux.Tests
{
    public class HostTests
    {
        // The README's start: the sample script opens the painter, arms red and paints the hovered tank only.
        [Fact]
        public void SampleScriptPaintsTheHoveredTank()
        {
            TestRoot.Start();
            foreach (string line in File.ReadAllLines(Path.Combine(TestRoot.Repo(), "example", "sample.txt")))
                if (line.Trim().Length > 0 && !line.StartsWith("#")) Program.Run(line);
            Assert.Contains("TU/Metallic _Metal=1 _Smoothness=1 _MainTex 64x64 centre #CD2323", Host.Describe(Host.Parts[1]));
            Assert.Contains("KSP/Bumped _MainTex 64x64 centre #BF6673", Host.Describe(Host.Parts[2]));
        }
    }
}
