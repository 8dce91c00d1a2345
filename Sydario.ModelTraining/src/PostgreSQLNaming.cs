namespace Sydario.ModelTraining;

/// <summary>
/// 训练模块使用的 PostgreSQL 逻辑库名（与其余持久化代码使用的 "sydario" 一致）
/// </summary>
public static class PostgreSQLNaming
{
    public const string Schema = "sydario";
}
