/*
 * Static wrappers that pass text or an exception through SafeDiagnostics before writing it to the
 * plugin log at the named level, so each message sent through them is filtered first.
 */
using Brarovo.Front.Api.SyleLor.Reliability;
using System;

namespace Brarovo.Front.Api.SyleLor
{
	internal sealed class SafeLog
	{
		internal static readonly SafeLog Instance = new SafeLog();

		internal static void Info(string text) => PluginContext.Log.Info(SafeDiagnostics.Message(text));

		internal static void Warn(string text) => PluginContext.Log.Warn(SafeDiagnostics.Message(text));

		internal static void Error(string text) => PluginContext.Log.Error(SafeDiagnostics.Message(text));

		internal static void Info(Exception error) => PluginContext.Log.Info(SafeDiagnostics.Exception(error));

		internal static void Error(Exception error) => PluginContext.Log.Error(SafeDiagnostics.Exception(error));
	}
}
