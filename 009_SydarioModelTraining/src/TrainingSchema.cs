using System.Collections.Concurrent;
using Sydario.PostgreSQL;

namespace Sydario.ModelTraining;

/// <summary>
/// 训练模块持久化所读写的表（训练任务、用户模型、个人 LoRA 任务/产物/样本消费）；路由反馈表由 Sydario.PostgreSQL 启动时建立。
/// 每个数据库（按连接串）在首次读写前建一次表；失败时下次调用重试。
/// </summary>
internal static class TrainingSchema
{
    private static readonly ConcurrentDictionary<string, Lazy<Task>> Ensured = new();

    public static Task EnsureAsync(IPostgreSQLService pg)
    {
        var key = pg.GetConnectionString(PostgreSQLNaming.Schema);
        var task = Ensured.GetOrAdd(key, _ => new Lazy<Task>(() => CreateTablesAsync(pg))).Value;
        if (task.IsFaulted || task.IsCanceled)
        {
            Ensured.TryRemove(key, out _);
        }
        return task;
    }

    private static Task CreateTablesAsync(IPostgreSQLService pg) =>
        pg.ExecuteNonQueryAsync(PostgreSQLNaming.Schema, @"
            CREATE TABLE IF NOT EXISTS training_tasks (
                id UUID PRIMARY KEY,
                user_id TEXT NOT NULL,
                model_name TEXT NOT NULL,
                model_type TEXT NOT NULL,
                purpose TEXT,
                status TEXT NOT NULL,
                configuration JSONB,
                training_data_path TEXT,
                validation_data_path TEXT,
                enable_reflex BOOLEAN,
                priority TEXT,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                started_at TIMESTAMPTZ,
                completed_at TIMESTAMPTZ,
                progress JSONB,
                result JSONB,
                error_message TEXT,
                resource_usage JSONB
            );
            CREATE INDEX IF NOT EXISTS idx_training_tasks_user_time ON training_tasks(user_id, created_at DESC);

            CREATE TABLE IF NOT EXISTS user_trained_models (
                id UUID PRIMARY KEY,
                user_id TEXT NOT NULL,
                model_name TEXT NOT NULL,
                model_type TEXT NOT NULL,
                version TEXT,
                training_task_id UUID,
                model_file_path TEXT,
                model_size BIGINT,
                accuracy REAL,
                is_active BOOLEAN,
                is_reflex_model BOOLEAN,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                last_used_at TIMESTAMPTZ,
                usage_count INTEGER,
                description TEXT,
                estimated_response_time INTERVAL,
                tags TEXT[],
                performance_metrics JSONB
            );
            CREATE INDEX IF NOT EXISTS idx_user_trained_models_user_type ON user_trained_models(user_id, model_type);

            CREATE TABLE IF NOT EXISTS datasets (
                id UUID PRIMARY KEY,
                name TEXT NOT NULL UNIQUE,
                description TEXT,
                task_type TEXT,
                source TEXT,
                sample_count INTEGER,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                updated_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
            );

            CREATE TABLE IF NOT EXISTS training_jobs (
                id UUID PRIMARY KEY,
                dataset_id UUID,
                base_model TEXT,
                job_type TEXT NOT NULL,
                status TEXT NOT NULL,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                started_at TIMESTAMPTZ,
                completed_at TIMESTAMPTZ,
                user_id TEXT,
                product_name TEXT,
                parent_artifact_id UUID,
                artifact_id UUID,
                progress_pct REAL,
                purpose TEXT,
                error_message TEXT,
                metadata JSONB
            );
            CREATE INDEX IF NOT EXISTS idx_training_jobs_user_time ON training_jobs(user_id, created_at DESC);

            CREATE TABLE IF NOT EXISTS model_artifacts (
                id UUID PRIMARY KEY,
                name TEXT NOT NULL,
                version TEXT,
                artifact_type TEXT NOT NULL,
                base_model TEXT,
                task_type TEXT,
                dataset_id UUID,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                is_active BOOLEAN NOT NULL DEFAULT FALSE,
                activated_at TIMESTAMPTZ,
                metadata JSONB,
                user_id TEXT,
                ollama_model_name TEXT,
                parent_artifact_id UUID,
                local_path TEXT,
                engine_mode TEXT,
                sample_count INTEGER,
                purpose TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_model_artifacts_user_time ON model_artifacts(user_id, created_at DESC);

            CREATE TABLE IF NOT EXISTS training_sample_consumption (
                id UUID PRIMARY KEY,
                user_id TEXT NOT NULL,
                sample_key TEXT NOT NULL,
                artifact_id UUID NOT NULL,
                job_id UUID,
                product_name TEXT,
                consumed_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                UNIQUE (user_id, sample_key, artifact_id)
            );

            CREATE TABLE IF NOT EXISTS ollama_model_registrations (
                ollama_model_name TEXT PRIMARY KEY,
                base_model TEXT,
                modelfile_content TEXT,
                last_used_at TIMESTAMPTZ,
                usage_count INTEGER NOT NULL DEFAULT 0
            );", new { });
}
