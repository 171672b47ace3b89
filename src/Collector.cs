using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace BridaNix
{
    internal sealed class CollectedFile
    {
        public string Path;
        public string Name;
        public string Title;
        public int Records;
    }

    /// <summary>
    /// Reads Windows' own records into text files of one work folder. A source that can't be read
    /// throws, so that MainForm lists it as skipped and goes on with the rest.
    /// </summary>
    internal static class Collector
    {
        // The WMI classes that describe a PC, with the properties worth reading.
        private static readonly string[] HardwareQueries =
        {
            "SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem",
            "SELECT Name, NumberOfCores FROM Win32_Processor",
            "SELECT Capacity, Speed FROM Win32_PhysicalMemory",
            "SELECT Name, DriverVersion FROM Win32_VideoController",
            "SELECT Model, Size, Status FROM Win32_DiskDrive",
            "SELECT Manufacturer, Product FROM Win32_BaseBoard",
        };

        public static string WorkDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BridaNix-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static CollectedFile Hardware(string workDir, Action<string> log)
        {
            log("Собираем сведения об оборудовании…");
            var text = new StringBuilder();
            int records = 0;
            foreach (var query in HardwareQueries)
            {
                text.AppendLine("[" + query.Substring(query.LastIndexOf(' ') + 1) + "]");
                records += Query(query, text);
            }
            return Save(workDir, "Hardware.txt", "Оборудование", text, records);
        }

        public static CollectedFile DxDiag(string workDir, Action<string> log)
        {
            log("Запускаем DxDiag, это может занять минуту…");
            var path = Path.Combine(workDir, "DxDiag.txt");
            Process.Start("dxdiag", "/t \"" + path + "\"").WaitForExit();
            // dxdiag writes the report itself, so it is read back to have the names replaced.
            return Save(workDir, "DxDiag.txt", "Отчёт DxDiag", new StringBuilder(File.ReadAllText(path)), 0);
        }

        public static CollectedFile EventLog(string workDir, string name, Action<string> log)
        {
            log("Читаем журнал " + name + "…");
            var text = new StringBuilder();
            var entries = new System.Diagnostics.EventLog(name).Entries;
            foreach (EventLogEntry e in entries)
            {
                // The event id that Windows shows is the low half of InstanceId.
                text.AppendLine(e.TimeGenerated + " " + e.EntryType + " " + e.Source + " " + (e.InstanceId & 0xFFFF)).AppendLine(e.Message).AppendLine();
            }
            return Save(workDir, name + ".txt", name == "System" ? "Журнал «Система»" : "Журнал «Приложение»", text, entries.Count);
        }

        public static CollectedFile Reliability(string workDir, Action<string> log)
        {
            log("Читаем журнал надёжности…");
            var text = new StringBuilder();
            int records = Query("SELECT TimeGenerated, SourceName, ProductName, EventIdentifier, Message FROM Win32_ReliabilityRecords", text);
            return Save(workDir, "Reliability.txt", "Надёжность системы", text, records);
        }

        // Writes the selected properties of each instance found, and returns how many there were.
        private static int Query(string query, StringBuilder text)
        {
            var properties = Regex.Match(query, "SELECT (.+) FROM").Groups[1].Value.Split(new[] { ", " }, StringSplitOptions.None);
            int count = 0;
            foreach (ManagementBaseObject instance in new ManagementObjectSearcher(query).Get())
            {
                foreach (var property in properties)
                {
                    text.AppendLine(property + ": " + instance[property]);
                }
                text.AppendLine();
                count++;
            }
            return count;
        }

        // The window promises that the user's and computer's names are replaced, so it is done
        // before anything is written, and the folder holds exactly what is sent.
        private static CollectedFile Save(string workDir, string name, string title, StringBuilder text, int records)
        {
            var path = Path.Combine(workDir, name);
            var safe = Regex.Replace(text.ToString(), @"\b" + Regex.Escape(Environment.UserName) + @"\b", "%USERNAME%", RegexOptions.IgnoreCase);
            File.WriteAllText(path, Regex.Replace(safe, @"\b" + Regex.Escape(Environment.MachineName) + @"\b", "%COMPUTERNAME%", RegexOptions.IgnoreCase));
            return new CollectedFile { Path = path, Name = name, Title = title, Records = records };
        }
    }
}
