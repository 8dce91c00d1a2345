namespace Sydario.App.Services.TestDataImport;

/// <summary>Outcome of one test-conversation import into the current session.</summary>
public sealed record ConversationTestDataImportResult(
    bool Success,
    int ConversationsImported,
    int MessagesImported,
    int DigestsBuilt,
    string Message);
