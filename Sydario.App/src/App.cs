/*
 * Starts and stops the desktop process around a single-instance guard. Startup builds the
 * dependency container and then starts background work that draws on it: hosted services, tool
 * registration followed by routing data, and restoring the local user's active models. The last
 * two run on the thread pool and log their own failures. The tray shell is created only after the
 * base startup has run, and is then told whether launch is possible. Exit tears things down in
 * this order: the document vision worker, the hosted services under a time limit, the tray, then
 * the guard.
 */
#pragma warning disable 1591

namespace Sydario.App {
    using Sydario.App.DependencyInjection;
    using Sydario.App.Services;
    using Sydario.App.Shell;
    using Sydario.App.Utils;
    using Sydario.App.ViewModels;
    using Sydario.DocumentVision.Engines;
    using Sydario.IntelligentRouting.Bootstrap;
    using Sydario.IntelligentRouting.Tools;
    using Sydario.ModelTraining.Services;
    using Microsoft.Extensions.DependencyInjection;
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        /// <summary>
        /// 依赖注入服务提供程序
        /// </summary>
        public IServiceProvider Services { get; private set; }
        
        /// <summary>
        /// 托盘壳
        /// </summary>
        public AppShell Shell { get; private set; }

        /// <summary>
        /// 重写 OnStartup 进行依赖注入初始化
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {
            System.Action activateExistingWindow;
            // A second instance shows a notice and shuts down before any logging or container
            // setup, so Services and Shell stay null when its OnExit runs.
            if (!SingleInstanceGuard.TryAcquire(out activateExistingWindow))
            {
                MessageBox.Show(
                    "Sydario 已在运行。\n\n已尝试唤起现有窗口。",
                    "Sydario",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Any exception that escapes the steps below is logged and shown with its type and
            // stack trace. The guard is then released and the app shuts down.
            try {
                // 在应用程序启动期间需要调用的代码
                StartupLogger.Initialize();
                StartupLogger.LogInfo("正在启动 Sydario.App...");

                // 构建 DI 容器
                StartupLogger.LogInfo("正在配置依赖注入...");
                var services = new ServiceCollection();
                // AddApplicationServices registers what is resolved later in this method, so it
                // must run before BuildServiceProvider, and that must run before every GetService
                // call.
                services.AddApplicationServices();

                // 创建服务提供程序
                StartupLogger.LogInfo("正在构建服务提供程序...");
                Services = services.BuildServiceProvider();
                StartupLogger.LogInfo("服务提供程序构建完成");

                // 启动所有后台服务
                try
                {
                    // A failure thrown by this call is logged and startup continues with whatever
                    // services did start.
                    HostedServiceBootstrap.StartAllAsync(Services);
                }
                catch (Exception hsex)
                {
                    StartupLogger.LogError(hsex, "后台服务启动失败（将以降级继续）");
                }

                // 启动工具注册初始化
                {
                    try
                    {
                        StartupLogger.LogInfo("初始化智能路由工具注册...");

                        // 启动工具注册初始化
                        var toolRegistrationService = Services.GetService<IToolRegistrationService>();
                        // Tool registration is skipped without any log entry when the service is
                        // not registered.
                        if (toolRegistrationService != null)
                        {
                            // 在后台线程中完成注册，防止UI阻塞
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    // Routing data is ensured only when registration reports
                                    // success. A false result logs an error and leaves routing
                                    // data untouched.
                                    if (await toolRegistrationService.InitializeAllToolsAsync())
                                    {
                                        StartupLogger.LogInfo("智能路由工具注册完成");

                                        // 初始化智能路由数据
                                        await IntelligentRoutingBootstrap.EnsureRoutingDataAsync(Services);
                                    }
                                    else
                                    {
                                        StartupLogger.LogError(new Exception("工具注册失败"), "智能路由工具注册失败");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    StartupLogger.LogError(ex, "工具注册过程中发生错误");
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        StartupLogger.LogError(ex, "工具注册初始化失败");
                    }
                }

                // 启动时恢复当前用户已激活的模型到推理引擎
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var identity = Services.GetService<Services.ILocalUserIdentityService>();
                        var deploy = Services.GetService<ModelDeploymentBootstrapService>();
                        // Restoring needs both a non-empty user id and the deployment service. If
                        // either is missing, nothing is restored and nothing is logged.
                        if (!string.IsNullOrEmpty(identity?.UserId) && deploy != null)
                        {
                            var count = await deploy.RestoreActiveModelsForUserAsync(identity.UserId);
                            StartupLogger.LogInfo($"已恢复 {count} 个用户训练模型到推理引擎");
                        }
                    }
                    catch (Exception ex)
                    {
                        StartupLogger.LogError(ex, "启动时恢复用户训练模型失败");
                    }
                });

                // 调用基类的 OnStartup
                StartupLogger.LogInfo("正在调用基类 OnStartup...");
                // The base OnStartup runs after the background tasks are queued and before the
                // tray shell is created.
                base.OnStartup(e);

                // 初始化托盘壳
                Shell = new AppShell();
                Shell.Initialize();

                // An action handed back by a successful acquire runs only after the tray shell
                // exists. A null action is skipped.
                if (activateExistingWindow != null)
                    activateExistingWindow();

                // Readiness is reported only if the startup view model resolves; otherwise the
                // shell is never notified.
                var startupVm = Services.GetService<StartupViewModel>();
                if (startupVm != null) {
                    Shell.NotifyServicesReady(startupVm.CanLaunchSydario);
                }

                StartupLogger.LogInfo("应用程序启动完成（托盘壳已初始化）");
            } catch (Exception ex) {
                StartupLogger.LogError(ex, "应用程序启动失败");
                // 显示错误消息
                MessageBox.Show(
                    $"应用程序启动失败:\n\n错误: {ex.Message}\n\n类型: {ex.GetType().Name}\n\n堆栈跟踪:\n{ex.StackTrace}",
                    "启动错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // The guard is released here, before Shutdown, because a failed startup still
                // acquired it.
                SingleInstanceGuard.Release();
                // 关闭应用程序
                Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                var svc = Services;
                if (svc != null)
                {
                    // The worker is disposed before the hosted services stop. Each teardown step
                    // has its own catch, so one failure does not skip the steps after it.
                    var worker = svc.GetService<DocumentVisionWorkerClient>();
                    worker?.Dispose();
                }
            }
            catch
            {
                // 退出阶段不抛异常
            }

            // 停止所有后台服务
            // 使用显式超时避免进程退出时服务无法响应导致阻塞
            try
            {
                var svc = Services;
                if (svc != null)
                {
                    // The token cancels after 5 seconds and the wait gives up after 6, which
                    // leaves StopAllAsync one extra second to react to cancellation. If it still
                    // has not finished, a message is logged and exit continues without it.
                    using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    var stopTask = Task.Run(() => HostedServiceBootstrap.StopAllAsync(svc, stopCts.Token));
                    if (!stopTask.Wait(TimeSpan.FromSeconds(6)))
                    {
                        StartupLogger.LogInfo("后台服务停止超时，继续退出进程");
                    }
                }
            }
            catch
            {
                // 退出阶段不抛异常
            }

            try
            {
                Shell?.DisposeTray();
            }
            catch
            {
                // 退出阶段不抛异常
            }

            // Release runs on every exit path, including the one taken by a second instance.
            SingleInstanceGuard.Release();
            base.OnExit(e);
        }
    }
}

#pragma warning restore 1591
