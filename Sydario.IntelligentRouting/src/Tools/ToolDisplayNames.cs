/*
 * Maps internal tool API names, matched case-insensitively, to Chinese or English display labels;
 * unknown names get a generic system-tool label.
 */
namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// LLM 内部英文工具名 → 终端展示用名称（推理证据等）。映射之外返回通用名称。
/// </summary>
public static class ToolDisplayNames
{
    public static string ForEvidence(string toolApiName, string? locale = null)
    {
        // A missing locale or one starting with "zh" in any case gives Chinese. Example: null or
        // "ZH-cn" gives Chinese, while "en-US" gives English.
        var zh = string.IsNullOrWhiteSpace(locale) || locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        // Trimmed and lower-cased, so " Ollama_Inference " and null (as an empty key) both resolve
        // without throwing.
        var key = (toolApiName ?? string.Empty).Trim().ToLowerInvariant();
        return key switch
        {
            "shell_command" => zh ? "指令执行" : "Command Execution",
            "system_datetime" => zh ? "系统时间" : "System Clock",
            "date_resolve" => zh ? "日期解析" : "Date Resolve",
            "conversation_recall" => zh ? "会话检索" : "Conversation Recall",
            "memory_retrieval" => zh ? "记忆检索" : "Memory Retrieval",
            "knowledge_retrieval" => zh ? "知识库检索" : "Knowledge Retrieval",
            "document_ocr" => zh ? "文档识别" : "Document OCR",
            "memory_storage" => zh ? "记忆写入" : "Memory Storage",
            "memory_stats" => zh ? "记忆统计" : "Memory Stats",
            "knowledge_stats" => zh ? "知识库统计" : "Knowledge Stats",
            "memory_compression" => zh ? "记忆压缩" : "Memory Compression",
            "memory_context_builder" => zh ? "智能上下文" : "Context Builder",
            "ollama_inference" => zh ? "AI 推理" : "AI Inference",
            "identity_rename" => zh ? "身份改名" : "Identity Rename",
            "model_management" => zh ? "模型管理" : "Model Management",
            // 编排模式 / .NET 类型名做 key 也能查（不区分大小写）
            "imagegenerationtool" => zh ? "图片生成" : "Image Generation",
            "imageedittool" => zh ? "图片编辑" : "Image Edit",
            _ => string.IsNullOrEmpty(key) ? (zh ? "系统工具" : "System Tool")
                : (zh ? "系统工具" : "System Tool")
        };
    }
}
