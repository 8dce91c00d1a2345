/*
 * Registers the library's services with Microsoft.Extensions.DependencyInjection as singletons
 * after validating the options. The options instance, any run customizers, the command executors
 * and the container, image and network managers are all registered, so the container can build
 * WslContainerdRuntime from them. The port-proxy elevator comes from a factory that combines an
 * in-process elevator with an optional external helper process. The second overload adds a
 * caller-supplied logger and then delegates to the first.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Net.Elevation;
using WslContainerd.Net.Internal;

namespace WslContainerd.Net
{
    /// <summary>
    /// 依赖注入扩展方法
    /// </summary>
    public static class WslContainerdNetServiceCollectionExtensions
    {
        /// <summary>
        /// 添加 WslContainerd.Net 服务
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <param name="options">WslContainerd 配置选项</param>
        /// <param name="runCustomizers">可选的容器运行参数自定义器集合</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddWslContainerdNet(
            this IServiceCollection services,
            WslContainerdOptions options,
            IEnumerable<IContainerRunCustomizer>? runCustomizers = null)
        {
            // Validation runs before anything is added in this overload, so invalid arguments
            // leave the collection unchanged.
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(options);

            if (string.IsNullOrWhiteSpace(options.WslDistributionName))
            {
                throw new ArgumentException("WslDistributionName is required.", nameof(options));
            }

            // 注册配置选项
            services.AddSingleton(options);

            // 注册容器运行自定义器
            if (runCustomizers != null)
            {
                // Each customizer is added as its own IContainerRunCustomizer singleton, so
                // consumers can resolve them together as IEnumerable<IContainerRunCustomizer> in
                // the order given.
                foreach (var customizer in runCustomizers)
                {
                    services.AddSingleton(customizer);
                }
            }

            // 注册核心服务
            services.AddSingleton<WSLCommandExecutor>();
            services.AddSingleton<WSLEnvironmentChecker>();
            services.AddSingleton<ContainerdServiceManager>();
            services.AddSingleton<INerdctlExecutor, NerdctlExecutor>();
            services.AddSingleton<CtrExecutor>();
            services.AddSingleton<IContainerLifecycleManager, ContainerLifecycleManager>();
            services.AddSingleton<IContainerImageManager, ContainerImageManager>();

            // 端口代理提升 (UAC) - 内联提权 + 可选的外部helper进程；组合根负责选方式
            services.AddSingleton<IPortProxyElevator>(sp =>
            {
                // The factory runs when IPortProxyElevator is first resolved, so the helper file
                // check happens then, not at registration.
                var opts = sp.GetRequiredService<WslContainerdOptions>();
                // This overload registers no logger; one must already be in the collection, or
                // GetRequiredService throws here on first resolution.
                var log = sp.GetRequiredService<IWslContainerdLogger>();
                var inProcess = new InProcessPortProxyElevator();
                IPortProxyElevator? external = null;
                // The external elevator is created only when ElevationHelperPath is non-blank and
                // the file exists; otherwise the composite receives null for it.
                if (!string.IsNullOrWhiteSpace(opts.ElevationHelperPath) && File.Exists(opts.ElevationHelperPath))
                {
                    external = new ExternalProcessPortProxyElevator(opts.ElevationHelperPath, opts.WslDistributionName, log);
                }
                return new CompositePortProxyElevator(inProcess, external, log);
            });

            services.AddSingleton<IContainerNetworkManager, ContainerNetworkManager>();
            services.AddSingleton<IContainerRuntimeOrchestrator, ContainerRuntimeOrchestrator>();

            // 注册统一服务
            services.AddSingleton<IWslContainerdRuntime, WslContainerdRuntime>();

            return services;
        }

        /// <summary>
        /// 添加 WslContainerd.Net 服务（带自定义 Logger）
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <param name="options">WslContainerd 配置选项</param>
        /// <param name="logger">自定义 logger</param>
        /// <param name="runCustomizers">可选的容器运行参数自定义器集合</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddWslContainerdNet(
            this IServiceCollection services,
            WslContainerdOptions options,
            IWslContainerdLogger logger,
            IEnumerable<IContainerRunCustomizer>? runCustomizers = null)
        {
            // 注册自定义 logger
            services.AddSingleton(logger);

            // 调用通用注册方法
            return AddWslContainerdNet(services, options, runCustomizers);
        }
    }
}
