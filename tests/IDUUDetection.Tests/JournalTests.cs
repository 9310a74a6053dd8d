/*
 * Checks the journal's session XML and trace log. Elements are logged under '/'-separated paths,
 * dictionaries and lists of dictionaries become child elements, and errors go under Errors,
 * between start and end timestamps. Rejected elements are traced without changing the session
 * file, and an oversized trace log is recreated on Initialize. Each test opens its own journal
 * folder and, except where a file is compared while the journal is still open, closes the journal
 * before reading results back.
 */
namespace IDUUDetection.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.XPath;
    using Xunit;

    public class JournalTests
    {
        [Fact]
        public void SessionHoldsElementsErrorsAndTimestamps()
        {
            string folder = TestMachine.StartJournal();
            Journal.TraceInformation("detection started");
            Journal.LogElement("Hardware/BIOS", "Version", "0042");
            // An empty path puts the element directly under the session root.
            Journal.LogElement("", "Note", "at the root");
            // A list of single-entry dictionaries becomes repeated child elements, here two Driver
            // elements under Drivers, in list order.
            var drivers = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "Driver", new Dictionary<string, object> { { "Description", "first" } } } },
                new Dictionary<string, object> { { "Driver", new Dictionary<string, object> { { "Description", "second" } } } },
            };
            Journal.LogElement("Hardware/Devices", "Device", new Dictionary<string, object>
            {
                { "HwDescription", "VEN_8086&DEV_5A84" },
                { "Drivers", drivers },
            });
            // '1bad' starts with a digit, so it is no valid XML name. The call does not throw; it
            // is traced as 'Failed to add tag. Path: Hardware Tag: 1bad'.
            Journal.LogElement("Hardware", "1bad", "x");
            // TraceError writes to the trace log and also adds an Errors/Error element to the
            // session.
            Journal.TraceError("detection failed");
            Journal.Close();

            var session = TestMachine.Session(folder);
            Assert.NotNull(session.Element("StartTimeStamp"));
            Assert.Equal("0042", session.XPathSelectElement("Hardware/BIOS/Version").Value);
            Assert.Equal("at the root", session.Element("Note").Value);
            Assert.Equal("VEN_8086&DEV_5A84", session.XPathSelectElement("Hardware/Devices/Device/HwDescription").Value);
            Assert.Equal(new[] { "first", "second" }, session.XPathSelectElements("Hardware/Devices/Device/Drivers/Driver/Description").Select(e => e.Value));
            Assert.Equal("detection failed", session.XPathSelectElement("Errors/Error").Value);
            Assert.NotNull(session.Element("EndTimeStamp"));
            string trace = File.ReadAllText(Path.Combine(folder, "trace.log"));
            Assert.Contains("detection started", trace);
            Assert.Contains("Failed to add tag. Path: Hardware Tag: 1bad", trace);
            Assert.Contains("detection failed", trace);
        }

        [Fact]
        public void RejectedElementsAreTracedAndLeaveTheSessionUnchanged()
        {
            string folder = TestMachine.StartJournal();
            // The session file exists from Initialize on, so its text can be taken before any
            // logging and compared after the rejected calls.
            string before = File.ReadAllText(Directory.GetFiles(folder, "test-*.xml").Single());
            // Four rejected forms, each traced once: an empty path segment, a control character in
            // text, a list entry with two keys, and an int value.
            Journal.LogElement("Hardware//BIOS", "Version", "1");
            Journal.LogElement("Hardware", "Text", "bad\u0001char");
            Journal.LogElement("Hardware", "Device", new Dictionary<string, object>
            {
                { "Drivers", new List<Dictionary<string, object>> { new Dictionary<string, object> { { "A", "1" }, { "B", "2" } } } },
            });
            Journal.LogElement("Hardware", "Device", new Dictionary<string, object> { { "Count", 3 } });

            Assert.Equal(before, File.ReadAllText(Directory.GetFiles(folder, "test-*.xml").Single()));
            string trace = File.ReadAllText(Path.Combine(folder, "trace.log"));
            // Splitting on the message and subtracting one counts its occurrences: four rejections
            // give five pieces.
            Assert.Equal(4, trace.Split(new[] { "Failed to add tag." }, StringSplitOptions.None).Length - 1);
            Journal.Close();
            // After Close, LogElement throws NullReferenceException, so every call must fall
            // between Initialize and Close.
            Assert.Throws<NullReferenceException>(() => Journal.LogElement("Hardware", "Tablet", "True"));
        }

        [Fact]
        public void OversizedTraceLogIsRecreated()
        {
            string folder = Path.Combine(TestMachine.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string traceFile = Path.Combine(folder, "trace.log");
            // 512000 'x' characters make an oversized trace log. Initialize replaces it with a new
            // file that says 'Log File Re-Created' and keeps none of the old text.
            File.WriteAllText(traceFile, new string('x', 512000));

            Journal.Initialize(folder, "test", "trace.log");
            Journal.Close();

            string trace = File.ReadAllText(traceFile);
            Assert.Contains("Log File Re-Created", trace);
            Assert.DoesNotContain("xxx", trace);
        }
    }
}
