namespace WslContainerd.Net.Abstractions
{
    /// <summary>
    /// 提权批量端口转发一条规则（仅端口号对，地址由批次公用 listen/connect）。
    /// </summary>
    public readonly record struct PortProxyMap(int ListenPort, int ConnectPort);
}
