/*
 * A two-step Windows Forms diagnostic collector driven by a single button. The first click
 * normalizes and checks the entered code through Api, then has Collector write several diagnostic
 * files into a work folder on a background thread and lists them for review. The second click
 * uploads those files with the same code, deletes the folder and opens the returned report
 * address. The fields collected, workDir and code carry state from the first step to the second,
 * and collected being null decides which step runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BridaNix
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment for clipboard,
        /// dialogs and COM-based controls.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before the first window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    internal sealed class MainForm : Form
    {
        private readonly TextBox codeBox = new TextBox();
        private readonly Button mainButton = new Button();
        private readonly Button folderButton = new Button();
        private readonly Label status = new Label();
        private readonly ListBox list = new ListBox();
        /// <summary>
        /// Stays null until CollectStep succeeds, which is what routes clicks to collection. It is
        /// never reset, so every later click sends.
        /// </summary>
        private List<CollectedFile> collected;
        /// <summary>
        /// Holds the folder chosen by Collector.WorkDir. It is deleted after a successful upload,
        /// and the folder button checks it for null.
        /// </summary>
        private string workDir;
        /// <summary>
        /// Saved at collection time so SendStep uploads under the code that passed CheckCode, not
        /// whatever the box later holds.
        /// </summary>
        private string code;

        private static readonly Color Accent = Color.FromArgb(15, 124, 130);
        private static readonly Color Muted = Color.FromArgb(95, 111, 116);
        private static readonly Color Bg = Color.FromArgb(244, 246, 246);

        public MainForm()
        {
            Text = "Техпомощь | BridaNix Revolution";
            Font = new Font("Segoe UI", 10F);
            BackColor = Bg;
            ClientSize = new Size(560, 470);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            var title = new Label { Text = "Техпомощь | BridaNix", Font = new Font("Segoe UI Semibold", 16F), ForeColor = Accent, AutoSize = true, Location = new Point(24, 18) };
            var sub = new Label { Text = "Только читаем журналы Windows. Ничего не меняем в системе.\nИмя пользователя и компьютера заменяем перед отправкой.", ForeColor = Muted, AutoSize = true, Location = new Point(26, 56) };
            var label = new Label { Text = "Код со страницы проверки:", AutoSize = true, Location = new Point(26, 112) };

            codeBox.Location = new Point(26, 138);
            codeBox.Size = new Size(200, 34);
            codeBox.Font = new Font("Consolas", 18F);
            codeBox.CharacterCasing = CharacterCasing.Upper;
            // Seven characters fit the XXX-XXX format checked in CollectStep.
            codeBox.MaxLength = 7;
            codeBox.TextAlign = HorizontalAlignment.Center;
            // Enter goes through the same click handler. SuppressKeyPress keeps the key from
            // reaching the text box.
            codeBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; mainButton.PerformClick(); } };

            mainButton.Text = "Собрать данные";
            mainButton.Location = new Point(240, 137);
            mainButton.Size = new Size(200, 40);
            mainButton.BackColor = Accent;
            mainButton.ForeColor = Color.White;
            mainButton.FlatStyle = FlatStyle.Flat;
            mainButton.FlatAppearance.BorderSize = 0;
            mainButton.Font = new Font("Segoe UI Semibold", 10.5F);
            mainButton.Click += OnMainClick;

            status.Location = new Point(26, 190);
            status.Size = new Size(508, 46);
            status.ForeColor = Muted;
            status.Text = "Откройте страницу «Проверить бесплатно» → вкладка «Сборщик» → «Получить код».";

            list.Location = new Point(26, 240);
            list.Size = new Size(508, 150);
            list.IntegralHeight = false;
            list.BorderStyle = BorderStyle.FixedSingle;

            folderButton.Text = "Открыть папку с файлами";
            folderButton.Location = new Point(26, 404);
            folderButton.Size = new Size(230, 36);
            folderButton.FlatStyle = FlatStyle.Flat;
            folderButton.Visible = false;
            // The path is quoted so that a folder with spaces reaches Explorer as one argument.
            folderButton.Click += (s, e) => { if (workDir != null) Process.Start("explorer.exe", "\"" + workDir + "\""); };

            var ver = new Label { Text = "v1.1.0", ForeColor = Muted, AutoSize = true, Location = new Point(500, 414) };

            Controls.AddRange(new Control[] { title, sub, label, codeBox, mainButton, status, list, folderButton, ver });
        }

        private void SetStatus(string text)
        {
            // The collectors call this from a worker thread through the log delegate. BeginInvoke
            // posts the update to the UI thread without blocking the worker.
            if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), text); return; }
            status.Text = text;
        }

        private async void OnMainClick(object sender, EventArgs e)
        {
            if (collected == null)
            {
                await CollectStep();
            }
            else
            {
                await SendStep();
            }
        }

        private async Task CollectStep()
        {
            code = Api.NormalizeCode(codeBox.Text);
            // After normalization, the code must be three letters or digits, a dash, then three
            // more, e.g. "7K2-PX9".
            if (!Regex.IsMatch(code, @"^[A-Z0-9]{3}-[A-Z0-9]{3}$"))
            {
                SetStatus("Введите код из 6 символов, например 7K2-PX9.");
                return;
            }

            // Disabling the button stops a second click from starting an overlapping collection
            // while the awaits are pending.
            mainButton.Enabled = false;
            codeBox.Enabled = false;
            list.Items.Clear();
            try
            {
                SetStatus("Проверяем код…");
                var problem = await Api.CheckCode(code);
                // CheckCode returns null when the code is accepted. Otherwise its message is
                // thrown so it reaches the shared catch and is shown.
                if (problem != null) { throw new Exception(problem); }

                workDir = Collector.WorkDir();
                var files = new List<CollectedFile>();
                var problems = new List<string>();
                Action<string> log = SetStatus;
                // Each collector has its own try, so one failure becomes an entry in problems and
                // the rest still run. Both lists are only touched on the worker and are read after
                // the await.
                await Task.Run(delegate
                {
                    try { files.Add(Collector.Hardware(workDir, log)); }
                    catch (Exception ex) { problems.Add("Hardware: " + ex.Message); }
                    try { files.Add(Collector.DxDiag(workDir, log)); }
                    catch (Exception ex) { problems.Add("DxDiag: " + ex.Message); }
                    try { files.Add(Collector.EventLog(workDir, "System", log)); }
                    catch (Exception ex) { problems.Add("Система: " + ex.Message); }
                    try { files.Add(Collector.EventLog(workDir, "Application", log)); }
                    catch (Exception ex) { problems.Add("Приложение: " + ex.Message); }
                    try { files.Add(Collector.Reliability(workDir, log)); }
                    catch (Exception ex) { problems.Add("Надёжность: " + ex.Message); }
                });

                // This fails only when all five collectors threw.
                if (files.Count == 0)
                {
                    throw new Exception("Не удалось прочитать ни один журнал. " + string.Join("; ", problems));
                }

                foreach (var f in files)
                {
                    // Integer division with a floor of 1 KB: 500 bytes gives 0, shown as 1; 3000
                    // bytes gives 2.
                    var kb = Math.Max(1, new FileInfo(f.Path).Length / 1024);
                    // The DxDiag entry has no record count, so that part of the text is left out.
                    list.Items.Add(f.Title + " — " + (f.Name == "DxDiag.txt" ? "" : f.Records + " записей, ") + kb + " КБ");
                }
                foreach (var p in problems)
                {
                    list.Items.Add("Пропущено: " + p);
                }

                // From here on the main button sends. The code box stays disabled so the code
                // cannot change between the two steps.
                collected = files;
                folderButton.Visible = true;
                mainButton.Text = "Отправить на разбор";
                SetStatus("Вот что уйдёт на сервер. Можно открыть папку и посмотреть файлы. Нажмите «Отправить на разбор».");
            }
            catch (Exception ex)
            {
                SetStatus("Не получилось: " + ex.Message);
                // The code box is re-enabled only on failure. Since collected stays null, the next
                // click retries the whole collection.
                codeBox.Enabled = true;
            }
            finally
            {
                // Runs on both success and failure, so the button is never left disabled after
                // this step.
                mainButton.Enabled = true;
            }
        }

        private async Task SendStep()
        {
            mainButton.Enabled = false;
            try
            {
                SetStatus("Отправляем…");
                string url = await Api.Upload(code, collected);
                // A failed cleanup is ignored because the upload already succeeded.
                try { Directory.Delete(workDir, true); } catch { }
                folderButton.Visible = false;
                mainButton.Text = "Готово";
                SetStatus("Готово! Страница проверки в браузере сама откроет отчёт. Окно сборщика можно закрыть.");
                Uri reportUri;
                // The report is opened with the default handler only if it is an absolute http or
                // https address.
                if (!string.IsNullOrEmpty(url)
                    && Uri.TryCreate(url, UriKind.Absolute, out reportUri)
                    && (reportUri.Scheme == Uri.UriSchemeHttp || reportUri.Scheme == Uri.UriSchemeHttps))
                {
                    try { Process.Start(reportUri.AbsoluteUri); } catch { }
                }
            }
            catch (Exception ex)
            {
                // On failure, collected and workDir are kept and the button comes back, so the
                // next click retries the upload with the same files.
                SetStatus("Не получилось отправить: " + ex.Message + " Попробуй ещё раз.");
                mainButton.Enabled = true;
            }
        }
    }
}
