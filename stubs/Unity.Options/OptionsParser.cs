// Stand-in for Unity.Options' parser: fills the public static fields of [ProgramOptions] classes from the command line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using NiceIO;

namespace Unity.Options
{
    public static class OptionsParser
    {
        public static bool HelpRequested(string[] args)
        {
            return args.Any(a => a == "--help" || a == "-h" || a == "-?");
        }

        public static void DisplayHelp(Assembly assembly, bool includeHidden)
        {
            Console.WriteLine("Usage: {0} [options]", assembly.GetName().Name);
            foreach (var field in OptionFields(assembly, includeHidden))
            {
                var names = string.Join(", ", NamesFor(field));
                Console.WriteLine("  {0} {1}", names.PadRight(40), field.GetCustomAttribute<HelpDetailsAttribute>()?.Summary);
            }
        }

        public static IEnumerable<string> Prepare(string[] args, Assembly assembly, bool includeHidden, Func<string, Type, object> customParser)
        {
            // Hidden options are still accepted; includeHidden only matters for help.
            var fields = OptionFields(assembly, true).ToList();
            var unknown = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                var separator = args[i].IndexOf('=');
                var name = separator < 0 ? args[i] : args[i].Substring(0, separator);
                var field = fields.FirstOrDefault(f => NamesFor(f).Contains(name));
                if (field == null)
                {
                    unknown.Add(args[i]);
                    continue;
                }

                string value;
                if (separator >= 0)
                    value = args[i].Substring(separator + 1);
                else if (field.FieldType == typeof(bool))
                    value = "true";
                else if (i + 1 < args.Length)
                    value = args[++i];
                else
                    throw new ArgumentException("The option " + name + " needs a value");

                try
                {
                    field.SetValue(null, Parse(field.FieldType, value, field.GetValue(null), customParser));
                }
                catch (Exception e)
                {
                    throw new ArgumentException(string.Format("Invalid value `{0}` for option {1}: {2}", value, name, e.Message), e);
                }
            }

            return unknown;
        }

        public static string OptionNameFor(Type type, string fieldName)
        {
            return NamesFor(type.GetField(fieldName)).First();
        }

        private static IEnumerable<FieldInfo> OptionFields(Assembly assembly, bool includeHidden)
        {
            return assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(ProgramOptionsAttribute)))
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .Where(f => includeHidden || !f.IsDefined(typeof(HideFromHelpAttribute)));
        }

        private static IEnumerable<string> NamesFor(FieldInfo field)
        {
            yield return Dashed(Regex.Replace(field.Name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant());
            var alias = field.GetCustomAttribute<OptionAliasAttribute>();
            if (alias != null)
                yield return Dashed(alias.Name);
        }

        private static string Dashed(string name)
        {
            return (name.Length == 1 ? "-" : "--") + name;
        }

        private static object Parse(Type type, string value, object current, Func<string, Type, object> customParser)
        {
            var elementType = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (elementType != null)
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (var item in (IEnumerable)current ?? new object[0])
                    list.Add(item);
                foreach (var part in value.Split(','))
                    list.Add(Parse(elementType, part, null, customParser));
                if (!type.IsArray)
                    return list;
                var array = Array.CreateInstance(elementType, list.Count);
                list.CopyTo(array, 0);
                return array;
            }

            if (type.IsEnum)
            {
                var flags = type.IsDefined(typeof(FlagsAttribute));
                var result = flags ? Convert.ToInt64(current) : 0L;
                foreach (var part in value.Split(','))
                {
                    var match = Enum.GetNames(type).FirstOrDefault(n => string.Equals(n, part.Replace("-", "").Trim(), StringComparison.OrdinalIgnoreCase));
                    if (match == null)
                        throw new ArgumentException("expected one of " + string.Join(", ", Enum.GetNames(type)));
                    var parsed = Convert.ToInt64(Enum.Parse(type, match));
                    result = flags ? result | parsed : parsed;
                }
                return Enum.ToObject(type, result);
            }

            if (type.IsPrimitive || type == typeof(string))
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (type == typeof(NPath))
                return new NPath(value);
            return customParser?.Invoke(value, type) ?? throw new NotSupportedException("no parser for " + type.Name);
        }
    }
}
