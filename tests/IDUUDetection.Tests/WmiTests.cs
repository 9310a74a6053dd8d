/*
 * Checks two WMI readings taken from the instance data file. GetBiosVersion takes a part of the
 * second BIOSVersion entry and records it under Hardware/BIOS/Version. GetMotherboardModelIfIntel
 * maps the base-board product according to the manufacturer.
 */
namespace IDUUDetection.Tests
{
    using System.Xml.XPath;
    using Xunit;

    public class WmiTests
    {
        /// <summary>
        /// Child Items arrive as a string array. With the full second entry, splitting on '.' gives
        /// '0042' as the third part. A single entry, or the shorter second entry, gives an empty
        /// string and no error. Plain text arrives as a string, not an array, and gives an empty
        /// string plus an Errors/Error element.
        /// </summary>
        [Theory]
        [InlineData("<Item>INTEL - 1072009</Item><Item>BNKBL357.86A.0042.2017.0105.1112</Item>", "0042", false)]
        [InlineData("<Item>BNKBL357.86A.0042.2017.0105.1112</Item>", "", false)]
        [InlineData("<Item>INTEL - 1072009</Item><Item>BNKBL357.86A.0042</Item>", "", false)]
        [InlineData("BNKBL357.86A.0042.2017.0105.1112", "", true)]
        public void BiosVersionIsTheThirdPartOfTheSecondEntry(string biosVersion, string expected, bool errorLogged)
        {
            TestMachine.SetWmiInstances("<Win32_BIOS><BIOSVersion>" + biosVersion + "</BIOSVersion></Win32_BIOS>");
            string folder = TestMachine.StartJournal();

            Assert.Equal(expected, IduuDetection.GetBiosVersion());
            Journal.Close();

            var session = TestMachine.Session(folder);
            Assert.Equal(expected, session.XPathSelectElement("Hardware/BIOS/Version").Value);
            Assert.Equal(errorLogged, session.XPathSelectElement("Errors/Error") != null);
        }

        [Theory]
        [InlineData("Intel Corporation", "NUC7i5BNB", "NUC7i5BNB")]
        [InlineData("Intel Corporation", " cherry trail cr ", "STK1A32SC")]
        [InlineData("American Megatrends Inc.", "NUC7i5BNB", "N/A")]
        public void BoardModelIsGivenForIntelBoardsOnly(string manufacturer, string product, string expected)
        {
            TestMachine.SetWmiInstances("<Win32_BaseBoard><Manufacturer>" + manufacturer + "</Manufacturer><Product>" + product + "</Product></Win32_BaseBoard>");

            Assert.Equal(expected, new IduuDetection().GetMotherboardModelIfIntel());
        }
    }
}
