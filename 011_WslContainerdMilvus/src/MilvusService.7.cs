using WslContainerd.Services.Abstractions;
using WslContainerd.Milvus.Models;
using WslContainerd.Net.Abstractions;
using Milvus.Client;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;

namespace WslContainerd.Milvus;

/// <summary>
/// Milvus向量数据库服务模块实现
/// </summary>
public partial class MilvusService : IMilvusService, IServiceModule
{
}
