/*
 * Plain data records for one container and one image. Every string property starts as empty rather
 * than null, so a new instance never holds a null string. Created stays at the DateTime default
 * until it is assigned.
 */
namespace WslContainerd.Net.Abstractions
{
    public class ContainerInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Image { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string Ports { get; set; } = string.Empty;
        public DateTime Created { get; set; }
    }

    public class ImageInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Repository { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        /// <summary>
        /// Size is kept as text, not as a number.
        /// </summary>
        public string Size { get; set; } = string.Empty;
        public DateTime Created { get; set; }
    }
}
