/*
 * Checks two CPU facts read from the registry: IsTabletProc answers from ProcessorNameString and
 * records its answer in the journal, and GetIdentifier returns the Identifier value.
 */
namespace IDUUDetection.Tests
{
    using System.Xml.XPath;
    using AtomDetection;
    using Xunit;

    public class CpuTests
    {
        [Theory]
        [InlineData("Intel(R) Atom(TM) x5-Z8350 CPU @ 1.44GHz", true)]
        [InlineData("Intel(R) Core(TM) i5-7260U CPU @ 2.20GHz", false)]
        public void TabletProcessorIsAnAtom(string processorName, bool tablet)
        {
            TestMachine.SetRegistryValue(TestMachine.CpuKey, "ProcessorNameString", processorName);
            string folder = TestMachine.StartJournal();

            Assert.Equal(tablet, IduuDetection.IsTabletProc());
            Journal.Close();

            // The session is read only after Close; Hardware/Tablet holds the answer as
            // bool.ToString text, "True" or "False".
            Assert.Equal(tablet.ToString(), TestMachine.Session(folder).XPathSelectElement("Hardware/Tablet").Value);
        }

        [Fact]
        public void IdentifierComesFromTheRegistry()
        {
            TestMachine.SetRegistryValue(TestMachine.CpuKey, "Identifier", "Intel64 Family 6 Model 76 Stepping 4");

            Assert.Equal("Intel64 Family 6 Model 76 Stepping 4", GetCpu.GetIdentifier());
        }
    }
}
