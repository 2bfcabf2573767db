/*
 * Reads hardware sensor values through OpenHardwareMonitor and writes them as indented JSON to a
 * file in a fixed log directory. Main chooses a collector by argument count: three arguments
 * (hardware type, sensor type, file name) go to BySpecs, two (hardware type, file name) go to
 * ByHardware, and one (file name) goes to GiveMeAll. Each collector opens its own Computer,
 * updates each top-level hardware item, gathers its sensors and those of its sub-hardware through
 * AllSensors, and returns a list of dictionaries with Name, Type and a Sensors list. Other
 * argument counts, or type names not in the allowed lists, write no file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using OpenHardwareMonitor.Hardware;

namespace BeldaNor
{
    class Program
    {
        static void Main(string[] args)
        {
            // hwTypes = Mainboard / SuperIO / CPU / RAM / GpuNvidia / GpuAti / TBalancer / Heatmaster / HDD

            List<string> hwTypes = new List<string>{"Mainboard", "CPU", "GpuNvidia", "GpuAti", "RAM", "HDD"};
            // These sensor types gate only the three-argument form; GiveMeAll keeps its own
            // separate list with the same values, so a change here does not reach it.
            List<string> snsrTypes = new List<string>{"Temperature", "Load", "Clock", "Power"};

            // The trailing backslash matters because the output path is built by plain
            // concatenation, so a file name argument of "cpu" becomes C:\bin\lanrino\log\cpu.json.
            string logDir = @"C:\bin\lanrino\log\";
            // This runs before any argument check, so the directory is created even when no file
            // is written.
            if(!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // The three blocks are independent ifs, but a given argument count can match at most
            // one of them.
            if (args.Length == 3)
            {
                string hwType = args[0];
                string snsrType = args[1];
                string fileName = args[2];

                // Matching is exact and case-sensitive against the enum names, so "cpu" or
                // "temperature" is rejected and nothing is written.
                if(hwTypes.Contains(hwType) && snsrTypes.Contains(snsrType))
                {
                    object output = BySpecs(hwType, snsrType);
                    string jsonString = JsonConvert.SerializeObject(output,Formatting.Indented);
                    // WriteAllText replaces any existing file with the same name.
                    File.WriteAllText($@"{logDir}{fileName}.json", jsonString);
                }
            }
            
            if (args.Length == 2)
            {
                string hwType = args[0];
                string fileName = args[1];

                if(hwTypes.Contains(hwType))
                {
                    object output = ByHardware(hwType);
                    string jsonString = JsonConvert.SerializeObject(output,Formatting.Indented);
                    File.WriteAllText($@"{logDir}{fileName}.json", jsonString);
                }
            }

            if (args.Length == 1)
            {
                string fileName = args[0];
                List<object> output = GiveMeAll();
                string jsonString = JsonConvert.SerializeObject(output,Formatting.Indented);
                File.WriteAllText($@"{logDir}{fileName}.json", jsonString);
            }
        }

        /// <summary>
        /// Returns one entry per hardware item whose type name equals hwType, each listing only
        /// sensors whose type name equals snsrType; a matching item with no such sensors still
        /// appears, with an empty Sensors list.
        /// </summary>
        private static object BySpecs(string hwType, string snsrType)
        {
            Computer computer = new Computer
            {
                MainboardEnabled = true,
                CPUEnabled = true,
                GPUEnabled = true,
                RAMEnabled = true,
                HDDEnabled = true
            };

            computer.Open();
            List<object> hardwareMetrics = new List<object>();
            // These scratch collections are reused across iterations, so each one is copied before
            // being stored; without the copies every stored entry would point to the same object
            // and show only the last values written.
            Dictionary<string, object> hardwareMetricDict = new Dictionary<string, object>();
            List<object> sensorMetrics = new List<object>();
            Dictionary<string, string> sensorMetricDict = new Dictionary<string, string>();

            foreach (IHardware hw in computer.Hardware)
            {
                // Clearing is required because the Add of "Sensors" below would throw on a
                // duplicate key from the previous matching item.
                hardwareMetricDict.Clear();

                // Every item is updated, including ones that do not match, before its readings are
                // taken.
                hw.Update();
                
                if (hw.HardwareType.ToString() == hwType)
                {
                    hardwareMetricDict["Name"] = hw.Name;
                    hardwareMetricDict["Type"] = hw.HardwareType.ToString();
                    sensorMetrics.Clear();

                    foreach (ISensor sensor in AllSensors(hw))
                    {
                        if(sensor.SensorType.ToString() == snsrType)
                            {
                                sensorMetricDict["Name"] = sensor.Name;
                                sensorMetricDict["Type"] = sensor.SensorType.ToString();
                                // Value, Min and Max are turned into strings with the current
                                // culture's number format, so the JSON holds text rather than
                                // numbers.
                                sensorMetricDict["Value"] = sensor.Value.ToString();
                                sensorMetricDict["Min"] = sensor.Min.ToString();
                                sensorMetricDict["Max"] = sensor.Max.ToString();
                                sensorMetrics.Add(new Dictionary<string,string>(sensorMetricDict));
                            }
                        
                    }
                    hardwareMetricDict.Add("Sensors", new List<object>(sensorMetrics));
                    hardwareMetrics.Add(new Dictionary<string,object>(hardwareMetricDict));
                }  
            }
            return hardwareMetrics;
        }

        /// <summary>
        /// Works like BySpecs but keeps every sensor of the matching hardware, including types
        /// outside the four accepted by Main.
        /// </summary>
        private static object ByHardware(string hwType)
        {
            Computer computer = new Computer
            {
                MainboardEnabled = true,
                CPUEnabled = true,
                GPUEnabled = true,
                RAMEnabled = true,
                HDDEnabled = true
            };

            computer.Open();
            List<object> hardwareMetrics = new List<object>();
            Dictionary<string, object> hardwareMetricDict = new Dictionary<string, object>();
            List<object> sensorMetrics = new List<object>();
            Dictionary<string, string> sensorMetricDict = new Dictionary<string, string>();

            foreach (IHardware hw in computer.Hardware)
            {
                hardwareMetricDict.Clear();

                hw.Update();
                
                if (hw.HardwareType.ToString() == hwType)
                {    
                    hardwareMetricDict["Name"] = hw.Name;
                    hardwareMetricDict["Type"] = hw.HardwareType.ToString();
                    sensorMetrics.Clear();

                    foreach (ISensor sensor in AllSensors(hw))
                    {
                        sensorMetricDict["Name"] = sensor.Name;
                        sensorMetricDict["Type"] = sensor.SensorType.ToString();
                        sensorMetricDict["Value"] = sensor.Value.ToString();
                        sensorMetricDict["Min"] = sensor.Min.ToString();
                        sensorMetricDict["Max"] = sensor.Max.ToString();
                        sensorMetrics.Add(new Dictionary<string,string>(sensorMetricDict));     
                    }

                    hardwareMetricDict.Add("Sensors", new List<object>(sensorMetrics));
                    hardwareMetrics.Add(new Dictionary<string,object>(hardwareMetricDict));
                }  
            }
            return hardwareMetrics;
        }

        /// <summary>
        /// Includes every hardware item the Computer reports, with no hardware filter, but keeps
        /// only sensors whose type is in the list below.
        /// </summary>
        private static List<object> GiveMeAll()
        {
            Computer computer = new Computer
            {
                MainboardEnabled = true,
                CPUEnabled = true,
                GPUEnabled = true,
                RAMEnabled = true,
                HDDEnabled = true
            };

            computer.Open();
            List<string> snsrTypes = new List<string>{"Temperature", "Load", "Clock", "Power"};
            List<object> hardwareMetrics = new List<object>();
            Dictionary<string, object> hardwareMetricDict = new Dictionary<string, object>();
            List<object> sensorMetrics = new List<object>();
            Dictionary<string, string> sensorMetricDict = new Dictionary<string, string>();

            foreach (IHardware hw in computer.Hardware)
            {
                hardwareMetricDict.Clear();

                hw.Update();
                hardwareMetricDict["Name"] = hw.Name;
                hardwareMetricDict["Type"] = hw.HardwareType.ToString();
                sensorMetrics.Clear();

                foreach (ISensor sensor in AllSensors(hw))
                {
                    if(snsrTypes.Contains(sensor.SensorType.ToString()))
                    {
                        sensorMetricDict["Name"] = sensor.Name;
                        sensorMetricDict["Type"] = sensor.SensorType.ToString();
                        sensorMetricDict["Value"] = sensor.Value.ToString();
                        sensorMetricDict["Min"] = sensor.Min.ToString();
                        sensorMetricDict["Max"] = sensor.Max.ToString();
                        sensorMetrics.Add(new Dictionary<string,string>(sensorMetricDict));
                    }
                }
                hardwareMetricDict.Add("Sensors", new List<object>(sensorMetrics));
                hardwareMetrics.Add(new Dictionary<string,object>(hardwareMetricDict));
            }
            return hardwareMetrics;
        }

        /// <summary>
        /// Flattens the sensor tree depth-first: the item's own sensors come first, followed by
        /// each sub-hardware's sensors in order, recursing into deeper levels.
        /// </summary>
        private static List<ISensor> AllSensors(IHardware hw)
        {
            // Copying into a new list lets AddRange grow the result without touching the
            // hardware's own sensor collection.
            List<ISensor> sensors = new List<ISensor>(hw.Sensors);
            foreach (IHardware subHardware in hw.SubHardware)
            {
                // Callers update only the top-level item, so each sub-hardware is updated here
                // before its sensors are read.
                subHardware.Update();
                sensors.AddRange(AllSensors(subHardware));
            }
            return sensors;
        }
    }
}
