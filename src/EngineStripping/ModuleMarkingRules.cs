using Mono.Cecil;

namespace AlreTro.EngineStripping
{
	internal static class ModuleMarkingRules
	{
		public static bool RequiresMarkingOfModule(UnityLinkContext context, MethodDefinition method)
		{
			if (!context.EngineStripping.IsMemberOfRegisteredModule(method))
				return false;

			// Methods which are extern are required by their module
			if (method.IsInternalCall)
				return true;

			// Only members of engine objects require their module
			if (!MonoBehaviorUtilities.IsUnityObject(context, method.DeclaringType))
				return false;

			return true;
		}

		public static bool RequiresMarkingOfModule(UnityLinkContext context, IMemberDefinition member)
		{
			if (!context.EngineStripping.IsMemberOfRegisteredModule(member))
				return false;

			// Only members of engine objects require their module
			if (!MonoBehaviorUtilities.IsUnityObject(context, member.DeclaringType))
				return false;

			return true;
		}
	}
}
