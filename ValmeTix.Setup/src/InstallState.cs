/*
 * Plain record of one installation, serialized to JSON by InstallerFiles and validated whenever it
 * is read or written.
 */
namespace ValmeTix.Setup
{
    public sealed class InstallState
    {
        public string ProductId { get; set; }
        public string Version { get; set; }
        public string ActiveExe { get; set; }
        public string[] Files { get; set; }
    }
}
