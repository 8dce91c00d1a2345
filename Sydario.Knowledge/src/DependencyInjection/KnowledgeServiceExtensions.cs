/*
 * Registers the knowledge base's services as singletons: the blob store, repository, text
 * extractors, routing catalog, embedding pipeline, reranker, attached-document store and prompt
 * profiles. It then builds KnowledgeBaseService from them. Services added with TryAdd keep any
 * registration made before this call. Plain Add registrations are appended and become the ones
 * resolved.
 */
using Sydario.IntelligentRouting.Capability;
using Sydario.Knowledge;
using Sydario.Knowledge.Attached;
using Sydario.Knowledge.Embedding;
using Sydario.Knowledge.Parsing;
using Sydario.Knowledge.Routing;
using Sydario.Knowledge.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Sydario.Knowledge.DependencyInjection;

public static class KnowledgeServiceExtensions
{
    public static IServiceCollection AddKnowledgeBase(this IServiceCollection services)
    {
        services.AddSingleton<KnowledgeBlobStore>();
        services.AddSingleton<KnowledgeRepository>();
        // Four extractors share this interface, and KnowledgeBaseService receives all of them
        // through GetServices.
        services.AddSingleton<IDocumentTextExtractor, PlainTextExtractor>();
        services.AddSingleton<IDocumentTextExtractor, JsonTextExtractor>();
        services.AddSingleton<IDocumentTextExtractor, DocxTextExtractor>();
        services.AddSingleton<IDocumentTextExtractor, XlsxTextExtractor>();
        // The logger is optional here, because GetService yields null when none is registered.
        services.AddSingleton<IKnowledgeRoutingCatalog>(sp =>
            new KnowledgeRoutingCatalogService(
                sp.GetRequiredService<KnowledgeRepository>(),
                sp.GetService<WslContainerd.Logging.Abstractions.IWslContainerdLogger>()));
        services.TryAddSingleton<IKnowledgeEmbeddingGenerator, DefaultKnowledgeEmbeddingGenerator>();
        services.TryAddSingleton<InMemoryKnowledgeVectorStore>();
        // Resolves the interface to the same singleton as the concrete in-memory store, so both
        // names share one index.
        services.TryAddSingleton<IKnowledgeVectorStore>(sp => sp.GetRequiredService<InMemoryKnowledgeVectorStore>());
        services.AddSingleton(sp => new KnowledgeEmbeddingQueue(
            sp.GetRequiredService<KnowledgeRepository>(),
            sp.GetRequiredService<IKnowledgeEmbeddingGenerator>(),
            sp.GetRequiredService<IKnowledgeVectorStore>(),
            sp.GetService<ILogger<KnowledgeEmbeddingQueue>>()));
        // NullKnowledgeLocalLlm is used only when no other local model was registered first.
        services.TryAddSingleton<IKnowledgeLocalLlm, NullKnowledgeLocalLlm>();
        services.TryAddSingleton<IKnowledgeConflictAdvisor, HeuristicKnowledgeConflictAdvisor>();
        services.TryAddSingleton<IKnowledgeReranker, LexicalKnowledgeReranker>();
        services.TryAddSingleton<SessionAttachedDocumentStore>();
        services.TryAddSingleton<IReferencedDocumentPromptProfiles, DefaultReferencedDocumentPromptProfiles>();
        // Required dependencies use GetRequiredService, while the rest use GetService and arrive
        // as null when unregistered. This method does not register the PDF text provider, the
        // term-enrichment queue or the visual enricher.
        services.AddSingleton<IKnowledgeBaseService>(sp =>
            new KnowledgeBaseService(
                sp.GetRequiredService<KnowledgeRepository>(),
                sp.GetRequiredService<KnowledgeBlobStore>(),
                sp.GetServices<IDocumentTextExtractor>(),
                sp.GetService<IKnowledgeRoutingCatalog>(),
                sp.GetService<IKnowledgePdfTextProvider>(),
                sp.GetService<IKnowledgeEmbeddingGenerator>(),
                sp.GetService<IKnowledgeVectorStore>(),
                sp.GetService<KnowledgeEmbeddingQueue>(),
                sp.GetService<IKnowledgeConflictAdvisor>(),
                sp.GetService<ILogger<KnowledgeBaseService>>(),
                sp.GetService<KnowledgeTermEnrichmentQueue>(),
                sp.GetService<IKnowledgeReranker>(),
                sp.GetService<IKnowledgeVisualEnricher>()));
        return services;
    }
}
