// Stand-in for the Unity.Options attributes that describe command-line option fields.
using System;

namespace Unity.Options
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProgramOptionsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HelpDetailsAttribute : Attribute
    {
        public HelpDetailsAttribute(string summary)
        {
            Summary = summary;
        }

        public string Summary { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class OptionAliasAttribute : Attribute
    {
        public OptionAliasAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideFromHelpAttribute : Attribute
    {
    }
}
