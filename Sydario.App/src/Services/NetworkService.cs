/*
 * Answers connectivity questions for the app: whether an interface is up, whether an outside host
 * replies, the local IPv4 address, the link speed, and whether a local TCP port is taken. Blocking
 * system calls run on the thread pool via Task.Run. No method lets an exception escape: the bool
 * methods return false, and the string methods return a message containing the exception text. The
 * info, IP and speed methods first call IsNetworkAvailableAsync and return a fixed text when it
 * reports false.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sydario.App.Services;

/// <summary>
/// 网络服务实现类
/// </summary>
public class NetworkService : INetworkService
{
    /// <summary>
    /// 检查网络连接状态
    /// </summary>
    public async Task<bool> IsNetworkAvailableAsync()
    {
        try
        {
            return await Task.Run(() =>
            {
                // True when some interface is marked up. It says nothing about reaching outside
                // hosts, which is what CanReachInternetAsync checks.
                return NetworkInterface.GetIsNetworkAvailable();
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 获取网络信息
    /// </summary>
    public async Task<string> GetNetworkInfoAsync()
    {
        try
        {
            var isAvailable = await IsNetworkAvailableAsync();
            if (!isAvailable)
            {
                return "网络不可用";
            }

            var interfaces = await Task.Run(() => NetworkInterface.GetAllNetworkInterfaces());
            // Only interfaces that are up and not loopback count. The first in system order is
            // reported, together with its first IPv4 unicast address.
            var activeInterfaces = interfaces.Where(ni => 
                ni.OperationalStatus == OperationalStatus.Up && 
                ni.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();

            if (!activeInterfaces.Any())
            {
                return "未找到活跃的网络接口";
            }

            var firstInterface = activeInterfaces.First();
            var ipAddress = firstInterface.GetIPProperties().UnicastAddresses
                .FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;

            if (ipAddress != null)
            {
                // Speed is in bits per second and integer-divided to Mbps: 1,000,000,000 gives
                // "1000 Mbps" and 1,500,000 gives "1 Mbps". A speed of 0 or less shows the unknown
                // text.
                var speed = firstInterface.Speed > 0 ? $"{firstInterface.Speed / 1000000} Mbps" : "未知";
                return $"网络接口: {firstInterface.Name}, IP: {ipAddress}, 速度: {speed}";
            }

            // Reached when the chosen interface has no IPv4 address, for example when it is IPv6
            // only; its operational status is reported instead.
            return $"网络接口: {firstInterface.Name}, 状态: {firstInterface.OperationalStatus}";
        }
        catch (Exception ex)
        {
            return $"获取网络信息异常: {ex.Message}";
        }
    }

    /// <summary>
    /// 检查网络连通性（ping测试）
    /// </summary>
    public async Task<bool> CanReachInternetAsync()
    {
        try
        {
            return await Task.Run(async () =>
            {
                try
                {
                    using var client = new System.Net.Http.HttpClient();
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    // The request races a 5-second delay. On timeout the method returns false
                    // without awaiting the request. A reply counts only if its trimmed body equals
                    // the expected marker text exactly.
                    var task = client.GetStringAsync("http://www.msftconnecttest.com/connecttest.txt");
                    var completedTask = await Task.WhenAny(task, Task.Delay(5000, cts.Token));
                    
                    if (completedTask == task)
                    {
                        var result = await task;
                        return result.Trim() == "Microsoft Connect Test";
                    }
                    
                    return false;
                }
                catch
                {
                    return false;
                }
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 获取本地IP地址
    /// </summary>
    public async Task<string> GetLocalIpAddressAsync()
    {
        try
        {
            var isAvailable = await IsNetworkAvailableAsync();
            if (!isAvailable)
            {
                return "网络不可用";
            }

            return await Task.Run(() =>
            {
                // Resolves the machine's own host name and takes the first IPv4 entry, which need
                // not be the interface GetNetworkInfoAsync reports.
                var host = Dns.GetHostEntry(Dns.GetHostName());
                var ipAddress = host.AddressList.FirstOrDefault(ip => 
                    ip.AddressFamily == AddressFamily.InterNetwork);
                
                return ipAddress?.ToString() ?? "无法获取本地IP地址";
            });
        }
        catch (Exception ex)
        {
            return $"获取本地IP异常: {ex.Message}";
        }
    }

    /// <summary>
    /// 获取当前网络速度
    /// </summary>
    public async Task<string> GetNetworkSpeedAsync()
    {
        try
        {
            var isAvailable = await IsNetworkAvailableAsync();
            if (!isAvailable)
            {
                return "网络不可用";
            }

            return await Task.Run(() =>
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                // Uses the same interface filter as GetNetworkInfoAsync and the same integer
                // division to Mbps.
                var activeInterface = interfaces.FirstOrDefault(ni => 
                    ni.OperationalStatus == OperationalStatus.Up && 
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);

                if (activeInterface != null && activeInterface.Speed > 0)
                {
                    var speedMbps = activeInterface.Speed / 1000000;
                    return (string?)$"{speedMbps} Mbps";
                }

                return "无法获取网络速度";
            });
        }
        catch (Exception ex)
        {
            return $"获取网络速度异常: {ex.Message}";
        }
    }

    /// <summary>
    /// 检查端口是否可用
    /// </summary>
    public async Task<bool> IsPortAvailableAsync(int port)
    {
        try
        {
            return await Task.Run(() =>
            {
                try
                {
                    using var listener = new System.Net.Sockets.TcpClient();
                    // Tests the port by connecting to it on loopback. A successful connect means
                    // something is listening, so the result is false. A SocketException, such as
                    // connection refused, means the port is free, so true. Other errors, for
                    // example port 70000 raising ArgumentOutOfRangeException, reach the outer
                    // catch and also give false.
                    listener.Connect("127.0.0.1", port);
                    listener.Close();
                    return false; // 端口被占用
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return true; // 端口可用
                }
            });
        }
        catch
        {
            return false;
        }
    }
}
