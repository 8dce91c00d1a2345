namespace Sydario.ModelTraining.Configuration {
    /// <summary>
    /// 自动训练配置选项
    /// </summary>
    public class AutoTrainingOptions {
        /// <summary>
        /// 配置节点名称
        /// </summary>
        public const string SectionName = "AutoTraining";

        /// <summary>
        /// 最少样本数量（低于此值不触发自动训练）
        /// </summary>
        public int MinSamples { get; set; } = 100;

        /// <summary>
        /// 人工触发训练的最小样本数
        /// </summary>
        public int ManualTrainingMinSamples { get; set; } = 4;

        /// <summary>
        /// 冷却期（天）
        /// </summary>
        public int CooldownDays { get; set; } = 7;
    }
}
