/*
 * Represents a failed service lookup, optionally recording the requested service Type. Only the
 * Type constructor sets that field; the other constructors leave it null.
 */
using System;
using System.Runtime.Serialization;

namespace Jalvara.VisualStudio
{
  [Serializable]
  class ServiceNotFoundException : Exception
  {
    private Type type;

    public ServiceNotFoundException()
    {
      type = null;
    }

    public ServiceNotFoundException(string message) : base(message)
    {
      type = null;
    }

    /// <summary>
    /// No message is passed to the base here, so Exception supplies its default message.
    /// </summary>
    public ServiceNotFoundException(Type type)
    {
      this.type = type;
    }

    public ServiceNotFoundException(string message, Exception innerException) : base(message, innerException)
    {
      type = null;
    }

    protected ServiceNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
      type = null;
    }
  }
}
