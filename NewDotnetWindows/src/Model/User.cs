/*
 * Data shape for a directory user: name, DN, GUID text and OU.
 */
namespace NewDotnetWindows.Model
{
    public sealed class User
    {
        public string name { get; set; }
        public string distinguishedName { get; set; }
        public string guid { get; set; }
        public string ou { get; set; }
    }
}
