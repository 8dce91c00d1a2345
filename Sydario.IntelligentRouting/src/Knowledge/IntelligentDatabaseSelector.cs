/*
 * Chooses a database type for a data operation by running a fixed cascade: the user's preferred
 * database if it meets the operation's requirements, then the highest-priority enabled rule whose
 * conditions all match, then, when intelligent selection is on, the most frequent past choice for
 * similar requests, and finally a recommendation derived from the data's traits. Each successful
 * choice is counted in an in-memory history that later selections read, so earlier calls shape
 * later ones. Multi-operation requests run the single selection per operation and then adjust the
 * list by relationship. Exceptions during selection yield the strategy's default database instead
 * of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Knowledge;

/// <summary>
/// 智能数据库选择器实现
/// 基于操作类型、数据特征和性能需求做出最优的数据库选择
/// </summary>
public class IntelligentDatabaseSelector : IDatabaseSelector
{
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Read on every selection, so replacing it through UpdateSelectionStrategyAsync changes the
    /// rules, default database and intelligent-selection switch for all later calls.
    /// </summary>
    private DatabaseSelectionStrategy _strategy;
    /// <summary>
    /// Maps a key built by GenerateHistoryKey to per-database counts; this class adds entries but
    /// never removes them.
    /// </summary>
    private readonly Dictionary<string, SelectionHistory> _selectionHistory;

    /// <summary>
    /// The default strategy is built here, so a selector is usable without any
    /// UpdateSelectionStrategyAsync call.
    /// </summary>
    public IntelligentDatabaseSelector(IWslContainerdLogger logger)
    {
        _logger = logger;
        _selectionHistory = new Dictionary<string, SelectionHistory>();
        _strategy = CreateDefaultStrategy();
    }

    /// <summary>
    /// A null request, null DataCharacteristics or null UserPreferences throws inside the try and
    /// is turned into the default database by the catch. History is recorded only on the success
    /// path.
    /// </summary>
    public async Task<DatabaseType> SelectDatabaseAsync(DataOperationRequest request)
    {
        try
        {
            _logger.LogInformation("开始数据库选择: 操作类型={OperationType}, 数据特征={DataCharacteristics}", 
                request.OperationType, GetDataCharacteristicsDescription(request.DataCharacteristics));

            // 分析操作特征
            var operationAnalysis = AnalyzeOperationType(request);
            
            // 分析数据特征
            var dataAnalysis = AnalyzeDataCharacteristics(request);
            
            // 应用选择策略
            var selectedDatabase = await ApplySelectionStrategyAsync(operationAnalysis, dataAnalysis, request);
            
            // 记录选择历史
            RecordSelectionHistory(request, selectedDatabase);
            
            _logger.LogInformation("数据库选择完成: 选择={SelectedDatabase}, 原因={Reason}", 
                selectedDatabase, GetSelectionReason(operationAnalysis, dataAnalysis));
            
            return selectedDatabase;
        }
        catch (Exception ex)
        {
            // The fallback value is returned without being recorded in the selection history.
            _logger.LogError(ex, "数据库选择过程中发生异常");
            // 发生异常时返回默认数据库
            return _strategy.DefaultDatabase;
        }
    }

    /// <summary>
    /// Operations are selected one at a time and awaited in order, so history recorded by an
    /// earlier operation can decide a later one in the same request. With an empty Operations
    /// array, Sequential and Dependent hit First() on an empty list and the catch returns just the
    /// default database, while Parallel returns an empty array.
    /// </summary>
    public async Task<DatabaseType[]> SelectMultipleDatabasesAsync(ComplexDataOperationRequest request)
    {
        try
        {
            _logger.LogInformation("开始多数据库选择: 操作数量={OperationCount}, 关系={Relationship}", 
                request.Operations.Length, request.Relationship);

            var selectedDatabases = new List<DatabaseType>();
            
            // 为每个操作选择数据库
            foreach (var operation in request.Operations)
            {
                var database = await SelectDatabaseAsync(operation);
                selectedDatabases.Add(database);
            }
            
            // 根据操作关系优化选择
            var optimizedDatabases = OptimizeForRelationship(selectedDatabases, request.Relationship);
            
            _logger.LogInformation("多数据库选择完成: 选择={SelectedDatabases}", 
                string.Join(", ", optimizedDatabases));
                
            return optimizedDatabases.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "多数据库选择过程中发生异常");
            // The fallback is a single-element array regardless of how many operations the request
            // held.
            return new[] { _strategy.DefaultDatabase };
        }
    }

    public Task<DatabaseSelectionStrategy> GetSelectionStrategyAsync()
    {
        return Task.FromResult(_strategy);
    }

    /// <summary>
    /// Not declared async, so a null strategy throws ArgumentNullException directly to the caller
    /// rather than through a faulted task.
    /// </summary>
    public Task UpdateSelectionStrategyAsync(DatabaseSelectionStrategy strategy)
    {
        _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
        _logger.LogInformation("数据库选择策略已更新: {StrategyName}", strategy.Name);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 分析操作类型
    /// </summary>
    private OperationAnalysis AnalyzeOperationType(DataOperationRequest request)
    {
        // Both the selection path and GenerateHistoryKey(request) build this analysis, so the two
        // see identical operation data for the same request.
        return new OperationAnalysis
        {
            OperationType = request.OperationType,
            Complexity = DetermineOperationComplexity(request),
            DatabaseRequirements = GetDatabaseRequirements(request.OperationType)
        };
    }

    /// <summary>
    /// 分析数据特征
    /// </summary>
    private DataAnalysis AnalyzeDataCharacteristics(DataOperationRequest request)
    {
        var characteristics = request.DataCharacteristics;
        
        return new DataAnalysis
        {
            IsStructured = characteristics.IsStructured,
            IsVectorData = characteristics.IsVectorData,
            DataSize = characteristics.DataSize,
            VectorDimension = characteristics.VectorDimension,
            Complexity = characteristics.Complexity,
            QueryComplexity = characteristics.QueryComplexity,
            RecommendedDatabase = DetermineRecommendedDatabase(characteristics)
        };
    }

    /// <summary>
    /// 应用选择策略
    /// </summary>
    private async Task<DatabaseType> ApplySelectionStrategyAsync(
        OperationAnalysis operationAnalysis, 
        DataAnalysis dataAnalysis, 
        DataOperationRequest request)
    {
        // 检查用户偏好
        if (request.UserPreferences.PreferredDatabase.HasValue)
        {
            // A preference is honoured only if IsDatabaseSuitable accepts it; for example Milvus
            // preferred on a CRUD request fails because CRUD requires only Structured, and
            // selection continues with the rules.
            var preferredDb = request.UserPreferences.PreferredDatabase.Value;
            if (IsDatabaseSuitable(preferredDb, operationAnalysis, dataAnalysis))
            {
                _logger.LogInformation("使用用户偏好数据库: {Database}", preferredDb);
                return preferredDb;
            }
        }
        
        // 应用规则引擎
        var ruleBasedSelection = ApplyRuleEngine(operationAnalysis, dataAnalysis);
        // A matching rule ends the cascade, so history and recommendation are consulted only when
        // no enabled rule applies.
        if (ruleBasedSelection.HasValue)
        {
            return ruleBasedSelection.Value;
        }
        
        // 使用智能选择算法
        if (_strategy.EnableIntelligentSelection)
        {
            // Reached only when no preference was accepted and no rule matched; with intelligent
            // selection off, GetDefaultSelection decides instead.
            return await IntelligentSelectionAsync(operationAnalysis, dataAnalysis, request);
        }
        
        // 回退到默认策略
        return GetDefaultSelection(operationAnalysis, dataAnalysis);
    }

    /// <summary>
    /// 应用规则引擎
    /// </summary>
    private DatabaseType? ApplyRuleEngine(OperationAnalysis operationAnalysis, DataAnalysis dataAnalysis)
    {
        // OrderByDescending is stable, so rules with equal priority keep their list order and the
        // earlier one wins.
        var applicableRules = _strategy.Rules
            .Where(rule => rule.IsEnabled && IsRuleApplicable(rule, operationAnalysis, dataAnalysis))
            .OrderByDescending(rule => rule.Priority)
            .ToList();
            
        if (applicableRules.Any())
        {
            var selectedRule = applicableRules.First();
            _logger.LogInformation("应用规则: {RuleName} -> {Database}", selectedRule.Name, selectedRule.SelectedDatabase);
            return selectedRule.SelectedDatabase;
        }
        
        return null;
    }

    /// <summary>
    /// 智能选择算法
    /// </summary>
    private async Task<DatabaseType> IntelligentSelectionAsync(
        OperationAnalysis operationAnalysis, 
        DataAnalysis dataAnalysis, 
        DataOperationRequest request)
    {
        // 基于历史选择历史做出决策
        var historicalPrefer = GetHistoricalPreference(operationAnalysis, dataAnalysis);
        // Once any request with the same key has been recorded, its most frequent result is
        // returned here and the data-based recommendation is no longer reached for that key.
        if (historicalPrefer.HasValue)
        {
            return historicalPrefer.Value;
        }
        
        // 基于性能预测
        var performanceBasedSelection = await PredictBestPerformanceAsync(operationAnalysis, dataAnalysis);
        if (performanceBasedSelection.HasValue)
        {
            return performanceBasedSelection.Value;
        }
        
        // 使用程序性组合逻辑
        return dataAnalysis.RecommendedDatabase;
    }

    /// <summary>
    /// 确定操作复杂度
    /// </summary>
    private OperationComplexity DetermineOperationComplexity(DataOperationRequest request)
    {
        // 根据操作类型和其他因素确定复杂度
        return request.OperationType switch
        {
            OperationType.CRUD => OperationComplexity.Simple,
            OperationType.Transaction => OperationComplexity.Medium,
            OperationType.SimilaritySearch => OperationComplexity.Medium,
            OperationType.VectorOperation => OperationComplexity.Medium,
            OperationType.Analytics => OperationComplexity.Complex,
            OperationType.FullTextSearch => OperationComplexity.Medium,
            OperationType.Aggregation => OperationComplexity.Complex,
            OperationType.BatchOperation => OperationComplexity.Complex,
            _ => OperationComplexity.Simple
        };
    }

    /// <summary>
    /// 获取数据库需求
    /// </summary>
    private DatabaseRequirements GetDatabaseRequirements(OperationType operationType)
    {
        // Values are flag combinations checked with HasFlag; Transaction yields Structured|ACID,
        // so PostgreSQL passes IsDatabaseSuitable for it while Milvus does not.
        return operationType switch
        {
            OperationType.CRUD => DatabaseRequirements.Structured,
            OperationType.Transaction => DatabaseRequirements.Structured | DatabaseRequirements.ACID,
            OperationType.SimilaritySearch => DatabaseRequirements.Vector,
            OperationType.VectorOperation => DatabaseRequirements.Vector,
            OperationType.Analytics => DatabaseRequirements.Structured | DatabaseRequirements.Analytics,
            OperationType.FullTextSearch => DatabaseRequirements.FullText,
            OperationType.Aggregation => DatabaseRequirements.Structured | DatabaseRequirements.Analytics,
            OperationType.BatchOperation => DatabaseRequirements.Structured | DatabaseRequirements.Batch,
            _ => DatabaseRequirements.Structured
        };
    }

    /// <summary>
    /// 确定推荐数据库
    /// </summary>
    private DatabaseType DetermineRecommendedDatabase(DataCharacteristics characteristics)
    {
        // Vector data is checked first, so data flagged as both vector and structured is
        // recommended Milvus.
        if (characteristics.IsVectorData)
        {
            return DatabaseType.Milvus;
        }
        
        if (characteristics.IsStructured)
        {
            return DatabaseType.PostgreSQL;
        }
        
        // 程序性组合：根据数据大小和复杂度
        if (characteristics.DataSize > 100 * 1024 * 1024) // 100MB
        {
            // 大数据场景
            if (characteristics.Complexity < DataComplexity.High)
            {
                // Applies only to data neither vector nor structured larger than 100 * 1024 * 1024
                // = 104,857,600; for example a size of 200 MB with complexity High gives Milvus,
                // below High gives PostgreSQL. A size of exactly 104,857,600 is not greater, so it
                // falls through to PostgreSQL.
                return DatabaseType.PostgreSQL; // 大数据但复杂度较低，使用PostgreSQL
            }
            return DatabaseType.Milvus; // 大数据且复杂度高，使用Milvus
        }
        
        return DatabaseType.PostgreSQL; // 默认
    }

    /// <summary>
    /// 判断数据库是否适合
    /// </summary>
    private bool IsDatabaseSuitable(DatabaseType database, OperationAnalysis operationAnalysis, DataAnalysis dataAnalysis)
    {
        // Any database type other than the three listed is never suitable, so such a preference is
        // always passed over.
        return database switch
        {
            DatabaseType.PostgreSQL => operationAnalysis.DatabaseRequirements.HasFlag(DatabaseRequirements.Structured),
            DatabaseType.Milvus => operationAnalysis.DatabaseRequirements.HasFlag(DatabaseRequirements.Vector),
            DatabaseType.Hybrid => true, // 混合模式总是适合
            _ => false
        };
    }

    /// <summary>
    /// 判断规则是否适用
    /// </summary>
    private bool IsRuleApplicable(SelectionRule rule, OperationAnalysis operationAnalysis, DataAnalysis dataAnalysis)
    {
        // Every non-null condition part must hold; a null part imposes no constraint, so a rule
        // with an empty condition matches every request. A rule whose Condition itself is null
        // makes this access throw, which SelectDatabaseAsync turns into the default database.
        var condition = rule.Condition;
        
        // 检查操作类型
        if (condition.OperationTypes != null && !condition.OperationTypes.Contains(operationAnalysis.OperationType))
        {
            return false;
        }
        
        // 检查数据特征
        if (condition.DataCharacteristics != null)
        {
            var dataCharacteristics = condition.DataCharacteristics;
            
            // Compared for equality, so MustBeStructured = false matches only unstructured data
            // rather than acting as no constraint.
            if (dataCharacteristics.MustBeStructured.HasValue && 
                dataCharacteristics.MustBeStructured.Value != dataAnalysis.IsStructured)
            {
                return false;
            }
            
            if (dataCharacteristics.MustBeVectorData.HasValue && 
                dataCharacteristics.MustBeVectorData.Value != dataAnalysis.IsVectorData)
            {
                return false;
            }
            
            // Depends on the numeric order of DataComplexity members for the minimum and maximum
            // comparisons.
            if (dataCharacteristics.MinComplexity.HasValue && 
                dataAnalysis.Complexity < dataCharacteristics.MinComplexity.Value)
            {
                return false;
            }
            
            if (dataCharacteristics.MaxComplexity.HasValue && 
                dataAnalysis.Complexity > dataCharacteristics.MaxComplexity.Value)
            {
                return false;
            }
        }
        
        // 检查数据大小范围
        if (condition.DataSizeRange != null)
        {
            var sizeRange = condition.DataSizeRange;
            // Both bounds are inclusive; with Min 0 and Max 1000, a size of 1000 still matches.
            if (dataAnalysis.DataSize < sizeRange.Min || dataAnalysis.DataSize > sizeRange.Max)
            {
                return false;
            }
        }
        
        // 检查向量维度范围
        if (condition.VectorDimensionRange != null)
        {
            var dimensionRange = condition.VectorDimensionRange;
            if (dataAnalysis.VectorDimension < dimensionRange.Min || dataAnalysis.VectorDimension > dimensionRange.Max)
            {
                return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// 获取历史偏好
    /// </summary>
    private DatabaseType? GetHistoricalPreference(OperationAnalysis operationAnalysis, DataAnalysis dataAnalysis)
    {
        // Uses the same key format as RecordSelectionHistory, so only requests agreeing on
        // operation type, both flags and complexity share history.
        var historyKey = GenerateHistoryKey(operationAnalysis, dataAnalysis);
        
        if (_selectionHistory.TryGetValue(historyKey, out var history))
        {
            // Never sees an empty history, since RecordSelectionHistory records a selection right
            // after creating the entry.
            return history.GetMostFrequentSelection();
        }
        
        return null;
    }

    /// <summary>
    /// 预测最佳性能
    /// </summary>
    private async Task<DatabaseType?> PredictBestPerformanceAsync(OperationAnalysis operationAnalysis, DataAnalysis dataAnalysis)
    {
        await Task.Delay(1); // 模拟异步操作
        return null;
    }

    /// <summary>
    /// 获取默认选择
    /// </summary>
    private DatabaseType GetDefaultSelection(OperationAnalysis operationAnalysis, DataAnalysis dataAnalysis)
    {
        // Reached only when no rule matched and intelligent selection is disabled; like
        // DetermineRecommendedDatabase, vector data takes precedence over structured.
        if (dataAnalysis.IsVectorData)
        {
            return DatabaseType.Milvus;
        }
        
        if (dataAnalysis.IsStructured)
        {
            return DatabaseType.PostgreSQL;
        }
        
        return _strategy.DefaultDatabase;
    }

    /// <summary>
    /// 优化多数据库选择
    /// </summary>
    private List<DatabaseType> OptimizeForRelationship(List<DatabaseType> databases, OperationRelationship relationship)
    {
        // Relationship values other than the three listed leave the list unchanged.
        return relationship switch
        {
            OperationRelationship.Sequential => OptimizeForSequential(databases),
            OperationRelationship.Parallel => OptimizeForParallel(databases),
            OperationRelationship.Dependent => OptimizeForDependent(databases),
            _ => databases
        };
    }

    /// <summary>
    /// Only Hybrid entries are rewritten, to the most frequent value; for example [PostgreSQL,
    /// Hybrid, PostgreSQL, Milvus] becomes [PostgreSQL, PostgreSQL, PostgreSQL, Milvus]. GroupBy
    /// keeps first-appearance order and the sort is stable, so on a tie the value seen first wins.
    /// If Hybrid itself is most frequent, nothing changes.
    /// </summary>
    private List<DatabaseType> OptimizeForSequential(List<DatabaseType> databases)
    {
        // 顺序操作优化：确保连续性
        var mostCommon = databases
            .GroupBy(d => d)
            .OrderByDescending(g => g.Count())
            .First().Key;
            
        return databases.Select(d => d == DatabaseType.Hybrid ? mostCommon : d).ToList();
    }

    private List<DatabaseType> OptimizeForParallel(List<DatabaseType> databases)
    {
        // 并行操作优化：允许混合
        return databases;
    }

    private List<DatabaseType> OptimizeForDependent(List<DatabaseType> databases)
    {
        // 依赖操作优化：类似顺序操作
        return OptimizeForSequential(databases);
    }

    /// <summary>
    /// 记录选择历史
    /// </summary>
    private void RecordSelectionHistory(DataOperationRequest request, DatabaseType selectedDatabase)
    {
        // The analyses are rebuilt from the request rather than reused from SelectDatabaseAsync;
        // both derive from the same request fields, so the key matches the one
        // GetHistoricalPreference later looks up.
        var historyKey = GenerateHistoryKey(request);
        
        if (!_selectionHistory.ContainsKey(historyKey))
        {
            _selectionHistory[historyKey] = new SelectionHistory();
        }
        
        _selectionHistory[historyKey].RecordSelection(selectedDatabase);
    }

    /// <summary>
    /// 生成历史键
    /// </summary>
    private string GenerateHistoryKey(DataOperationRequest request)
    {
        return GenerateHistoryKey(AnalyzeOperationType(request), AnalyzeDataCharacteristics(request));
    }

    private string GenerateHistoryKey(OperationAnalysis operationAnalysis, DataAnalysis dataAnalysis)
    {
        // Yields keys such as "Analytics_False_False_High"; DataSize, VectorDimension and
        // QueryComplexity are not part of the key, so requests differing only in these share one
        // history.
        return $"{operationAnalysis.OperationType}_{dataAnalysis.IsStructured}_{dataAnalysis.IsVectorData}_{dataAnalysis.Complexity}";
    }

    /// <summary>
    /// 获取数据特征描述
    /// </summary>
    private string GetDataCharacteristicsDescription(DataCharacteristics characteristics)
    {
        return $"结构化={characteristics.IsStructured}, 向量={characteristics.IsVectorData}, 大小={characteristics.DataSize}, 复杂度={characteristics.Complexity}";
    }

    /// <summary>
    /// 获取选择原因
    /// </summary>
    private string GetSelectionReason(OperationAnalysis operationAnalysis, DataAnalysis dataAnalysis)
    {
        // The logged reason comes from the analysis flags alone, not from whichever step of the
        // cascade produced the choice.
        if (dataAnalysis.IsVectorData)
            return "向量数据特征";
        if (dataAnalysis.IsStructured)
            return "结构化数据特征";
        if (operationAnalysis.DatabaseRequirements.HasFlag(DatabaseRequirements.Vector))
            return "操作需要向量支持";
        return "默认策略";
    }

    /// <summary>
    /// 创建默认策略
    /// </summary>
    private DatabaseSelectionStrategy CreateDefaultStrategy()
    {
        // With these rules, CRUD on structured data matches both the priority-90 and priority-70
        // rules and gets PostgreSQL from the 90 rule, vector data always gets Milvus from the 100
        // rule, and an unstructured, non-vector FullTextSearch matches none and goes on to
        // intelligent selection.
        return new DatabaseSelectionStrategy
        {
            Name = "默认智能选择策略",
            Description = "基于操作类型和数据特征的智能数据库选择策略",
            DefaultDatabase = DatabaseType.PostgreSQL,
            EnableIntelligentSelection = true,
            Rules = new List<SelectionRule>
            {
                new SelectionRule
                {
                    Name = "向量数据规则",
                    Priority = 100,
                    SelectedDatabase = DatabaseType.Milvus,
                    Condition = new RuleCondition
                    {
                        DataCharacteristics = new DataCharacteristicsCondition
                        {
                            MustBeVectorData = true
                        }
                    }
                },
                new SelectionRule
                {
                    Name = "结构化数据规则",
                    Priority = 90,
                    SelectedDatabase = DatabaseType.PostgreSQL,
                    Condition = new RuleCondition
                    {
                        DataCharacteristics = new DataCharacteristicsCondition
                        {
                            MustBeStructured = true
                        }
                    }
                },
                new SelectionRule
                {
                    Name = "相似性搜索规则",
                    Priority = 80,
                    SelectedDatabase = DatabaseType.Milvus,
                    Condition = new RuleCondition
                    {
                        OperationTypes = new[] { OperationType.SimilaritySearch, OperationType.VectorOperation }
                    }
                },
                new SelectionRule
                {
                    Name = "事务操作规则",
                    Priority = 70,
                    SelectedDatabase = DatabaseType.PostgreSQL,
                    Condition = new RuleCondition
                    {
                        OperationTypes = new[] { OperationType.Transaction, OperationType.CRUD }
                    }
                }
            }
        };
    }
}

/// <summary>
/// 操作分析结果
/// </summary>
internal class OperationAnalysis
{
    public OperationType OperationType { get; set; }
    public OperationComplexity Complexity { get; set; }
    /// <summary>
    /// Holds a flag combination from GetDatabaseRequirements, checked with HasFlag by
    /// IsDatabaseSuitable and GetSelectionReason.
    /// </summary>
    public DatabaseRequirements DatabaseRequirements { get; set; }
}

/// <summary>
/// 数据分析结果
/// </summary>
internal class DataAnalysis
{
    public bool IsStructured { get; set; }
    public bool IsVectorData { get; set; }
    public long DataSize { get; set; }
    public int VectorDimension { get; set; }
    public DataComplexity Complexity { get; set; }
    public QueryComplexity QueryComplexity { get; set; }
    /// <summary>
    /// Computed once by DetermineRecommendedDatabase and used as the last fallback of
    /// IntelligentSelectionAsync when no history exists for the key.
    /// </summary>
    public DatabaseType RecommendedDatabase { get; set; }
}

/// <summary>
/// 选择历史记录
/// </summary>
internal class SelectionHistory
{
    /// <summary>
    /// Counts how often each database type was chosen for one history key.
    /// </summary>
    private readonly Dictionary<DatabaseType, int> _selections = new();

    public void RecordSelection(DatabaseType database)
    {
        // GetValueOrDefault lets the first recording of a type start from 0 and store 1.
        _selections[database] = _selections.GetValueOrDefault(database, 0) + 1;
    }

    public DatabaseType GetMostFrequentSelection()
    {
        // Ties in count go to whichever entry the dictionary enumerates first, since
        // OrderByDescending keeps that order for equal counts.
        return _selections.OrderByDescending(kvp => kvp.Value).FirstOrDefault().Key;
    }
}
