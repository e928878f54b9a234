using System.Collections.Generic;
using Moskito_Library;
using Nucleus_Library;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the device checks and the parameter download rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void VersionsCompareByNumberThenSuffixThenBuild()
        {
            // A suffix a comes before b, and both before the plain version.
            Assert.True(DeviceChecker.MoskitoVersionCompare("1.0.0", "1.0.0b1"));
            Assert.True(DeviceChecker.MoskitoVersionCompare("1.0.0b1", "1.0.0a2"));
            Assert.False(DeviceChecker.MoskitoVersionCompare("1.0.0a2", "1.0.0b1"));
            // Numbers compare as numbers, not as text.
            Assert.True(DeviceChecker.MoskitoVersionCompare("1.10.0", "1.9.0"));
            Assert.False(DeviceChecker.MoskitoVersionCompare("0.5.0", "0.9.0"));
            Assert.True(DeviceChecker.MoskitoVersionCompare("2.0.0", "2.0.0"));
        }

        [Fact]
        public void AnEnabledPartWithNothingToDoCountsAsNotStartedInTheNucleusProgress()
        {
            Progress.Instance.Reset();
            Progress.Instance.Enable(Progress.Type.Dsp, 0);
            Progress.Instance.IncProgress(Progress.Type.Info, 3);

            // Info (weight 5) done, Dsp (weight 35) at 0: 5 of 40.
            Assert.Equal(12, Progress.Instance.GetCurrentProgress());
            Assert.Equal(0, Progress.Instance.GetCurrentProgress(Progress.Type.Dsp));
            Progress.Instance.Reset();
        }

        [Fact]
        public void AParameterLineThatIsNotStrictlyWrittenIsAParseError()
        {
            List<ParamFileHandler.Item> items = new List<ParamFileHandler.Item>();
            ParamFileHandler.ParseParamFile(">Zs1,100\r\n>Zs1,150\r\n>Zs2,200\r\n", items);
            // The last value of an id wins.
            Assert.Equal(new[] { "1:150;", "2:200;" }, items.ConvertAll(i => i.ToString()));

            // The last line needs no line break.
            ParamFileHandler.ParseParamFile(">Zs1,100\r\n>Zs2,200", items);
            Assert.Equal(new[] { "1:100;", "2:200;" }, items.ConvertAll(i => i.ToString()));

            NucleusException error = Assert.Throws<NucleusException>(() => ParamFileHandler.ParseParamFile(">Zs1,100\r\n> Zs 2, 200\r\n", items));
            Assert.Equal(NucleusException.ErrorCode.ParseError, error.ActiveCode);
            Assert.Contains("> Zs 2, 200", error.AdditionalReasonText);
        }
    }
}
