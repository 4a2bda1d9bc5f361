/*
 * Checks the latest GitHub release against the running version and, if the user agrees, replaces
 * the program's files with the release assets. CheckForUpdatesAsync fetches the release JSON,
 * compares its tag with CompareVersions, respects a version the user chose to skip via a text
 * file, and shows UpdateConfirmForm on the UI thread. PerformUpdate downloads each accepted asset
 * to the temp folder. It then writes and launches a hidden PowerShell script that stops this
 * process, moves the old copies into a backup folder, copies the new files in and restarts the
 * program, and the app exits. Failures in the check go only to Debug output; failures during the
 * update show a message box.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace SamModOrganizer
{
    public static class UpdateChecker
    {
        // GitHub репозиторий для проверки обновлений
        private const string GITHUB_REPO_OWNER = "eltavo";
        private const string GITHUB_REPO_NAME = "Multi-Mod-Manager-Serious-Sam-";
        // Если репозиторий private, вставь токен; для публичного оставь пустую строку
        private const string GITHUB_TOKEN = "";
        // Файл для запоминания пропущенной версии
        private const string SKIP_VERSION_FILE = "MultiManager_SkipVersion.txt";

        /// <summary>
        /// Built once and reused for the release query and every asset download. GitHub's API
        /// rejects requests that carry no User-Agent header.
        /// </summary>
        private static readonly HttpClient _http = BuildHttpClient();

        private static HttpClient BuildHttpClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("User-Agent", "SamModOrganizer");
            if (!string.IsNullOrEmpty(GITHUB_TOKEN))
                client.DefaultRequestHeaders.Add("Authorization", $"token {GITHUB_TOKEN}");
            return client;
        }

        /// <summary>
        /// Everything, including the dialog and the file writes, runs inside one try, so no failure
        /// reaches the caller. An unsuccessful status, an empty body, JSON that cannot be parsed, a
        /// missing tag or an empty asset list each simply end the method.
        /// </summary>
        public static async Task CheckForUpdatesAsync(string currentVersion, IWin32Window ownerForm = null)
        {
            // The skip file name is relative, so it is read and written in the process's current
            // working directory, which need not be the program folder.
            try
            {
                // читаем, какую версию уже пропустил пользователь
                string skipVersion = File.Exists(SKIP_VERSION_FILE) ? File.ReadAllText(SKIP_VERSION_FILE).Trim() : null;

                // SMO_RELEASE_URL points the check at another release server (a local stand-in).
                string url = Environment.GetEnvironmentVariable("SMO_RELEASE_URL") ?? $"https://api.github.com/repos/{GITHUB_REPO_OWNER}/{GITHUB_REPO_NAME}/releases/latest";
                // This client sets no timeout of its own, so the HttpClient default of 100 seconds
                // applies.
                var response = await _http.GetAsync(url);

                if (!response.IsSuccessStatusCode)
                {
                    Debug.WriteLine($"The GitHub API returned: {(int)response.StatusCode} {response.ReasonPhrase}");
                    return;
                }

                string json = await response.Content.ReadAsStringAsync();

                if (string.IsNullOrWhiteSpace(json))
                {
                    Debug.WriteLine("An empty response from the GitHub API");
                    return;
                }

                JObject release;
                try
                {
                    release = JObject.Parse(json);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Parsing error JSON: {ex.Message}");
                    // Math.Min keeps Substring in range when the body is shorter than 300
                    // characters.
                    Debug.WriteLine($"Start of response: {json.Substring(0, Math.Min(300, json.Length))}");
                    return;
                }

                string latestTag = release["tag_name"]?.ToString();
                if (string.IsNullOrEmpty(latestTag))
                    return;

                // Strips leading 'v' characters, so the tag 'v1.4.0' becomes '1.4.0', both for the
                // comparison and for the skip file.
                string latestVersion = latestTag.TrimStart('v');

                // Only a strictly newer release goes on. With current version '1.9', the tag
                // 'v1.10' compares 10 > 9 and proceeds, while '1.9.0' counts as equal to '1.9' and
                // stops here.
                if (CompareVersions(latestVersion, currentVersion) <= 0)
                    return;

                // Если эта версия уже была пропущена ранее — не показываем
                if (skipVersion == latestVersion)
                    return;

                JArray assets = release["assets"] as JArray;
                if (assets == null || assets.Count == 0)
                {
                    Debug.WriteLine("This release does not contain any assets");
                    return;
                }

                bool updateNow = false, dontShowAgain = false;
                string releaseNotes = release["body"]?.ToString() ?? "";

                // Falls back to the active form when no Form owner was passed. Invoke runs the
                // dialog synchronously on that form's thread, so the out flags are set before the
                // lines below read them.
                var ownerAsForm = ownerForm as Form ?? Form.ActiveForm;
                if (ownerAsForm != null && ownerAsForm.InvokeRequired)
                    ownerAsForm.Invoke(new MethodInvoker(() => ShowUpdateDialog(ownerForm, latestVersion, releaseNotes, out updateNow, out dontShowAgain)));
                else
                    ShowUpdateDialog(ownerForm, latestVersion, releaseNotes, out updateNow, out dontShowAgain);

                // Если пользователь выбрал "Больше не показывать" — запомним эту версию
                if (dontShowAgain)
                    File.WriteAllText(SKIP_VERSION_FILE, latestVersion);

                // Because PerformUpdate is awaited, the check finishes only after the script has
                // been launched and Application.Exit requested, or after an error box.
                if (updateNow)
                    await PerformUpdate(assets, currentVersion);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"The update check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Both flags are read before the using block disposes the form.
        /// </summary>
        private static void ShowUpdateDialog(IWin32Window owner, string version, string notes, out bool updateNow, out bool dontShowAgain)
        {
            using (var form = new UpdateConfirmForm(version, notes, true))
            {
                form.ShowDialog(owner);
                updateNow = form.UpdateNow;
                dontShowAgain = form.DontShowAgain;
            }
        }

        /// Скачивает все файлы ассетов последнего релиза с GitHub
        private static async Task PerformUpdate(JArray assets, string currentVersion)
        {
            // Any failure in this method ends in the message box below, and no script is written
            // or started.
            try
            {
                string tempDir = Path.GetTempPath();
                string currentExe = Application.ExecutablePath;
                string currentDir = Path.GetDirectoryName(currentExe);
                var downloaded = new List<string>();
                var targetFiles = new List<string>();

                foreach (var asset in assets)
                {
                    string fileName = asset["name"]?.ToString();
                    string downloadUrl = asset["browser_download_url"]?.ToString();
                    // Assets that lack a name or a download URL are skipped rather than failing
                    // the update.
                    if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(downloadUrl))
                        continue;

                    // Имя ассета должно быть простым именем файла без каталогов
                    if (fileName != Path.GetFileName(fileName) ||
                        fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                        fileName == "." || fileName == "..")
                        continue;

                    // Пропускаем отладочные файлы из релиза
                    if (fileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each asset is saved in the temp folder under its own name, overwriting any
                    // earlier file of that name.
                    string tempPath = Path.Combine(tempDir, fileName);

                    // ResponseHeadersRead streams the body to disk instead of buffering it in
                    // memory. A failed status throws, which goes to the message box and leaves any
                    // earlier downloads in temp.
                    using (var fileResp = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        fileResp.EnsureSuccessStatusCode();
                        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await fileResp.Content.CopyToAsync(fs);
                        }
                    }

                    downloaded.Add(tempPath);
                    targetFiles.Add(fileName);
                }

                // Reached when every asset was skipped, for example a release that holds only .pdb
                // and .xml files.
                if (downloaded.Count == 0)
                    throw new Exception("No files were found to update in this release.");

                // The script targets this process by its id. Because of -ErrorAction
                // SilentlyContinue, the script carries on if the process has already exited after
                // Application.Exit.
                int currentPid = Process.GetCurrentProcess().Id;
                var ps = new StringBuilder();
                // Попытаемся остановить текущий процесс (чтобы файлы не были заблокированы)
                ps.AppendLine($"$proc = Get-Process -Id {currentPid} -ErrorAction SilentlyContinue");
                ps.AppendLine("if ($proc) {");
                ps.AppendLine("    $proc | Stop-Process -Force");
                // небольшое ожидание после остановки процесса
                ps.AppendLine("    Start-Sleep -Seconds 1");
                ps.AppendLine("}");

                // Создаём папку бэкапа в корне с именем "backup v<Version>" и перемещаем старые файлы туда
                string backupFolder = Path.Combine(currentDir, "backup v" + currentVersion);
                // Doubling single quotes is how PowerShell escapes them inside single-quoted
                // literals: C:\My Mod's Tools is written as 'C:\My Mod''s Tools'. For version
                // '1.3', the backup folder is '<program folder>\backup v1.3'.
                string backupFolderEsc = backupFolder.Replace("'", "''");
                string currentDirEsc = currentDir.Replace("'", "''");

                ps.AppendLine($"$backupFolder = '{backupFolderEsc}'");
                // Test-Path means a second run for the same version reuses the folder, and -Force
                // on the moves overwrites earlier backups of the same files.
                ps.AppendLine("if (-not (Test-Path $backupFolder)) { New-Item -ItemType Directory -Path $backupFolder -Force | Out-Null }");

                // Only files named in this release are moved aside and replaced; other files in
                // the program folder are left as they are.
                foreach (var targetFile in targetFiles)
                {
                    string targetPath = Path.Combine(currentDir, targetFile);
                    string targetPathEsc = targetPath.Replace("'", "''");
                    string backupPathEsc = Path.Combine(backupFolder, targetFile).Replace("'", "''");

                    // Перемещаем старые файлы в backup (если они есть)
                    ps.AppendLine($"if (Test-Path '{targetPathEsc}') {{ Move-Item -LiteralPath '{targetPathEsc}' -Destination '{backupPathEsc}' -Force }}");
                }

                // Затем копируем новые файлы на место перемещённых
                foreach (var src in downloaded)
                {
                    string srcEsc = src.Replace("'", "''");
                    // Path.GetFileName(src) recovers the asset name, so each download goes back
                    // into the program folder under the same name its old copy was backed up from.
                    string dest = Path.Combine(currentDir, Path.GetFileName(src));
                    string destEsc = dest.Replace("'", "''");
                    ps.AppendLine($"Copy-Item -LiteralPath '{srcEsc}' -Destination '{destEsc}' -Force");
                }

                // Перезапускаем приложение
                string currentExeEsc = currentExe.Replace("'", "''");
                // The restart comes after all the copies, so the new executable is the one that is
                // launched.
                ps.AppendLine($"Start-Process -FilePath '{currentExeEsc}'");

                // Удаляем сам скрипт после выполнения
                ps.AppendLine("Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue");

                // The script has a fixed name in the temp folder, so a later update overwrites any
                // script left from an earlier one.
                string psPath = Path.Combine(tempDir, "update_temp.ps1");
                // The true argument writes a byte order mark, so Windows PowerShell reads the
                // script as UTF-8 and keeps non-ASCII characters in paths. Without the mark it
                // would read the file in the system code page.
                File.WriteAllText(psPath, ps.ToString(), new UTF8Encoding(true));

                // Запуск PowerShell (в скрытом окне)
                Process.Start(new ProcessStartInfo("powershell.exe", $"-ExecutionPolicy Bypass -WindowStyle Hidden -NonInteractive -File \"{psPath}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                // Даём скрипту запустить процесс и закрываемся
                Application.Exit();
            }
            catch (Exception ex)
            {
                // Reached before the script runs, so the program keeps running and its own files
                // are not touched.
                MessageBox.Show("Update error:\n" + ex.Message, "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Compares dot-separated parts as numbers and treats missing parts as 0, so '2' equals
        /// '2.0'. A part that is not a plain integer also counts as 0, so '2.0-beta' compares like
        /// '2.0'. Returns 1, -1 or 0.
        /// </summary>
        private static int CompareVersions(string v1, string v2)
        {
            var a = v1.Split('.');
            var b = v2.Split('.');
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < a.Length && int.TryParse(a[i], out int p) ? p : 0;
                int y = i < b.Length && int.TryParse(b[i], out int q) ? q : 0;
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }
    }

    /// Форма с выбором: обновить / отмена + чекбокс "Больше не показывать эту версию"
    public class UpdateConfirmForm : Form
    {
        /// <summary>
        /// Both flags stay false unless a button was clicked, so closing the window any other way
        /// reads as a cancel without skipping.
        /// </summary>
        public bool UpdateNow { get; private set; }
        public bool DontShowAgain { get; private set; }

        /// <summary>
        /// canDownload only enables or disables the Update button; ShowUpdateDialog always passes
        /// true.
        /// </summary>
        public UpdateConfirmForm(string newVersion, string releaseNotes, bool canDownload)
        {
            Text = "Update available";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(520, 380);

            var lbl = new Label
            {
                Text = $"A new version {newVersion} is available.\n\nUpdate the program now?",
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(480, 0),
                Location = new System.Drawing.Point(12, 12)
            };
            Controls.Add(lbl);
            // MaximumSize with width 480 and height 0 lets the label wrap and grow downward.
            // PerformLayout applies that size now, so lbl.Bottom reflects the wrapped height
            // before the notes box is placed under it.
            lbl.PerformLayout();

            // Release notes textbox placed below the label if there's content
            TextBox txtNotes = null;
            if (!string.IsNullOrWhiteSpace(releaseNotes))
            {
                // The notes box is read-only, borderless and control-coloured, so it reads like
                // static text but still scrolls vertically when the notes are long.
                txtNotes = new TextBox
                {
                    Text = releaseNotes,
                    ReadOnly = true,
                    TabStop = false,
                    Cursor = Cursors.Arrow,
                    BackColor = System.Drawing.SystemColors.Control,
                    BorderStyle = BorderStyle.None, // изначально без рамки
                    Location = new System.Drawing.Point(12, lbl.Bottom + 12),
                    Width = ClientSize.Width - 24,
                    Height = 200, // approximate height
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical
                };
                Controls.Add(txtNotes);
            }

            int yAfterContent = txtNotes != null ? txtNotes.Bottom : lbl.Bottom;

            // place buttons at fixed bottom positions
            int rightMargin = 12;
            int btnH = 28;
            // With the 520x380 client area, the buttons sit at y = 380 - 28 - 12 = 340. Cancel's x
            // is 520 - 90 - 12 = 418, and Update's x is 418 - 120 - 8 = 290.
            int yBtn = ClientSize.Height - btnH - rightMargin;

            var btnCancel = new Button { Text = "Cancel", Size = new System.Drawing.Size(90, btnH) };
            var btnUpdate = new Button { Text = "Update now", Size = new System.Drawing.Size(120, btnH), Enabled = canDownload };

            btnCancel.Location = new System.Drawing.Point(ClientSize.Width - btnCancel.Width - rightMargin, yBtn);
            btnUpdate.Location = new System.Drawing.Point(btnCancel.Left - btnUpdate.Width - 8, yBtn);

            var chkSkip = new CheckBox
            {
                Text = "Do not show for this version",
                AutoSize = true
            };
            // position chk on same row as buttons, vertically centered
            int yChk = yBtn + (btnH - chkSkip.Height) / 2;
            chkSkip.Location = new System.Drawing.Point(12, yChk);
            Controls.Add(chkSkip);

            Controls.Add(btnUpdate);
            Controls.Add(btnCancel);
            // Pressing Enter clicks Update and pressing Escape clicks Cancel, so both keys run the
            // handlers below.
            AcceptButton = btnUpdate;
            CancelButton = btnCancel;

            // Both handlers record the checkbox, so 'do not show' is kept even when the user
            // cancels.
            btnUpdate.Click += (s, e) => { UpdateNow = true; DontShowAgain = chkSkip.Checked; Close(); };
            btnCancel.Click += (s, e) => { UpdateNow = false; DontShowAgain = chkSkip.Checked; Close(); };
        }
    }
}
