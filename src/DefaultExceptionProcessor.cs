/*
 * Turns an exception into report data: its own stack trace text, an empty log list, and an
 * extra-data dictionary whose single "X-Xamarin-StackTrace" entry is a nested dictionary tree.
 * GetExtendedStackTrace builds each tree node from the exception's type name and the per-frame
 * list from GatherFrameData, then recurses into inner exceptions to add child nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
	internal class DefaultExceptionProcessor : IExceptionProcessor
	{
		/// <summary>
		///     Gets the exception stack trace.
		/// </summary>
		/// <returns>String.</returns>
		public string GetStackTrace(Exception exception)
		{
			return exception.StackTrace;
		}

		/// <summary>
		///     Gathers extra information on the combinations of exceptions and frames.
		/// </summary>
		public IDictionary GatherExtraDataForException(Exception exception)
		{
			var extendedStackTrace = new Dictionary<string, object>();
			extendedStackTrace["X-Xamarin-StackTrace"] = GetExtendedStackTrace(exception);
			return extendedStackTrace;
		}

		/// <summary>
		///     Gathers extra history from devices that can support it.
		/// </summary>
		/// <returns>The logs.</returns>
		public IEnumerable<Log> GatherLogs()
		{
			return new List<Log>();
		}

		private IEnumerable GatherFrameData(Exception exception)
		{
			var frameData = new List<IDictionary>();
			// Frames come from where the exception was thrown, so an exception that was never
			// thrown yields zero frames and an empty list.
			var trace = new StackTrace(exception);
			for (var i = 0; i < trace.FrameCount; i++)
			{
				var frame = trace.GetFrame(i);
				var method = frame.GetMethod();
				var data = new Dictionary<string, object>();

				// DeclaringType is null for module-level methods, and then the "methodNamespace"
				// key is simply left out.
				if (method.DeclaringType != null)
				{
					data["methodNamespace"] = method.DeclaringType.FullName;
				}
				data["method"] = method.ToString();

				// The metadata token and the module version id together pin the method to one
				// exact build of its module, while the IL and native offsets locate the position
				// within it.
				data["metadataToken"] = method.MetadataToken;
				data["ilOffset"] = frame.GetILOffset();
				data["nativeOffset"] = frame.GetNativeOffset();
				data["mvid"] = method.Module.ModuleVersionId.ToString();

				frameData.Add(data);
			}

			return frameData;
		}

		private IDictionary GetExtendedStackTrace(Exception exception)
		{
			var result = new Dictionary<string, object>();

			result["type"] = exception.GetType().Name;
			result["frames"] = GatherFrameData(exception);

			// get all inner exceptions
			var aggregate = exception as AggregateException;
			// An AggregateException contributes every inner exception, each traced recursively;
			// any other exception contributes at most its single InnerException, still wrapped in
			// a list so "inner" keeps one shape.
			if (aggregate != null)
			{
				var innerValues = new List<IDictionary>();
				foreach (var innerException in aggregate.InnerExceptions)
				{
					innerValues.Add(GetExtendedStackTrace(innerException));
				}

				// An aggregate with no inner exceptions gets no "inner" key rather than an empty
				// list.
				if (innerValues.Count > 0)
				{
					result["inner"] = innerValues;
				}
			}
			else if (exception.InnerException != null)
			{
				var innerValues = new List<IDictionary>();
				innerValues.Add(GetExtendedStackTrace(exception.InnerException));
				result["inner"] = innerValues;
			}

			return result;
		}
	}
}
