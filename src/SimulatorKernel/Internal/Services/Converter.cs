/*
 * Translates between the kernel's internal types and the interface types. A Fault received over
 * the interface becomes a matching .NET exception, and a VEOS message event becomes an interface
 * Message whose type, severity and target come from private enum switches. The public Convert
 * overloads are extension methods, so callers write fault.Convert() or e.Convert(). The private
 * enum overloads throw ArgumentOutOfRangeException for any value they do not list.
 */
using System;
using torneTec.Veos.Components.BackplaneManager.Exceptions;
using torneTec.Veos.Components.SimulatorKernel.Exceptions;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.VeosCore.Exceptions;
using torneTec.Veos.Libraries.VeosCore.MessageHandling;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
  /// <summary>
  /// Contains methods for converting types that are used in the interface and
  /// internally.
  /// </summary>
  internal static class Converter
  {
    /// <summary>
    /// Picks the exception class from fault.Type and passes it only fault.Message. The exception is
    /// returned rather than thrown, so the caller decides whether to throw it.
    /// </summary>
    public static Exception Convert(this Fault fault)
    {
      switch (fault.Type)
      {
        case FaultType.VeosCoreException:
          return new VeosCoreException(fault.Message);
        case FaultType.AccessRestrictionException:
          return new AccessRestrictionException(fault.Message);
        case FaultType.InvalidSimulatorStateException:
          return new InvalidSimulatorStateException(fault.Message);
        case FaultType.InvalidSimulationSettingException:
          return new InvalidSimulationSettingException(fault.Message);
        case FaultType.InvalidApplicationProcessSettingException:
          return new InvalidApplicationProcessSettingException(fault.Message);
        case FaultType.SimulationTerminatedException:
          return new SimulationTerminatedException(fault.Message);
        case FaultType.PendingCommandException:
          return new PendingCommandException(fault.Message);
        case FaultType.NotConnectedException:
          return new NotConnectedException(fault.Message);
        // A fault type without a case yields a new ArgumentOutOfRangeException that carries no
        // message, so the fault's text is not passed on.
        default:
          return new ArgumentOutOfRangeException();
      }
    }

    public static Message Convert(this VeosBaseMessageEventArgs e)
    {
      // Type and Text are set whether or not e.Message is null. The message type switch can throw
      // before any other field is filled.
      var result = new Message
      {
        Type = Convert(e.MessageType),
        Text = MessageTextManager.Instance.GetMessageText(e.Message)
      };

      // Without a message object, ModuleName, Severity and Target keep their default values.
      if (e.Message != null)
      {
        result.ModuleName = e.Message.ModuleName;
        result.Severity = Convert(e.Message.Severity);
        result.Target = Convert(e.Message.DialogFormat);
      }

      return result;
    }

    private static MessageType Convert(this VeosMessageType type)
    {
      switch (type)
      {
        case VeosMessageType.HybridDesk:
          return MessageType.HybridDesk;
        case VeosMessageType.RunTool:
          return MessageType.RunTool;
        case VeosMessageType.Core:
          return MessageType.Core;
        case VeosMessageType.VEOS:
          return MessageType.VEOS;
        default:
          throw new ArgumentOutOfRangeException(nameof(type), type, null);
      }
    }

    /// <summary>
    /// Folds the source severities into four levels. For example, Severity.Critical and
    /// Severity.Panic both become MessageSeverityType.Error, and Severity.None becomes Detail.
    /// </summary>
    private static MessageSeverityType Convert(this Severity severity)
    {
      switch (severity)
      {
        case Severity.None:
          return MessageSeverityType.Detail;
        case Severity.Information:
          return MessageSeverityType.Information;
        case Severity.Warning:
          return MessageSeverityType.Warning;
        case Severity.Error:
        case Severity.Critical:
        case Severity.Panic:
          return MessageSeverityType.Error;
        default:
          throw new ArgumentOutOfRangeException(nameof(severity), severity, null);
      }
    }

    /// <summary>
    /// Only DisplayOnly and Browse are mapped. Any other dialog format throws, which ends the whole
    /// message conversion.
    /// </summary>
    private static MessageTargetType Convert(this DialogFormat format)
    {
      switch (format)
      {
        case DialogFormat.DisplayOnly:
          return MessageTargetType.DisplayOnly;
        case DialogFormat.Browse:
          return MessageTargetType.Browse;
        default:
          throw new ArgumentOutOfRangeException(nameof(format), format, null);
      }
    }
  }
}
