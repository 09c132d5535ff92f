using System;

namespace JalvaRia.Common.Localisation
{
    /// <summary>
    /// Names the publisher entry of the string table that an assembly's strings come from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyPublisherRootAttribute : Attribute
    {
        public AssemblyPublisherRootAttribute(string root)
        {
            Root = root;
        }

        public string Root { get; private set; }
    }
}
