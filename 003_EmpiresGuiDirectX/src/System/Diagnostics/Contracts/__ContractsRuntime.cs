/*
 * Handles a failed precondition by raising the contract-failed event for a display message, then
 * building an exception of the requested type by reflection and throwing it.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace System.Diagnostics.Contracts
{
    static class __ContractsRuntime
	{
		[DebuggerNonUserCode]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		internal static void Requires<TException>(bool condition, string msg, string conditionTxt) where TException : Exception {
			if (!condition) {
				// Raising the event runs any ContractFailed handlers before the exception is
				// built.
				string displayMessage = ContractHelper.RaiseContractFailedEvent(ContractFailureKind.Precondition, msg, conditionTxt, null);
				Exception exceptionObject = null;
				var constructor = typeof(TException).GetConstructor (new[]{ typeof(string),typeof(string) });
				if (constructor != null) {
					// Exceptions whose first parameter is named paramName, such as
					// ArgumentNullException, take msg as the parameter name and the display
					// message second; other two-string constructors get the display message first.
					exceptionObject = constructor.GetParameters()[0].Name == "paramName" ? constructor.Invoke (new object[] {
						msg,
						displayMessage
					}) as Exception:constructor.Invoke (new object[] {
						displayMessage,
						msg
					}) as Exception;
				}
				else {
					// With no two-string constructor, a single-string constructor receives just
					// the display message.
					var constructor2 = typeof(TException).GetConstructor(new[] { typeof(string) });
					if (constructor2 != null) {
						exceptionObject = constructor2.Invoke(new object[] {
							displayMessage
						}) as Exception;
					}
				}
				// With no usable constructor, an ArgumentException naming msg as the parameter is
				// thrown instead.
				if(exceptionObject == null)
					throw new ArgumentException(displayMessage, msg);
				throw exceptionObject;
			}
		}
	}
}
