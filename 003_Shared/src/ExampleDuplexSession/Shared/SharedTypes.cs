/*
 * Shared WCF contracts for the client and the service. Customer and Address are data contracts. An
 * attribute switches an operation to reference-preserving serialization. The service contracts
 * cover a duplex calculation with one-way callbacks, a session-bound object, and a factory that
 * hands out an endpoint address.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Runtime.Serialization;


namespace Shared {
  /// <summary>
  /// Both address fields may point to the same Address instance. Without reference preservation,
  /// the serializer writes each reference separately, so the receiver gets two distinct copies.
  /// </summary>
  [Serializable]
  [DataContract]
  public class Customer {
    [DataMember]
    public string Firstname;
    [DataMember]
    public string Lastname;
    [DataMember]
    public Address DefaultDeliveryAddress;
    [DataMember]
    public Address DefaultBillingAddress;
  }

  [Serializable]
  [DataContract]
  public class Address {
    [DataMember]
    public string Street;
    [DataMember]
    public string Zipcode;
    [DataMember]
    public string City;
    [DataMember]
    public string State;
    [DataMember]
    public string Country;
    [DataMember]
    public string AttentionOf; //optional
  }


  /// <summary>
  /// This attribute can be added to remote methods taking Customer as a parameter
  /// in order to serialize and deserialize the complete graph of connected Customer, Address object. 
  /// </summary>
  public class PreserveReferencesAttribute : Attribute , IOperationBehavior {
    public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters) {
    }
    public void ApplyClientBehavior(OperationDescription description, System.ServiceModel.Dispatcher.ClientOperation proxy) {
      // Each call builds a PreserveReferencesOperationBehavior for this operation's description
      // and lets it configure the client side.
      new PreserveReferencesOperationBehavior(description).ApplyClientBehavior(description, proxy);
    }
    public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch) {
      new PreserveReferencesOperationBehavior(description).ApplyDispatchBehavior(description, dispatch);
    }
    public void Validate(OperationDescription description) {
    }
  }


  /// <summary>
  /// Clients must supply a callback implementation over a duplex-capable binding. The one-way call
  /// returns at once, and progress and the result arrive later through the callback methods.
  /// </summary>
  [ServiceContract(CallbackContract = typeof(ICustomerCalculationCallback))]
  public interface ICustomerCalculation {
    [OperationContract(IsOneWay = true)]
    void CalculateLifetimeValue(int customerID);
  }

  [ServiceContract]
  public interface ICustomerCalculationCallback {
    [OperationContract(IsOneWay = true)]
    void PercentCompleted(int percentCompleted);
    [OperationContract(IsOneWay = true)]
    void CalculationCompleted(decimal lifetimeValue);
  }


  [ServiceContract]
  public interface ICustomerManager {
    [OperationContract]
    void StoreCustomer(Customer cust);

    [PreserveReferences]
    [OperationContract]
    void StoreCustomerWithReferences(Customer cust);

    [OperationContract]
    void TestException();
  }


  /// <summary>
  /// The binding must support sessions, or opening the channel or host fails.
  /// </summary>
  [ServiceContract(SessionMode = SessionMode.Required)]
  public interface IMySessionBoundObject {
    [OperationContract]
    string GetCurrentValue();
    [OperationContract]
    void SetCurrentValue(string val);
    [OperationContract]
    void PrintCurrentValue();
  }

  [ServiceContract]
  public interface IRemoteFactory {
    /// <summary>
    /// This method has no OperationContract, so it is not exposed remotely. Only GetInstanceAddress
    /// can be called.
    /// </summary>
    IMySessionBoundObject GetInstance();
    [OperationContract]
    EndpointAddress10 GetInstanceAddress();
  }
}
