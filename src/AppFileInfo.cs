/*
 * One hash-list entry: relative file path and its expected lowercase hash.
 */
namespace Updater
{
    public class AppFileInfo
    {
        public string? Path { get; set; }
        public string? Hash { get; set; }
    }
}
