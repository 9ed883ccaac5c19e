/*
 * Declares three private enums nested in the partial SyleLor class, and a public exception type
 * with the standard three constructors.
 */
using System;

namespace Brarovo.Front.Api.SyleLor
{

    public partial class SyleLor
    {
        /// <summary>
        /// NotApplicable is the zero value, so an unassigned field of this type reads as
        /// NotApplicable.
        /// </summary>
        private enum RecoveredSplitPayment
        {
            NotApplicable,
            NativeOnly,
            VerifiedSibling,
            NeedsSelectedExit,
            Protected,
            AmountChanged
        }

        private enum OrdinarySplitExitResult
        {
            NotApplicable,
            Returned,
            Interrupted,
            Selected
        }

        /// <summary>
        /// Current is the zero value and therefore the default.
        /// </summary>
        private enum RecoveredMappingState
        {
            Current,
            Unavailable,
            Conflicting
        }
    }

    public class ChangeSelnorenException : Exception
    {
        public ChangeSelnorenException() : base() { }
        public ChangeSelnorenException(string message) : base(message) { }
        /// <summary>
        /// Keeps the causing exception as InnerException.
        /// </summary>
        public ChangeSelnorenException(string message, Exception innerException) : base(message, innerException) { }
    }

}
