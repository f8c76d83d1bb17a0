/*
 * Declares two marker attributes for the JSON models: JsonIgnore leaves a member out, and
 * JsonFieldType records the member's collection category in IgnoredType.
 */
using System;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	[AttributeUsage (AttributeTargets.Property | AttributeTargets.Field)]
	class JsonIgnore : Attribute
	{
	}

	/// <summary>
	/// If the type is in this list, the data is sadly sent over.
	/// </summary>
	[AttributeUsage (AttributeTargets.Property | AttributeTargets.Field)]
	class JsonFieldType : Attribute
	{
		public Insights.CollectionTypes IgnoredType;
		public JsonFieldType(Insights.CollectionTypes collectionType)
		{
			IgnoredType = collectionType;
		}
	}
}
