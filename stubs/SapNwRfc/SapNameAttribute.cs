// Stand-in for SapNwRfc: names the SAP field a property maps to.
namespace SapNwRfc
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SapNameAttribute : Attribute
    {
        public SapNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
