/*
 * Checks that USPSIntelligentMailEncoder turns address data into the expected bar letters and
 * rejects input whose routing code has an invalid length.
 */
using JalveDex.Services;
using Xunit;

namespace JalveDex.Tests
{
    public class USPSIntelligentMailEncoderTests
    {
        [Fact]
        public void EncodesAddressDataAsInTheSpecExample()
        {
            var data = USPSIntelligentMailEncoder.GenerateDataFromAddress("01", "234", "567094", "987654321", "01234-5678");

            Assert.Equal("ADFTTAFDTTTTFATTADTAAATFTFTATDAAAFDDADATATDTDTTDFDTDATADADTDFFTFA", new USPSIntelligentMailEncoder().Encode(data));
        }

        [Fact]
        public void RejectsRoutingCodeOfWrongLength()
        {
            // These are 20 tracking digits plus 4 routing digits; the encoder must return an empty
            // string, not throw.
            Assert.Equal("", new USPSIntelligentMailEncoder().Encode("012345670949876543210123"));
        }
    }
}
