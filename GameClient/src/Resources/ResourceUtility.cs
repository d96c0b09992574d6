/*
 * Builds lowercase resource paths of the form content/<type>/<format>/<name> from the enum member
 * names. resourceName keeps its own case, and a null or empty name throws ArgumentNullException.
 */
using System;

namespace GameClient.Resources
{
	public static class ResourceUtility
	{
		public static string ResourceTypeToString(ResourceType resourceType)
		{
			return resourceType.ToString().ToLower();
		}

		public static string ResourceFormatToString(ResourceFormat resourceFormat)
		{
			return resourceFormat.ToString().ToLower();
		}

		public static string GetPathForResource(string resourceName, ResourceType resourceType, ResourceFormat resourceFormat)
		{
			if (string.IsNullOrEmpty(resourceName))
				throw new ArgumentNullException("resourceName");

			return "content/" + ResourceTypeToString(resourceType) + "/" + ResourceFormatToString(resourceFormat) + "/" + resourceName;
		}
	}
}
