using System.Text.Json;
using Sydario.Memory.Core;
using Sydario.Memory.Models;
using Sydario.Memory.Storage;

namespace Sydario.Memory.Integration;

/// <summary>
/// 冲突类型
/// </summary>
public enum ConflictType
{
    /// <summary>
    /// 事实性内容冲突
    /// </summary>
    Factual,

    /// <summary>
    /// 时间性内容冲突
    /// </summary>
    Temporal,

    /// <summary>
    /// 逻辑性冲突
    /// </summary>
    Logical,

    /// <summary>
    /// 语义冲突
    /// </summary>
    Semantic
}
