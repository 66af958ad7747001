/*
 * Shows a fixed-size dark dialog that runs one update-and-launch pass of LauncherService and
 * mirrors its progress. A pass starts when the form is first shown and again from the retry
 * button. StartUpdateFlowAsync creates the cancellation source and gives the service a Progress<T>
 * created on the UI thread, so each report is handled by OnProgressReported on that thread. It
 * then renders the final LaunchResult. Progress reports and results both pass version and notes
 * text through ApplyManifestMeta. The _cts field is shared with OnFormClosing, which cancels any
 * pass still running when the window closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MageLauncher
{
    internal sealed class LauncherForm : Form
    {
        private readonly Panel _headerPanel;
        private readonly Panel _accentBar;
        private readonly PictureBox _logoBox;
        private readonly Label _titleLabel;
        private readonly Label _subtitleLabel;
        private readonly Label _versionLabel;
        private readonly Label _statusLabel;
        private readonly Label _hintLabel;
        private readonly ProgressBar _progressBar;
        private readonly GroupBox _notesGroup;
        private readonly TextBox _notesTextBox;
        private readonly Button _retryButton;
        private readonly Button _closeButton;
        /// <summary>
        /// Cancellation source of the current pass; each pass replaces it, and it is set to null
        /// once the form starts closing.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Places every control at fixed pixel positions inside the fixed 620 by 430 window, so
        /// moving one control means checking its neighbours by hand.
        /// </summary>
        public LauncherForm()
        {
            Text = "Mage Launcher";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Width = 620;
            Height = 430;

            Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point, 129);
            BackColor = Color.FromArgb(43, 45, 50);
            ForeColor = Color.Silver;
            // Loaded before the logo box is built because the logo reuses this icon as its image.
            Icon = LoadLauncherIcon();

            _headerPanel = new Panel
            {
                Left = 0,
                Top = 0,
                Width = 620,
                Height = 88,
                BackColor = Color.FromArgb(35, 36, 40)
            };

            // Placed at Top 84 with height 4, so its rectangle overlaps the last four pixels of
            // the 88-pixel header panel.
            _accentBar = new Panel
            {
                Left = 0,
                Top = 84,
                Width = 620,
                Height = 4,
                BackColor = Color.FromArgb(92, 149, 228)
            };

            _logoBox = new PictureBox
            {
                Left = 18,
                Top = 18,
                Width = 52,
                Height = 52,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = Icon != null ? Icon.ToBitmap() : null
            };

            _titleLabel = new Label
            {
                AutoSize = false,
                Left = 82,
                Top = 16,
                Width = 510,
                Height = 32,
                Font = new Font("맑은 고딕", 15F, FontStyle.Bold, GraphicsUnit.Point, 129),
                ForeColor = Color.Gainsboro,
                Text = "Mage Launcher"
            };

            _subtitleLabel = new Label
            {
                AutoSize = false,
                Left = 84,
                Top = 48,
                Width = 350,
                Height = 20,
                ForeColor = Color.DarkGray,
                Text = "체크섬 기반 자동 업데이트"
            };

            // Right-aligned in the header and keeps its placeholder text until ApplyManifestMeta
            // receives a non-blank version.
            _versionLabel = new Label
            {
                AutoSize = false,
                Left = 360,
                Top = 48,
                Width = 236,
                Height = 20,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.DarkGray,
                Text = "버전 확인 중..."
            };

            _statusLabel = new Label
            {
                AutoSize = false,
                Left = 24,
                Top = 108,
                Width = 560,
                Height = 26,
                Font = new Font("맑은 고딕", 10F, FontStyle.Bold, GraphicsUnit.Point, 129),
                ForeColor = Color.Gainsboro,
                Text = "업데이트 확인 중..."
            };

            // The 0 to 100 range matches the percentages LauncherService reports;
            // OnProgressReported clamps values outside it because setting Value out of range
            // throws.
            _progressBar = new ProgressBar
            {
                Left = 24,
                Top = 138,
                Width = 560,
                Height = 20,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Style = ProgressBarStyle.Continuous
            };

            _hintLabel = new Label
            {
                AutoSize = false,
                Left = 24,
                Top = 164,
                Width = 560,
                Height = 24,
                ForeColor = Color.FromArgb(176, 179, 186),
                Text = "잠시만 기다려 주세요."
            };

            _notesGroup = new GroupBox
            {
                Left = 24,
                Top = 198,
                Width = 560,
                Height = 146,
                Text = "업데이트 노트",
                ForeColor = Color.Silver,
                BackColor = Color.FromArgb(43, 45, 50)
            };

            // ApplyManifestMeta compares against this same placeholder literal, so changing one
            // requires changing the other.
            _notesTextBox = new TextBox
            {
                Left = 12,
                Top = 24,
                Width = 536,
                Height = 108,
                ReadOnly = true,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(33, 35, 39),
                ForeColor = Color.FromArgb(221, 223, 227),
                Text = "노트 없음"
            };

            _notesGroup.Controls.Add(_notesTextBox);

            _retryButton = CreateActionButton("재시도", 390, 352, Color.FromArgb(68, 121, 198));
            _closeButton = CreateActionButton("닫기", 486, 352, Color.FromArgb(93, 96, 104));

            // Starts disabled because the Shown handler begins a pass; it is enabled again only
            // after a failed result or an unexpected exception.
            _retryButton.Enabled = false;
            _retryButton.Click += async delegate { await StartUpdateFlowAsync(); };
            _closeButton.Click += delegate { Close(); };

            _headerPanel.Controls.Add(_logoBox);
            _headerPanel.Controls.Add(_titleLabel);
            _headerPanel.Controls.Add(_subtitleLabel);
            _headerPanel.Controls.Add(_versionLabel);

            Controls.Add(_headerPanel);
            Controls.Add(_accentBar);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
            Controls.Add(_hintLabel);
            Controls.Add(_notesGroup);
            Controls.Add(_retryButton);
            Controls.Add(_closeButton);

            // The first pass starts on Shown rather than in the constructor, so the window is
            // already visible while the manifest is fetched.
            Shown += async delegate { await StartUpdateFlowAsync(); };
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Shared style for the two footer buttons, which differ only in text, position and
        /// background; UseVisualStyleBackColor false lets the flat background colour take effect.
        /// </summary>
        private static Button CreateActionButton(string text, int left, int top, Color backColor)
        {
            return new Button
            {
                Left = left,
                Top = top,
                Width = 92,
                Height = 32,
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = backColor,
                ForeColor = Color.White,
                UseVisualStyleBackColor = false,
                FlatAppearance =
                {
                    BorderSize = 0
                }
            };
        }

        private async Task StartUpdateFlowAsync()
        {
            // Disabling retry first keeps a second click from starting another pass while this one
            // runs.
            _retryButton.Enabled = false;
            _statusLabel.ForeColor = Color.Gainsboro;
            // Cancels and disposes the previous source so a pass that may still be running stops
            // before its replacement starts, and two passes do not write to the same controls.
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
            }

            _cts = new CancellationTokenSource();
            // Progress<T> captures the current synchronization context when it is constructed, so
            // it must be created here on the UI thread; reports from the service's background
            // continuations are then posted back and handled by OnProgressReported.
            Progress<LauncherProgress> progress = new Progress<LauncherProgress>(OnProgressReported);
            // A new service is created for each pass, rooted at the executable's folder, so the
            // config file is read again on every retry.
            LauncherService service = new LauncherService(AppDomain.CurrentDomain.BaseDirectory);

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which every control update below
                // requires.
                LaunchResult result = await service.RunAsync(progress, _cts.Token).ConfigureAwait(true);
                await Task.Yield(); // progress reports still queued on the UI thread run first, not over the result
                if (result.Success)
                {
                    _statusLabel.ForeColor = Color.FromArgb(146, 205, 106);
                    _statusLabel.Text = string.IsNullOrWhiteSpace(result.Message) ? "실행 완료" : result.Message;
                    _hintLabel.Text = "프로그램을 실행했습니다. 이 창은 2.8초 후 닫힙니다.";
                    // Blank version or notes in the result leave what earlier progress reports
                    // already displayed.
                    ApplyManifestMeta(result.RemoteVersion, result.Notes);
                    _progressBar.Value = 100;
                    // Keeps the success message visible before closing the launcher; this wait
                    // does not observe the cancellation token.
                    await Task.Delay(2800).ConfigureAwait(true);
                    Close();
                }
                else
                {
                    _statusLabel.ForeColor = Color.FromArgb(229, 96, 96);
                    _statusLabel.Text = "실패";
                    _hintLabel.Text = result.Message;
                    ApplyManifestMeta(result.RemoteVersion, result.Notes);
                    _retryButton.Enabled = true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from closing the window or from a newer pass; retry is not
                // re-enabled on this path.
                _statusLabel.ForeColor = Color.DarkGray;
                _statusLabel.Text = "취소됨";
                _hintLabel.Text = "작업이 취소되었습니다.";
            }
            catch (Exception ex)
            {
                // Any other exception escaping the service ends up here and, unlike cancellation,
                // re-enables retry.
                _statusLabel.ForeColor = Color.FromArgb(229, 96, 96);
                _statusLabel.Text = "오류";
                _hintLabel.Text = ex.Message;
                _retryButton.Enabled = true;
            }
        }

        private void OnProgressReported(LauncherProgress update)
        {
            // Null reports carry nothing to display and are ignored.
            if (update == null)
            {
                return;
            }

            // Every report resets the status to the in-progress text and colour, replacing a red
            // or green state left from an earlier pass.
            _statusLabel.ForeColor = Color.Gainsboro;
            _statusLabel.Text = "업데이트 진행 중";
            _hintLabel.Text = update.Message ?? string.Empty;
            ApplyManifestMeta(update.RemoteVersion, update.Notes);

            // Clamp example: a report of 120 becomes 100 and one of -5 becomes 0.
            int percent = update.Percent;
            if (percent < _progressBar.Minimum)
            {
                percent = _progressBar.Minimum;
            }
            if (percent > _progressBar.Maximum)
            {
                percent = _progressBar.Maximum;
            }
            _progressBar.Value = percent;
        }

        private void ApplyManifestMeta(string remoteVersion, string notes)
        {
            // A blank version leaves the label unchanged, so a later report without a version does
            // not erase one already shown.
            if (!string.IsNullOrWhiteSpace(remoteVersion))
            {
                _versionLabel.Text = "서버 버전: " + remoteVersion.Trim();
            }

            // Non-blank notes replace the box text. Blank notes keep earlier notes, and the box
            // shows the placeholder only when it is empty or already holds the placeholder.
            if (!string.IsNullOrWhiteSpace(notes))
            {
                _notesTextBox.Text = NormalizeNewlines(notes.Trim());
            }
            else if (string.IsNullOrWhiteSpace(_notesTextBox.Text) || _notesTextBox.Text == "노트 없음")
            {
                _notesTextBox.Text = "노트 없음";
            }
        }

        /// <summary>
        /// Tries three sources in turn: the icon of the running executable, an .ico file beside it,
        /// then the stock application icon. The result is therefore never null.
        /// </summary>
        private static Icon LoadLauncherIcon()
        {
            try
            {
                Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null)
                {
                    return icon;
                }
            }
            catch
            {
                // fallback below
            }

            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mage.ico");
                if (File.Exists(iconPath))
                {
                    // Cloned before the using block disposes the loaded icon, so the caller owns a
                    // separate icon object.
                    using (Icon loadedIcon = new Icon(iconPath))
                    {
                        return (Icon)loadedIcon.Clone();
                    }
                }
            }
            catch
            {
                // ignore
            }

            return SystemIcons.Application;
        }

        /// <summary>
        /// CRLF is folded to LF before lone CR is handled; in the other order, "\r\n" would become
        /// two line breaks. Example: "a\r\nb\rc\nd" ends up as four lines joined by
        /// Environment.NewLine, which a multiline TextBox needs in order to break lines.
        /// </summary>
        private static string NormalizeNewlines(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", Environment.NewLine);
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Setting the field to null after disposal keeps StartUpdateFlowAsync from cancelling
            // an already disposed source if it runs again.
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
        }
    }
}
