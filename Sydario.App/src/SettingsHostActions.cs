/*
 * Static helpers for settings-related actions that share no state. A session id is read from, or
 * created in, a JSON file under a config folder. The model management and training windows are
 * opened with services from the App's DI container, and the app process is relaunched after a data
 * reset. A help box shows the assembly version. When model management closes, the required-models
 * gate is re-evaluated before the open main, workspace and settings windows refresh.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Services;
using Sydario.ModelTraining.API;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App
{
    /// <summary>内部静态工具集合（会话标识、模型管理、训练、重启与帮助），不含 UI 控件。</summary>
    internal static class SettingsHostActions
    {
        /// <summary>
        /// Holds the session.json payload. With default serializer options the JSON key must be
        /// "SessionId".
        /// </summary>
        private sealed class SessionConfig { public string SessionId { get; set; } = string.Empty; }

        /// <summary>
        /// Returns the stored id when the file holds a non-empty one; otherwise it writes a new
        /// GUID and returns it. Any exception (unreadable file, malformed JSON, no write access)
        /// returns a fresh GUID that is not saved, so the next call may get a different id.
        /// </summary>
        public static string GetOrCreatePersistentSessionId()
        {
            try
            {
                // SYDARIO_CONFIG_DIR overrides the location; when it is unset or blank, a config
                // folder next to the executable is used.
                var configDir = Environment.GetEnvironmentVariable("SYDARIO_CONFIG_DIR");
                if (string.IsNullOrWhiteSpace(configDir))
                    configDir = Path.Combine(AppContext.BaseDirectory, "config");
                var sessionFilePath = Path.Combine(configDir, "session.json");

                // The folder must exist before WriteAllText can create the file in it.
                if (!Directory.Exists(configDir))
                    Directory.CreateDirectory(configDir);

                if (File.Exists(sessionFilePath))
                {
                    var json = File.ReadAllText(sessionFilePath);
                    var config = JsonSerializer.Deserialize<SessionConfig>(json);
                    // A file whose JSON is null or whose SessionId is empty falls through and is
                    // overwritten with a new id.
                    if (config != null && !string.IsNullOrEmpty(config.SessionId))
                        return config.SessionId;
                }

                var newSessionId = Guid.NewGuid().ToString();
                var configObj = new SessionConfig { SessionId = newSessionId };
                var jsonNew = JsonSerializer.Serialize(configObj, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(sessionFilePath, jsonNew);
                return newSessionId;
            }
            catch
            {
                return Guid.NewGuid().ToString();
            }
        }

        public static void OpenModelManagementWindow(Window owner)
        {
            try
            {
                var window = new ModelManagementWindow { Owner = owner };
                // The handler runs after the window closes and awaits with ConfigureAwait(true),
                // so each refresh continues on the UI thread that owns these windows.
                window.Closed += async (_, __) =>
                {
                    try
                    {
                        // Without the App instance nothing is re-evaluated or refreshed.
                        if (Application.Current is not App app) return;
                        var gate = app.Services.GetService<IRequiredModelsGate>();
                        if (gate != null)
                            await gate.EvaluateAsync().ConfigureAwait(true);
                        if (owner is MainWindow main)
                            await main.RefreshRequiredModelsGateAsync().ConfigureAwait(true);
                        if (owner is WorkspaceWindow workspace)
                            await workspace.RefreshRequiredModelsUiAsync().ConfigureAwait(true);

                        foreach (Window w in Application.Current.Windows)
                        {
                            if (w is SettingsWindow sw)
                                await sw.RefreshModelPreferencesSummaryAsync().ConfigureAwait(true);
                        }
                    }
                    catch { }
                };
                // Non-modal, so this method returns at once and the refresh happens later in the
                // Closed handler.
                window.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开模型管理时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static void OpenModelTrainingWindow(Window owner)
        {
            try
            {
                // Returns without opening anything or showing an error when the current
                // application is not App.
                if (Application.Current is not App app) return;
                var services = app.Services;
                // GetRequiredService throws if a service is not registered, and the catch below
                // reports this as a message box.
                var logging = services.GetRequiredService<DependencyInjection.LoggingFactory>();
                var logger = logging.CreateAppLogger();
                var trainingService = services.GetRequiredService<IModelTrainingService>();
                var inference = services.GetRequiredService<IModelInferenceService>();
                var window = new ModelTrainingWindow(logger, trainingService, inference) { Owner = owner };
                window.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开训练管理时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>清除数据成功后退出并重新启动主程序（固定窗口布局，非唤回式）。</summary>
        public static void RestartToStartupAfterDataReset(Window? currentWindow = null)
        {
            try
            {
                // The shell is prepared before any relaunch or startup window is shown.
                if (Application.Current is App appShutdown && appShutdown.Shell is { } restartShell)
                    restartShell.PrepareForProcessRestart();

                // ProcessPath can be null, so the main module's file name is tried next.
                var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
                // Without a usable executable path, the app returns to its startup view in the
                // same process instead of restarting.
                if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                {
                    if (Application.Current is App app &&
                        app.Shell is { } shell)
                    {
                        shell.ShowStartupWindow();
                    }
                    else
                    {
                        var mw = new MainWindow();
                        mw.Show();
                        currentWindow?.Close();
                    }

                    return;
                }

                // The new instance is started first, so the current one shuts down only after a
                // successful launch. The working directory is the executable's folder.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory
                });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"数据已清除，但自动重启失败：{ex.Message}\n请手动重启应用。", "重启失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public static void ShowHelp(Window owner)
        {
            var version = GetAppVersion();
            MessageBox.Show(owner,
                $"Sydario-Windows\n版本：{version}\n\n" +
                "· 启动页：等待服务就绪后，点击「启动 Sydario」进入工作台。\n" +
                "· 设置：角色称呼、模型管理/训练、数据危险区等。\n" +
                "· 工作台：与助手对话；工具确认条会在需要时出现。",
                "帮助", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static string GetAppVersion()
        {
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v?.ToString() ?? "开发版";
            }
            catch
            {
                return "开发版";
            }
        }
    }
}
