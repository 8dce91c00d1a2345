/*
 * Registers the document-vision pipeline as singletons. Because of this, the OCR and structure
 * engines share one worker client and one compute gate within a container. The rasterizer is built
 * through a factory, so its platform check runs when the service is first resolved, not at
 * registration.
 */
using Microsoft.Extensions.DependencyInjection;
using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.Engines;
using Sydario.DocumentVision.Jobs;

namespace Sydario.DocumentVision.DependencyInjection;

public static class DocumentVisionServiceExtensions
{
    public static IServiceCollection AddDocumentVision(this IServiceCollection services)
    {
        services.AddSingleton<IDocumentVisionComputeGate, DocumentVisionComputeGate>();
        services.AddSingleton<DocumentVisionWorkerClient>();
        services.AddSingleton<DocumentVisionRepository>();
        services.AddSingleton<IPdfTextLayerExtractor, PdfTextLayerExtractor>();
        services.AddSingleton<IPageRasterizer>(_ =>
        {
            if (OperatingSystem.IsWindows()
                || OperatingSystem.IsLinux()
                || OperatingSystem.IsMacOS())
            {
                return new PdfToImageRasterizer(null);
            }

            // On any other OS, resolving IPageRasterizer throws at this point, on first
            // resolution.
            throw new PlatformNotSupportedException("PdfToImageRasterizer requires Windows, Linux, or macOS.");
        });
        services.AddSingleton<ITextExtractionEngine, OutOfProcessOcrEngine>();
        services.AddSingleton<IStructureExtractionEngine, OutOfProcessStructureEngine>();
        services.AddSingleton<IVisionUnderstandingEngine, NullVisionUnderstandingEngine>();
        services.AddSingleton<IDocumentVisionService, DocumentVisionService>();
        return services;
    }
}
