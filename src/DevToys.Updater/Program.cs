/*
 * Runs the update in a small fixed dialog with no close box. When the dialog is shown, it checks
 * that the plan.json it was given lies in its own workspace and validates the plan. It also
 * confirms that the named process is the running toolbox, then signals "ready" and waits for the
 * toolbox to exit. Only if a "commit" file exists afterwards does it install and start the new
 * DevToys.exe; any failure is shown, logged when possible, and sets exit code 1.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DevToys.Updates;

namespace DevToys.Updater;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Exactly one argument, the plan path, is expected.
        if (args.Length != 1)
        {
            MessageBox.Show("请从个人工具箱的设置页发起更新，不要单独运行更新程序。", "个人工具箱更新");
            return;
        }
        using var window = new Form
        {
            Text = "个人工具箱更新",
            ClientSize = new Size(500, 130),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false
        };
        var label = new Label { Dock = DockStyle.Fill, Padding = new Padding(22), Text = "正在准备更新…" };
        window.Controls.Add(label);
        window.Shown += async (_, _) =>
        {
            string? logPath = null;
            try
            {
                var workspace = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))!;
                var plan = Path.GetFullPath(args[0]);
                if (!plan.Equals(Path.Combine(workspace, "plan.json"), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("更新任务位置与更新程序不一致。");
                }
                ToolboxUpdatePackage.RequireRegularPath(plan);
                var text = await File.ReadAllTextAsync(plan);
                var data = JsonSerializer.Deserialize<ToolboxUpdatePlan>(text) ?? throw new InvalidDataException("无法读取更新任务。");
                // The plan must name this same workspace, so it cannot point at a package staged
                // elsewhere.
                if (!Path.GetFullPath(data.Workspace).Equals(workspace, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("更新任务暂存目录不一致。");
                }
                ToolboxUpdateInstaller.ValidatePlan(data);
                // This is set only after validation; failures before this point are shown without
                // a log or recovery advice, and Report relies on it being set.
                logPath = Path.Combine(workspace, "update.log");

                using var parent = Process.GetProcessById(data.ProcessId);
                // Matching the UTC start time and the executable path rules out a reused process
                // ID that belongs to another program.
                if (parent.StartTime.ToUniversalTime().Ticks != data.ProcessStartTicks
                    || !string.Equals(parent.MainModule?.FileName, Path.Combine(data.TargetDirectory, "DevToys.exe"),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("待退出程序与更新任务不一致。");
                }

                Report("等待工具箱退出，请勿关闭电脑…");
                await File.WriteAllTextAsync(Path.Combine(workspace, "ready"), "ready");
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                try
                {
                    // The filter turns only the 60-second timeout into a TimeoutException.
                    await parent.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested)
                {
                    throw new TimeoutException("等待工具箱退出超时，程序文件尚未替换。");
                }
                // The exited toolbox must have left a commit file; without it nothing is
                // installed.
                if (!File.Exists(Path.Combine(workspace, "commit")))
                {
                    throw new InvalidOperationException("工具箱没有确认安装，本次更新已停止。");
                }
                await ToolboxUpdateInstaller.InstallAsync(data, Report);
                Report("正在打开新版工具箱…");
                var start = new ProcessStartInfo(Path.Combine(data.TargetDirectory, "DevToys.exe"))
                {
                    WorkingDirectory = data.TargetDirectory,
                    UseShellExecute = false
                };
                // The Process object is disposed at once, while the new toolbox keeps running.
                using var application = Process.Start(start) ?? throw new IOException("无法重新打开工具箱，请手动运行 DevToys.exe。");
            }
            catch (Exception exception)
            {
                var detail = "更新未完成：" + exception.Message;
                if (logPath is not null)
                {
                    try
                    {
                        File.AppendAllText(logPath, DateTimeOffset.Now.ToString("o") + " " + detail + Environment.NewLine, Encoding.UTF8);
                    }
                    catch (Exception logException) when (logException is IOException or UnauthorizedAccessException)
                    {
                        // A failed log write is added to the message instead of hiding the
                        // original error.
                        detail += "\n错误详情未能写入日志：" + logException.Message;
                    }
                    detail += "\n\n安装程序可能已替换部分文件，没有自动回退。请查看 update.log 和同目录的 setup.log，必要时手动运行已下载的 Setup.exe 安装到原目录；安装包不包含 Data。\n日志：" + logPath;
                }
                MessageBox.Show(window, detail, "个人工具箱更新失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
            finally
            {
                // Closing the window ends Application.Run, on success or failure.
                window.Close();
            }
            void Report(string text)
            {
                File.AppendAllText(logPath!, DateTimeOffset.Now.ToString("o") + " " + text + Environment.NewLine, Encoding.UTF8);
                // BeginInvoke queues the label change on the UI thread, so Report works from any
                // thread.
                window.BeginInvoke(new Action(() => label.Text = text));
            }
        };
        Application.Run(window);
    }
}
