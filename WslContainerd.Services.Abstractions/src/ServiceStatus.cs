using System;

namespace WslContainerd.Services.Abstractions
{
    /// <summary>
    /// 服务状态
    /// </summary>
    public class ServiceStatus
    {
        /// <summary>
        /// 服务名称
        /// </summary>
        public string ServiceName { get; set; } = string.Empty;

        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// 服务状态
        /// </summary>
        public ServiceState State { get; set; }

        /// <summary>
        /// 状态描述
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;

        /// <summary>
        /// 端口（如果适用）
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 是否健康
        /// </summary>
        public bool IsHealthy { get; set; }

        /// <summary>
        /// 版本信息
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// 健康检查消息
        /// </summary>
        public string HealthCheckMessage { get; set; } = string.Empty;

        /// <summary>
        /// 创建服务状态
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        /// <param name="displayName">显示名称</param>
        /// <param name="state">服务状态</param>
        /// <param name="message">状态描述</param>
        public ServiceStatus(string serviceName, string displayName, ServiceState state, string message = "")
        {
            ServiceName = serviceName;
            DisplayName = displayName;
            State = state;
            // Storing null here is not rejected, and interpolation then prints it as empty text.
            // Port stays 0 and IsHealthy stays false unless set afterwards.
            Message = message;
            // Overwrites the DateTime.Now already set by the property initializer, so the
            // timestamp reflects when the constructor finished. It is local time, not UTC, so
            // comparisons across time zones or DST changes can be off.
            LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// 创建空的服务状态
        /// </summary>
        public ServiceStatus()
        {
        }

        /// <summary>
        /// 转换为字符串
        /// </summary>
        /// <returns>字符串表示</returns>
        public override string ToString()
        {
            // Uses DisplayName, not ServiceName, so an instance made with the parameterless
            // constructor prints as ": Unknown - " because both strings default to empty. Port,
            // health and version are left out of the one-line summary.
            return $"{DisplayName}: {State} - {Message}";
        }
    }

    /// <summary>
    /// 服务状态枚举
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// 未知状态
        /// </summary>
        Unknown,

        /// <summary>
        /// 正在启动
        /// </summary>
        Starting,

        /// <summary>
        /// 运行中
        /// </summary>
        Running,

        /// <summary>
        /// 正在停止
        /// </summary>
        Stopping,

        /// <summary>
        /// 已停止
        /// </summary>
        Stopped,

        /// <summary>
        /// 错误
        /// </summary>
        Error,

        /// <summary>
        /// 警告
        /// </summary>
        Warning,

        /// <summary>
        /// 服务未安装
        /// </summary>
        NotInstalled
    }
}
