// Stand-in for Unity.IL2CPP.Common: option value parsing, target descriptions and signature comparers.
using System;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common.Profiles;

namespace Unity.IL2CPP.Common
{
    public static class OptionsHelpers
    {
        public static object CommonCustomOptionParser(string value, Type type)
        {
            if (type == typeof(RuntimeProfile))
                return Profile.Parse(value);
            if (type == typeof(Architecture))
                return new Architecture(value);
            if (type == typeof(RuntimePlatform))
                return value.Equals("Android", StringComparison.OrdinalIgnoreCase) ? new AndroidRuntimePlatform() : new RuntimePlatform(value);
            return null;
        }
    }

    public class Architecture
    {
        public Architecture(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class RuntimePlatform
    {
        public RuntimePlatform(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool SupportsCom => Name.StartsWith("Windows", StringComparison.OrdinalIgnoreCase);

        public override string ToString()
        {
            return Name;
        }
    }

    public class AndroidRuntimePlatform : RuntimePlatform
    {
        public AndroidRuntimePlatform() : base("Android")
        {
        }
    }

    public static class MethodReferenceComparer
    {
        public static bool AreSignaturesEqual(MethodReference definition, MethodReference reference)
        {
            return definition.Name == reference.Name
                && definition.ReturnType.FullName == reference.ReturnType.FullName
                && definition.GenericParameters.Count == reference.GenericParameters.Count
                && definition.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(reference.Parameters.Select(p => p.ParameterType.FullName));
        }
    }

    public static class TypeReferenceEqualityComparer
    {
        public static bool AreEqual(TypeReference reference, TypeDefinition definition)
        {
            return reference != null && definition != null && reference.FullName == definition.FullName;
        }
    }
}

namespace Unity.IL2CPP.Common.Profiles
{
    public class RuntimeProfile
    {
        public RuntimeProfile(string name, bool isProfileForNewMono)
        {
            Name = name;
            IsProfileForNewMono = isProfileForNewMono;
        }

        public string Name { get; }
        public bool IsProfileForNewMono { get; }

        public System.Collections.Generic.IEnumerable<NiceIO.NPath> SearchDirectories
        {
            get { yield return new NiceIO.NPath(System.IO.Path.Combine(AppContext.BaseDirectory, "profiles", Name)); }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class UnityAotProfile : RuntimeProfile
    {
        public UnityAotProfile() : base("unityaot", true)
        {
        }
    }

    public static class Profile
    {
        public static readonly RuntimeProfile UnityTiny = new RuntimeProfile("unitytiny", true);
        public static readonly RuntimeProfile UnityAot = new UnityAotProfile();
        public static readonly RuntimeProfile UnityJit = new RuntimeProfile("unityjit", true);
        public static readonly RuntimeProfile Net20 = new RuntimeProfile("net20", false);

        public static RuntimeProfile Parse(string name)
        {
            var profile = new[] { UnityTiny, UnityAot, UnityJit, Net20 }.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
                throw new ArgumentException("Unknown profile " + name);
            return profile;
        }
    }
}
