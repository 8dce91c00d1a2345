namespace Sydario.IntelligentRouting.Policy;

/// <summary>
/// 分类器规格晋升参数：训练出的路由分类器要在留出样本上达到准确率门槛（AccuracyGate），
/// 且置信度校准误差不超过上限（CalibrationScorer），才可替代路由模型做决策。
/// </summary>
public sealed class ClassifierGraduationOptions
{
    /// <summary>Held-out samples needed before the gates are checked.</summary>
    public int MinEvaluationSamples { get; set; } = 200;

    /// <summary>Accuracy gate on the held-out samples.</summary>
    public double MinAccuracy { get; set; } = 0.9;

    /// <summary>Largest expected calibration error accepted.</summary>
    public double MaxCalibrationError { get; set; } = 0.08;

    /// <summary>Below this confidence a graduated classifier's answer still goes to the router.</summary>
    public double MinServingConfidence { get; set; } = 0.85;

    /// <summary>Both gates pass on enough samples.</summary>
    public bool CanGraduate(int samples, double accuracy, double calibrationError) =>
        samples >= MinEvaluationSamples && accuracy >= MinAccuracy && calibrationError <= MaxCalibrationError;
}
