/*
 * Data shape for an organizational unit returned by the OU search.
 */
namespace NewDotnetWindows.Model
{
    public class OU
    {
        public string name { get; set; }
        public string distinguishedName { get; set; }
        public string guid { get; set; }
    }

}
