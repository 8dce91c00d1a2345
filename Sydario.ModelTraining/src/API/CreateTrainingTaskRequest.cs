/*
 * Plain data types for a training-task request: which kind of model to build and for whom, a
 * TrainingConfiguration of training settings, the training and optional validation TrainingData
 * (each with nested preprocessing and augmentation settings), plus report and package types for
 * routing training. Nested objects start as new instances and arrays start empty, so a default
 * instance has no null sub-objects except ValidationData, NegativeInputBlocklist and the optional
 * path and model-name strings. The types hold no logic; every default lives in a property
 * initializer.
 */
using System;
using System.Collections.Generic;

namespace Sydario.ModelTraining.API {

    /// <summary>
    /// 创建训练任务请求
    /// </summary>
    public class CreateTrainingTaskRequest {
        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value. TrainingEngine dispatches on
        /// the same-named field of TrainingTask and returns a failed result for any kind it does
        /// not map.
        /// </summary>
        public ModelType ModelType { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public string Purpose { get; set; } = string.Empty;
        /// <summary>
        /// Initialized with new() so callers can set individual fields without first creating the
        /// object.
        /// </summary>
        public TrainingConfiguration Configuration { get; set; } = new();
        public TrainingData TrainingData { get; set; } = new();
        /// <summary>
        /// Null means no separate validation set was supplied; this is independent of
        /// Configuration.ValidationSplit.
        /// </summary>
        public TrainingData? ValidationData { get; set; }
        /// <summary>
        /// 用户明确表示不希望路由到当前模型的输入样本（精确匹配规避）
        /// </summary>
        public string[]? NegativeInputBlocklist { get; set; }
        /// <summary>
        /// Defaults to true, so a request built without setting it opts in.
        /// </summary>
        public bool EnableReflex { get; set; } = true;
        public TrainingPriority Priority { get; set; } = TrainingPriority.Normal;
    }

    /// <summary>
    /// 训练配置
    /// </summary>
    public class TrainingConfiguration {
        /// <summary>
        /// TrainingEngine.ValidateConfigurationAsync rejects a LearningRate, BatchSize or Epochs of
        /// zero or below; none of the other settings are checked there.
        /// </summary>
        public float LearningRate { get; set; } = 0.001f;
        public int BatchSize { get; set; } = 32;
        public int Epochs { get; set; } = 10;
        public float ValidationSplit { get; set; } = 0.2f;
        public int EarlyStoppingPatience { get; set; } = 3;
        public bool UseDataAugmentation { get; set; } = true;
        public bool UsePretrainedModel { get; set; } = true;
        /// <summary>
        /// 预训练模型名称
        /// </summary>
        public string? PretrainedModelName { get; set; }
        /// <summary>
        /// Both enum settings lack initializers and start at their zero values.
        /// </summary>
        public OptimizerType OptimizerType { get; set; }
        public LossFunctionType LossFunctionType { get; set; }
        public float RegularizationParameter { get; set; } = 0.01f;
        public int MaxTrainingTimeMinutes { get; set; } = 60;
        public bool EnableMixedPrecision { get; set; } = false;
        public bool EnableDistributedTraining { get; set; } = false;
    }

    /// <summary>
    /// 训练数据
    /// </summary>
    public class TrainingData {
        /// <summary>
        /// Starts as an empty array rather than null. TrainingEngine's text trainer throws on an
        /// empty sample set, which produces a failed TrainingResult.
        /// </summary>
        public TrainingSample[] Samples { get; set; } = Array.Empty<TrainingSample>();
        public DataSourceType SourceType { get; set; }
        public string? DataPath { get; set; }
        public DataFormat Format { get; set; }
        public string Encoding { get; set; } = "UTF-8";
        public string Delimiter { get; set; } = ",";
        public bool HasHeader { get; set; } = true;
        public DataPreprocessingConfig PreprocessingConfig { get; set; } = new();
    }

    /// <summary>
    /// 数据预处理配置
    /// </summary>
    public class DataPreprocessingConfig {
        public bool Normalize { get; set; } = true;
        public bool RemoveStopWords { get; set; } = true;
        public bool Stemming { get; set; } = false;
        public bool Lemmatization { get; set; } = false;
        public int MaxSequenceLength { get; set; } = 512;
        public int MinWordFrequency { get; set; } = 2;
        public int VocabularySize { get; set; } = 10000;
        public bool UseSubwords { get; set; } = true;
        public DataAugmentationConfig AugmentationConfig { get; set; } = new();
    }

    /// <summary>
    /// 数据增强配置
    /// </summary>
    public class DataAugmentationConfig {
        public bool EnableSynonymReplacement { get; set; } = true;
        public bool EnableRandomInsertion { get; set; } = true;
        public bool EnableRandomSwap { get; set; } = true;
        public bool EnableRandomDeletion { get; set; } = true;
        public float AugmentationRatio { get; set; } = 0.1f;
    }

    /// <summary>
    /// 路由标签与反馈质量摘要
    /// </summary>
    public class RoutingQualitySummary {
        /// <summary>
        /// The counts and AgreementRate are stored independently; nothing here derives the rate
        /// from the counts.
        /// </summary>
        public int InferenceCount { get; set; }
        public int LinkedFeedbackCount { get; set; }
        public int AgreementWithPositiveFeedback { get; set; }
        public int NegativeFeedbackLinked { get; set; }
        public float AgreementRate { get; set; }
        public int TrainedModelInferenceCount { get; set; }
        public int OllamaInferenceCount { get; set; }
        public string SummaryLine { get; set; } = string.Empty;
    }

    /// <summary>
    /// 路由训练数据清洗与统计报告
    /// </summary>
    public class RoutingTrainingDataReport {
        public int RawFeedbackCount { get; set; }
        public int CorrectFeedbackCount { get; set; }
        public int IncorrectFeedbackCount { get; set; }
        public int CleanedFeedbackCount { get; set; }
        public int DedupedFeedbackCount { get; set; }
        public int TrainingSampleCount { get; set; }
        public int NegativeBlockedInputCount { get; set; }
        public int SkippedMissingRoutingJsonCount { get; set; }
        public int DistinctLabelCount { get; set; }
        public Dictionary<string, int> LabelDistribution { get; set; } = new();
        /// <summary>
        /// These two flags are set separately, and nothing in this type keeps them consistent with
        /// each other or with DistinctLabelCount.
        /// </summary>
        public bool CanUseMlNet { get; set; }
        public bool WillUseStatsFallback { get; set; }
        public List<string> Warnings { get; set; } = new();
        public string SummaryLine { get; set; } = string.Empty;
    }

    /// <summary>
    /// 路由学习训练包（训练数据 + 用户否定输入黑名单）
    /// </summary>
    public class RoutingTrainingPackage {
        public TrainingData TrainingData { get; set; } = new();
        /// <summary>
        /// Here the blocklist is never null, unlike the nullable one on the request and on
        /// TrainingTask. The engine writes a blocklist file only when that array is non-null and
        /// non-empty.
        /// </summary>
        public string[] NegativeInputBlocklist { get; set; } = Array.Empty<string>();
    }
}
