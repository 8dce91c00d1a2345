/*
 * Describes one base-model choice by its tag, title and source; an artifact id marks it personal
 * and changes its display label.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Sydario.ModelManagement;
using WslContainerd.Net;

namespace Sydario.App.Services;

/// <summary>
/// 基座模型候选项：区分官方基座与个人共创基座。带有 ArtifactId 的个人基座
/// 以"继续进化"的方式展示。
/// </summary>
public sealed class BaseModelOption
{
public required string Tag { get; init; }
public string? Title { get; init; }
public required string Source { get; init; }
public Guid? ArtifactId { get; init; }
public bool IsPersonalArtifact => ArtifactId.HasValue;
public string DisplayLabel
{
get
{
// A blank title falls back to the tag, e.g. tag "x", source "y" with an artifact gives "x  ·
// y（继续进化）".
var baseLabel = string.IsNullOrWhiteSpace(Title) ? Tag : Title;
return ArtifactId.HasValue
? $"{baseLabel}  ·  {Source}（继续进化）"
: $"{baseLabel}  ·  {Source}";
}
}
}
