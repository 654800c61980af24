// Stand-in for the outside library torneTec.Veos.Libraries.VeosCore (exceptions); not the real product.
using System;
using System.Runtime.Serialization;

namespace torneTec.Veos.Libraries.VeosCore.Exceptions
{
    /// <summary>Base of the exceptions the VEOS libraries throw.</summary>
    [Serializable]
    public class VeosCoreException : Exception
    {
        public VeosCoreException(string message) : base(message)
        {
        }

#pragma warning disable SYSLIB0051
        protected VeosCoreException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
#pragma warning restore SYSLIB0051
    }
}
