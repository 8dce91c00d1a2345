/*
 * Lists the two local target kinds: File and ZipExtract.
 */
namespace Sydario.AssetDistribution
{
    public enum LocalTargetKind
    {
        File,
        ZipExtract
    }
}
