namespace Sydario.IntelligentRouting.Knowledge;

/// <summary>
/// Chooses the database (relational, vector ...) that suits a data operation.
/// </summary>
public interface IDatabaseSelector
{
    /// <summary>The database for one operation.</summary>
    Task<DatabaseType> SelectDatabaseAsync(DataOperationRequest request);

    /// <summary>The databases for a group of related operations.</summary>
    Task<DatabaseType[]> SelectMultipleDatabasesAsync(ComplexDataOperationRequest request);

    /// <summary>The selection strategy in force.</summary>
    Task<DatabaseSelectionStrategy> GetSelectionStrategyAsync();

    /// <summary>Replaces the selection strategy.</summary>
    Task UpdateSelectionStrategyAsync(DatabaseSelectionStrategy strategy);
}
