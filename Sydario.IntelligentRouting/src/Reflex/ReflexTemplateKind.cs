namespace Sydario.IntelligentRouting.Reflex;

/// <summary>
/// 模板反射的种类
/// </summary>
public enum ReflexTemplateKind
{
    Clock,
    DateTime,
    RelativeDate
}
