/*
 * Data shapes for directory groups; Group lists are serialized to JSON strings by the group
 * operations.
 */
namespace NewDotnetWindows.Model
{
    using System.Collections.Generic;

    public sealed class Group
    {
        public string name { get; set; }
        public string distinguishedName { get; set; }
        public string guid { get; set; }
        public string ou { get; set; }
    }
    class GroupContainer
    {
        public List<Group> Groups { get; set; }
    }
}
