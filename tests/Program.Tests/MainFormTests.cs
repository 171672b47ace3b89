/*
 * Drives MainForm through its private controls, which are read by reflection, against the site
 * named in the app settings and the WMI files under WMI_DIR. Each test gets a new shown window and
 * clicks the main button. It then pumps messages until the status stops ending in an ellipsis and
 * inspects the listed items, the work folder or the site's pages. Dispose closes the window and
 * deletes any work folder the test left.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BridaNix
{
    // Drives the window as a user does, against the stand-ins that stubs/run puts in place.
    public class MainFormTests : IDisposable
    {
        private static readonly string Site = ConfigurationManager.AppSettings["site"];
        private readonly MainForm form = new MainForm();

        public MainFormTests()
        {
            // This is set before Show so that awaits in the form's handlers resume on this thread,
            // where Click's DoEvents loop runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            // When no collection ran, the field can be null, and Directory.Exists returns false
            // for null.
            var dir = Get<string>("workDir");
            if (Directory.Exists(dir)) { Directory.Delete(dir, true); }
        }

        private T Get<T>(string field)
        {
            // If a field is renamed in MainForm, GetField returns null and this throws.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private string[] Listed => Get<ListBox>("list").Items.Cast<string>().ToArray();

        // Clicks the main button and pumps the window while its status tells of work in progress.
        private string Click(string code = null)
        {
            if (code != null) { Get<TextBox>("codeBox").Text = code; }
            Get<Button>("mainButton").PerformClick();
            var status = Get<Label>("status");
            // The one-minute bound keeps a test from hanging when the status never loses its
            // ellipsis; the text is returned either way.
            for (var end = DateTime.Now.AddMinutes(1); status.Text.EndsWith("…") && DateTime.Now < end;)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return status.Text;
        }

        private static string Fetch(string path)
        {
            return new WebClient().DownloadString(Site + path);
        }

        [Fact]
        public void MistypedCodeAsksForSixCharacters()
        {
            // "7K2-PX" already has its hyphen, so it is not six letters or digits and comes back
            // unchanged for MainForm to refuse.
            Assert.StartsWith("Введите код из 6 символов", Click("7K2-PX"));
        }

        [Fact]
        public void CodeTheSiteNeverGaveIsRefused()
        {
            Assert.Equal("Не получилось: Код не найден. Получите новый код на странице проверки.", Click("ZZZ-000"));
            // After a refusal the box stays enabled so another code can be typed.
            Assert.True(Get<TextBox>("codeBox").Enabled);
        }

        [Fact]
        public void CollectListsEverySourceWithTheNamesReplaced()
        {
            // The site's code page hands out a new code that it will accept.
            Click(Fetch("code"));
            // Hardware's 8 is the total of instances over all six queries, and DxDiag is saved
            // with 0 records and is listed without a count.
            Assert.Equal(new[]
            {
                "Оборудование — 8 записей, 1 КБ", "Отчёт DxDiag — 1 КБ", "Журнал «Система» — 2 записей, 1 КБ",
                "Журнал «Приложение» — 1 записей, 1 КБ", "Надёжность системы — 1 записей, 1 КБ",
            }, Listed);
            var dir = Get<string>("workDir");
            // dxdiag writes this report itself, and Save rewrites it, so the machine name in it is
            // replaced too.
            Assert.Contains("Machine name: %COMPUTERNAME%", File.ReadAllText(Path.Combine(dir, "DxDiag.txt")));
            foreach (var file in Directory.GetFiles(dir))
            {
                var text = File.ReadAllText(file);
                Assert.DoesNotMatch(@"(?i)\b" + Regex.Escape(Environment.UserName) + @"\b", text);
                Assert.DoesNotMatch(@"(?i)\b" + Regex.Escape(Environment.MachineName) + @"\b", text);
            }
            // Throws when explorer.exe can't be started.
            Get<Button>("folderButton").PerformClick();
        }

        [Fact]
        public void UnreadableSourceIsSkippedAndTheRestCollected()
        {
            var wmi = Environment.GetEnvironmentVariable("WMI_DIR");
            // Without the class files, both WMI sources throw, while DxDiag and the two event logs
            // still succeed.
            Environment.SetEnvironmentVariable("WMI_DIR", Path.Combine(wmi, "missing"));
            try { Click(Fetch("code")); }
            finally { Environment.SetEnvironmentVariable("WMI_DIR", wmi); }
            Assert.Equal(3, Listed.Count(item => !item.StartsWith("Пропущено: ")));
            // Skipped sources follow the three successes in collection order, Hardware before
            // Reliability.
            Assert.StartsWith("Пропущено: Hardware: ", Listed[3]);
            Assert.StartsWith("Пропущено: Надёжность: ", Listed[4]);
        }

        [Fact]
        public void SendUploadsTheFilesAndRemovesTheFolder()
        {
            var code = Fetch("code");
            Click(code);
            // The code is already in place, so the second click sends the files.
            Assert.StartsWith("Готово!", Click());
            // A finished send removes the work folder.
            Assert.False(Directory.Exists(Get<string>("workDir")));
            // The report page for this code has to name each of the five uploaded files.
            var report = Fetch("report/" + code);
            foreach (var name in new[] { "Hardware.txt", "DxDiag.txt", "System.txt", "Application.txt", "Reliability.txt" })
            {
                Assert.Contains(name, report);
            }
        }
    }
}
