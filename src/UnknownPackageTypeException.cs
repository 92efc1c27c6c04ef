/*
 * Defines an internal, serializable exception that adds no data or behavior of its own, offering
 * the usual constructors for no message, a message, or a message with an inner exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    [Serializable]
    internal class UnknownPackageTypeException : Exception
    {
        public UnknownPackageTypeException()
        {
        }

        public UnknownPackageTypeException(string message) : base(message)
        {
        }

        public UnknownPackageTypeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets formatter-based serialization rebuild the exception from SerializationInfo, as
        /// [Serializable] expects.
        /// </summary>
        [ExcludeFromCodeCoverage]
        protected UnknownPackageTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
