/*
 * Runs the launcher form on a dedicated STA thread with no launcher.config.json beside the test
 * binaries, then checks that the form ends its startup flow in a visible failure that names the
 * config file and enables the 재시도 button.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MageLauncher.Tests
{
    public sealed class LauncherFormTests
    {
        [Fact]
        public void ShownFormRunsTheFlowAndShowsTheFailure()
        {
            // Removing the config file is what drives the flow into its failure path.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.config.json"));
            string[] texts = null;
            bool retryEnabled = false;
            // WinForms controls need an STA thread with a message pump, so the form lives entirely
            // on this thread.
            Thread ui = new Thread(() =>
            {
                using (LauncherForm form = new LauncherForm())
                {
                    Button retry = form.Controls.OfType<Button>().Single(b => b.Text == "재시도");
                    form.Show();
                    // Pumps messages for up to 100 × 50 ms = 5 s until the flow re-enables the
                    // retry button.
                    for (int i = 0; i < 100 && !retry.Enabled; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                    // Extra wait and pump so label updates posted after the button change are
                    // applied before reading them.
                    Thread.Sleep(100);
                    Application.DoEvents();
                    texts = form.Controls.OfType<Label>().Select(l => l.Text).ToArray();
                    retryEnabled = retry.Enabled;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();

            Assert.True(retryEnabled);
            Assert.Contains("실패", texts);
            Assert.Contains(texts, t => t.StartsWith("launcher.config.json", StringComparison.Ordinal));
        }
    }
}
