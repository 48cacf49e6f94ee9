/*
 * Starts a console server that exposes customer, factory, session-bound and calculation services
 * through .NET Remoting, configured from the application's config file, and through WCF service
 * hosts. Main starts Remoting first, then opens the four WCF hosts, then takes a named mutex and
 * waits for Enter. The services only write to the console, keep a per-session string, or push
 * fixed progress values and a fixed result through a callback channel.
 */
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Threading;
using Shared;
using System.ServiceModel;

namespace Server
{
    class ServerProgram
    {
        /// <summary>
        /// Hosts are kept in static fields, which hold them for the life of the process.
        /// </summary>
        static ServiceHost _customerServiceHost;
        static ServiceHost _sessionBoundServiceHost;
        static ServiceHost _factoryHost;
        static ServiceHost _calcHost;


        public static void Main(string[] args)
        {
            StartRemotingServer();
            StartWCFServer();

            // If another process already holds this named mutex, ownership is not granted and
            // WaitOne blocks until it is released; otherwise WaitOne returns at once because this
            // thread already owns it.
            Mutex mu = new Mutex(true, "DC7D454B-8B11-44cf-BFF5-FEBFA674EF46");
            mu.WaitOne();

            // Keeps the process, and with it every host and Remoting channel, alive until Enter is
            // pressed.
            Console.ReadLine();
        }

        

        private static void StartRemotingServer()
        {
            String confFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Channels and well-known types come entirely from the config file, so Remoting serves
            // only what that file declares.
            RemotingConfiguration.Configure(confFile);

            Console.WriteLine("Remoting-Server is running ...");
        }

        

        private static void StartWCFServer()
		{
			// Each ServiceHost takes its endpoints from configuration matched to the service type;
			// an exception from any Open stops the later hosts from opening.
			_customerServiceHost = new ServiceHost(typeof(CustomerService));
			_customerServiceHost.Open();

            _factoryHost = new ServiceHost(typeof(RemoteFactory));
            _factoryHost.Open();
            _sessionBoundServiceHost = new ServiceHost(typeof(MySessionBoundObject));
            _sessionBoundServiceHost.Open();

            _calcHost = new ServiceHost(typeof(CustomerCalculationService));
            _calcHost.Open();

            
			Console.WriteLine("WCF Server is running ...");
		}


        
    }

    public class CustomerService : MarshalByRefObject, ICustomerManager
    {



        public void StoreCustomer(Customer cust)
        {
            Console.WriteLine("Storing customer ...");

            // Only the comparison result is logged; the customer is not kept.
            if (cust.DefaultBillingAddress == cust.DefaultDeliveryAddress)
            {
                Console.WriteLine("Both addresses refer to the same Address object");
            }
            else
            {
                Console.WriteLine("The two address objects are different");
            }
        }

        public void TestException()
        {
            // Throws DivideByZeroException on every call.
            throw new DivideByZeroException();
        }



        public void StoreCustomerWithReferences(Customer cust)
        {
            Console.WriteLine("Storing customer ...");

            if (cust.DefaultBillingAddress == cust.DefaultDeliveryAddress)
            {
                Console.WriteLine("Both addresses refer to the same Address object");
            }
            else
            {
                Console.WriteLine("The two address objects are different");
            }
        }
    }

    public class CustomerCalculationService : ICustomerCalculation
    {

        public void CalculateLifetimeValue(int customerID)
        {
            // The callback channel comes from the current operation context, so this works only
            // when called over a duplex WCF endpoint.
            ICustomerCalculationCallback callback = OperationContext.Current.
                            GetCallbackChannel<ICustomerCalculationCallback>();

            // Four one-second pauses give about four seconds of reported progress before the fixed
            // result of 19344.00.
            Thread.Sleep(1000);

            callback.PercentCompleted(25);

            Thread.Sleep(1000);

            callback.PercentCompleted(50);

            Thread.Sleep(1000);

            callback.PercentCompleted(75);

            Thread.Sleep(1000);

            callback.PercentCompleted(100);

            callback.CalculationCompleted(19344.00M);
        }

    }

    public class RemoteFactory : MarshalByRefObject, IRemoteFactory
	{
		public RemoteFactory() {
			Console.WriteLine("RemoteFactory()");
		}

		/// <summary>
		/// Built from the endpoint configuration named "sessionbound" and shared by every
		/// RemoteFactory instance.
		/// </summary>
		public static ChannelFactory<IMySessionBoundObject> _fact = new ChannelFactory<IMySessionBoundObject>("sessionbound");

		public IMySessionBoundObject GetInstance() {
			Console.WriteLine("GetInstance");
			// Returns a new object created here, not a channel from _fact.
			return new MySessionBoundObject();
		}

        public EndpointAddress10 GetInstanceAddress()
        {
            Console.WriteLine("GetInstanceAddress");
            // Returns only the configured endpoint address of _fact, in the serializable
            // EndpointAddress10 form, which a client can use to open its own channel.
            return EndpointAddress10.FromEndpointAddress(_fact.Endpoint.Address);
        }
	}
	
	/// <summary>
	/// PerSession gives each client session its own instance, so a value from SetCurrentValue is
	/// seen only by later calls in that session and is null before it is set.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	public class MySessionBoundObject : MarshalByRefObject, IMySessionBoundObject
	{
		private string _value;
		public MySessionBoundObject() {
			Console.WriteLine("MySessionBoundObject()");
		}

		public void PrintCurrentValue() {
			Console.WriteLine("Current value is " + _value);
		}
		public string GetCurrentValue() {
			return _value;
		}

		public void SetCurrentValue(String val) {
			_value = val;
		}
	}
}
