using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Runtime.Serialization;


namespace Shared {
  /// <summary>
  /// Writes and reads the operation's messages with a DataContractSerializer that preserves object references,
  /// on the client and on the service alike.
  /// </summary>
  public class PreserveReferencesOperationBehavior : IOperationBehavior, IClientMessageFormatter, IDispatchMessageFormatter {
    private readonly OperationDescription _description;
    private readonly DataContractSerializer _serializer;
    private readonly ParameterInfo[] _arguments;

    public PreserveReferencesOperationBehavior(OperationDescription description) {
      _description = description;
      // Every message part and return type is a known type, since the body is an object[] whose
      // elements may be any of them; void is excluded.
      Type[] knownTypes = description.Messages.SelectMany(m => m.Body.Parts.Concat(new[] { m.Body.ReturnValue }))
        .Where(p => p != null && p.Type != typeof(void)).Select(p => p.Type).ToArray();
      // The fifth argument turns on reference preservation, so an object reached twice in one
      // message is written once and read back as a single instance.
      _serializer = new DataContractSerializer(typeof(object[]), knownTypes, int.MaxValue, false, true, null);
      _arguments = description.SyncMethod?.GetParameters();
    }

    public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters) {
    }
    public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy) {
      proxy.Formatter = this;
    }
    public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch) {
      dispatch.Formatter = this;
    }
    public void Validate(OperationDescription description) {
    }

    public Message SerializeRequest(MessageVersion version, object[] parameters) {
      // Mono hands the client every argument of the method; the request carries the in and ref ones
      if (parameters.Length > _description.Messages[0].Body.Parts.Count)
        parameters = parameters.Where((p, i) => !_arguments[i].IsOut).ToArray();
      return Message.CreateMessage(version, _description.Messages[0].Action, parameters, _serializer);
    }
    public void DeserializeRequest(Message message, object[] parameters) {
      // The body must have no more entries than parameters, or CopyTo throws.
      message.GetBody<object[]>(_serializer).CopyTo(parameters, 0);
    }
    public Message SerializeReply(MessageVersion version, object[] parameters, object result) {
      // The body is the result followed by every parameter, e.g. result r and parameters [a, b]
      // give [r, a, b].
      return Message.CreateMessage(version, _description.Messages[1].Action, new[] { result }.Concat(parameters).ToArray(), _serializer);
    }
    public object DeserializeReply(Message message, object[] parameters) {
      object[] body = message.GetBody<object[]>(_serializer);
      // The return value comes first, then the out and ref values: .NET hands the client only those, Mono every argument
      for (int i = 0, next = 1; i < parameters.Length; i++)
        if (parameters.Length == body.Length - 1 || _arguments[i].IsOut || _arguments[i].ParameterType.IsByRef)
          parameters[i] = body[next++];
      return body[0];
    }
  }
}
