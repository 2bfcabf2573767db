/*
 * Runs the program's entry point in-process and checks the JSON array it writes, in which each
 * hardware entry has a Type and a Sensors list whose entries carry their own Type. The last
 * argument names the output file, and a missing file counts as no output, which the Theory cases
 * expect for argument lists naming an unknown type. Each run switches the process-wide current
 * folder to a new temporary one and switches it back afterward.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BeldaNor.Tests
{
    public class ProgramTests
    {
        // Runs the program's Main in a fresh current folder and returns the JSON it wrote, or null.
        private static JArray Run(params string[] args)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string previous = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            try
            {
                Assembly.Load("beldanor").EntryPoint.Invoke(null, new object[] { args });
                // The JSON is read from this fixed folder as the last argument plus .json, not
                // from the temporary current folder.
                string file = $@"C:\bin\lanrino\log\{args[args.Length - 1]}.json";
                return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : null;
            }
            finally
            {
                // This runs even when Main throws, so a failing test still returns the process to
                // its previous folder and removes the temporary one.
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SensorsOfOneTypeOnOneHardwareType()
        {
            JToken ram = Assert.Single(Run("RAM", "Load", "ram-load"));
            Assert.Equal("RAM", (string)ram["Type"]);
            Assert.NotEmpty(ram["Sensors"]);
            Assert.All(ram["Sensors"], sensor => Assert.Equal("Load", (string)sensor["Type"]));
        }

        [Fact]
        public void EverySensorOnOneHardwareType()
        {
            JToken ram = Assert.Single(Run("RAM", "ram"));
            Assert.Equal("RAM", (string)ram["Type"]);
            // With no sensor-type argument, RAM output must include at least one Data sensor, not
            // just the Load one.
            Assert.Contains(ram["Sensors"], sensor => (string)sensor["Type"] == "Data");
        }

        [Fact]
        public void AllHardwareWithItsMainSensors()
        {
            JArray hardware = Run("all");
            string[] wanted = { "Temperature", "Load", "Clock", "Power" };
            Assert.Contains(hardware, piece => (string)piece["Type"] == "CPU" && piece["Sensors"].Any());
            Assert.Contains(hardware, piece => (string)piece["Type"] == "RAM");
            // Every sensor in the "all" output must have one of the four wanted types, so Data
            // sensors must not appear there.
            Assert.All(hardware.SelectMany(piece => piece["Sensors"]), sensor => Assert.Contains((string)sensor["Type"], wanted));
        }

        [Theory]
        [InlineData("GPU", "Load", "x")]
        [InlineData("CPU", "Fan", "x")]
        [InlineData("GPU", "x")]
        public void UnknownTypeWritesNothing(params string[] args)
        {
            // For each of these argument lists, no JSON file named by the last argument may exist
            // after the run.
            Assert.Null(Run(args));
        }
    }
}
