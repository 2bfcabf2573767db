// Stand-in for the OpenHardwareMonitor library, which no registry serves here: only the members
// BeldaNor calls. Each Update reads this Linux machine's sensors afresh: temperatures from
// /sys/class/hwmon (on the mainboard's Super I/O sub-hardware) and /sys/class/thermal, CPU load
// from /proc/stat, clocks from /proc/cpuinfo, CPU power from /sys/class/powercap, memory from
// /proc/meminfo, drive space from DriveInfo and GPUs from /sys/class/drm.
// A sensor this machine does not have is left out.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace OpenHardwareMonitor.Hardware
{
    public enum HardwareType { Mainboard, SuperIO, CPU, RAM, GpuNvidia, GpuAti, TBalancer, Heatmaster, HDD }

    /// <summary>
    /// This stub has only five sensor types, while the library also defines others, such as Voltage
    /// and Fan.
    /// </summary>
    public enum SensorType { Temperature, Load, Clock, Power, Data }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    internal class Sensor : ISensor
    {
        public string Name { get; set; }
        public SensorType SensorType { get; set; }
        public float? Value { get; set; }
        public float? Min { get; set; }
        public float? Max { get; set; }
    }

    internal class Hardware : IHardware
    {
        private readonly Action<Hardware> read;
        private readonly Dictionary<string, Sensor> known = new Dictionary<string, Sensor>();
        private readonly List<ISensor> current = new List<ISensor>();

        public Hardware(string name, HardwareType type, Action<Hardware> read)
        {
            Name = name;
            HardwareType = type;
            this.read = read;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors => current.ToArray();
        public IHardware[] SubHardware { get; set; } = new IHardware[0];

        /// <summary>
        /// Here, Sensors holds only the readings taken by the latest Update, so it is empty before
        /// the first call, and a sensor whose value cannot be read drops out. The library creates
        /// its sensors when the hardware is opened and keeps listing them between updates.
        /// </summary>
        public void Update()
        {
            current.Clear();
            read(this);
        }

        public void Set(SensorType type, string name, float? value)
        {
            if (value == null)
            {
                return;
            }
            string key = type + "/" + name;
            if (!known.TryGetValue(key, out Sensor sensor))
            {
                sensor = new Sensor { Name = name, SensorType = type, Min = value, Max = value };
                known[key] = sensor;
            }
            sensor.Value = value;
            sensor.Min = Math.Min(sensor.Min.Value, value.Value);
            sensor.Max = Math.Max(sensor.Max.Value, value.Value);
            current.Add(sensor);
        }
    }

    public class Computer
    {
        public bool MainboardEnabled { get; set; }
        public bool CPUEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public bool RAMEnabled { get; set; }
        public bool HDDEnabled { get; set; }
        public IHardware[] Hardware { get; private set; } = new IHardware[0];

        public void Open()
        {
            List<IHardware> found = new List<IHardware>();
            if (MainboardEnabled)
            {
                string name = Text("/sys/class/dmi/id/board_name") ?? "Mainboard";
                Hardware superIO = new Hardware("Super I/O", HardwareType.SuperIO, chip => Temperatures(chip, "/sys/class/hwmon"));
                found.Add(new Hardware(name, HardwareType.Mainboard, board => { }) { SubHardware = new IHardware[] { superIO } });
            }
            if (CPUEnabled)
            {
                string model = Lines("/proc/cpuinfo").Where(l => l.StartsWith("model name")).Select(l => l.Split(':')[1].Trim()).FirstOrDefault();
                found.Add(new Hardware(model ?? "CPU", HardwareType.CPU, ReadCpu));
            }
            if (RAMEnabled)
            {
                found.Add(new Hardware("Memory", HardwareType.RAM, ReadRam));
            }
            if (GPUEnabled)
            {
                foreach (string card in Folders("/sys/class/drm", "card*").Where(c => Regex.IsMatch(c, @"card\d+$")))
                {
                    string vendor = Text(card + "/device/vendor");
                    HardwareType? type = vendor == "0x10de" ? HardwareType.GpuNvidia : vendor == "0x1002" ? HardwareType.GpuAti : (HardwareType?)null;
                    if (type != null)
                    {
                        found.Add(new Hardware(Path.GetFileName(card), type.Value, gpu =>
                        {
                            Temperatures(gpu, card + "/device/hwmon");
                            gpu.Set(SensorType.Load, "GPU Core", Number(card + "/device/gpu_busy_percent"));
                        }));
                    }
                }
            }
            if (HDDEnabled)
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                {
                    found.Add(new Hardware(drive.Name, HardwareType.HDD, hdd =>
                        hdd.Set(SensorType.Load, "Used Space", 100f * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize)));
                }
            }
            Hardware = found.ToArray();
        }

        private static void ReadCpu(Hardware cpu)
        {
            const string energyPath = "/sys/class/powercap/intel-rapl:0/energy_uj";
            string[] before = Lines("/proc/stat");
            float? energyBefore = Number(energyPath);
            Stopwatch moment = Stopwatch.StartNew();
            Thread.Sleep(100);
            string[] after = Lines("/proc/stat");
            float? energyAfter = Number(energyPath);
            for (int i = 0; i < after.Length && i < before.Length && after[i].StartsWith("cpu"); i++)
            {
                long[] start = Ticks(before[i]);
                long[] end = Ticks(after[i]);
                long total = end.Sum() - start.Sum();
                long idle = end[3] + end[4] - start[3] - start[4];
                cpu.Set(SensorType.Load, i == 0 ? "CPU Total" : "CPU Core #" + i, total == 0 ? 0f : 100f * (total - idle) / total);
            }
            string[] clocks = Lines("/proc/cpuinfo").Where(l => l.StartsWith("cpu MHz")).ToArray();
            for (int i = 0; i < clocks.Length; i++)
            {
                cpu.Set(SensorType.Clock, "CPU Core #" + (i + 1), float.Parse(clocks[i].Split(':')[1], CultureInfo.InvariantCulture));
            }
            foreach (string zone in Folders("/sys/class/thermal", "thermal_zone*"))
            {
                cpu.Set(SensorType.Temperature, Text(zone + "/type") ?? Path.GetFileName(zone), Number(zone + "/temp") / 1000f);
            }
            if (energyAfter >= energyBefore)
            {
                cpu.Set(SensorType.Power, "CPU Package", (energyAfter - energyBefore) / 1e6f / (float)moment.Elapsed.TotalSeconds);
            }
        }

        private static void ReadRam(Hardware ram)
        {
            Dictionary<string, float> kB = Lines("/proc/meminfo").Select(l => l.Split(':')).ToDictionary(
                p => p[0], p => float.Parse(p[1].Replace("kB", ""), CultureInfo.InvariantCulture));
            float used = kB["MemTotal"] - kB["MemAvailable"];
            ram.Set(SensorType.Load, "Memory", 100f * used / kB["MemTotal"]);
            ram.Set(SensorType.Data, "Used Memory", used / 1048576f);
            ram.Set(SensorType.Data, "Available Memory", kB["MemAvailable"] / 1048576f);
        }

        private static void Temperatures(Hardware hardware, string hwmon)
        {
            foreach (string monitor in Folders(hwmon, "*"))
            {
                foreach (string input in Directory.GetFiles(monitor, "temp*_input"))
                {
                    string name = Text(input.Replace("_input", "_label")) ?? Path.GetFileName(monitor) + " " + Path.GetFileName(input).Replace("_input", "");
                    hardware.Set(SensorType.Temperature, name, Number(input) / 1000f);
                }
            }
        }

        private static long[] Ticks(string line)
        {
            return line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
        }

        private static string[] Folders(string path, string pattern)
        {
            return Directory.Exists(path) ? Directory.GetDirectories(path, pattern) : new string[0];
        }

        private static string[] Lines(string path)
        {
            return Text(path)?.Split('\n') ?? new string[0];
        }

        private static float? Number(string path)
        {
            return float.TryParse(Text(path), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : (float?)null;
        }

        private static string Text(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
