/*
 * Sealed exception that passes its message to the base exception and keeps the serialization
 * constructor that serializable exceptions need.
 */
using System;
using System.Runtime.Serialization;
using torneTec.Veos.Libraries.VeosCore.Exceptions;

namespace torneTec.Veos.Components.SimulatorKernel.Internal
{
    [Serializable()]
    internal sealed class AccessRestrictionException : VeosCoreException
    {
        #region Methods

        public AccessRestrictionException(string message) : base(message)
        {
        }

        /// <summary>
        /// The runtime calls this constructor when it deserializes the exception.
        /// </summary>
        private AccessRestrictionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
