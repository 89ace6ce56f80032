/*
 * Settable description of a browser: name, path, icon path and version.
 */
namespace Common.Client.Models
{
    public class Browser
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string IconPath { get; set; }
        public string Version { get; set; }
    }
}
