/*
 * Demonstrates calls from a client to a local server. It waits until the server is reachable, then
 * runs simple Remoting and WCF calls, WCF exception handling, and per-instance state through
 * Remoting and through WCF both with and without a factory service. It ends with a duplex callback
 * calculation. Endpoint names such as "customermanager" refer to client endpoint configuration
 * that is not defined in code.
 */
using System;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Shared;

namespace Client
{
	internal class ClientProgram
	{
		
		public static void Main( string[] args )
		{
			Console.WriteLine("Waiting for server to start");

			// Named mutex shared with the server process by name; the server is assumed to hold it
			// while running.
			Mutex mutex = new Mutex(false, "DC7D454B-8B11-44cf-BFF5-FEBFA674EF46");
			// A timeout (false) means another process holds the mutex, so the loop ends. Acquiring
			// it means no owner, so it is released again and port 8084 is probed instead. A
			// successful connect also ends the loop, and a refused connect retries after 200 ms.
			while ( mutex.WaitOne( 200, false ) )
			{
				mutex.ReleaseMutex();
				// Mono keeps named mutexes inside one process: the server is up once its last WCF host listens
				try { new TcpClient( "localhost", 8084 ).Close(); break; } catch ( SocketException ) { Thread.Sleep( 200 ); }
			}

			// Simple call
			CallSimpleServiceWithRemoting();
			CallSimpleServiceWithWCF();
			CallSimpleServiceWithReferencePreservation();
			CallExceptionMethod();
			Console.WriteLine();

			// Relation with same lifetime management
			CallRemoteObjectWithRemoting();
			CallRemoteObjectWithWCFWithoutFactory();
			CallRemoteObjectWithWCFWithFactory();
			Console.WriteLine();

			// Remote callbacks
			Calculation calculation = new Calculation();
			// The callbacks print progress and the result on whatever thread WCF delivers them on,
			// possibly after "Done".
			calculation.CalculateLifetimeValue(1234);

			Console.WriteLine("Done");
			// Keeps the process alive until Enter is pressed, so callbacks that are still pending
			// can still arrive.
			Console.ReadLine();
		}

		private static void CallSimpleServiceWithRemoting()
		{
            Console.WriteLine("Calling a simple service with .NET Remoting");
            Customer customer = CreateDefaultCustomer();
			// Activator.GetObject only builds a transparent proxy for the URL; nothing is sent
			// until StoreCustomer is invoked.
			ICustomerManager customerManager = (ICustomerManager) Activator.GetObject(typeof(ICustomerManager), "http://localhost:8080/CustomerManager.rem");
			
			customerManager.StoreCustomer(customer);
		}

        private static void CallSimpleServiceWithWCF()
        {
            Console.WriteLine("Calling a simple service with WCF");
            Customer customer = CreateDefaultCustomer();
            ChannelFactory<ICustomerManager> factory = new ChannelFactory<ICustomerManager>("customermanager");
            ICustomerManager customerManager = factory.CreateChannel();

            customerManager.StoreCustomer(customer);
        }

        private static void CallSimpleServiceWithReferencePreservation()
        {
            Console.WriteLine("Calling a simple service with WCF (reference preservation)");
            Customer customer = CreateDefaultCustomer();
            ChannelFactory<ICustomerManager> factory = new ChannelFactory<ICustomerManager>("customermanager");
            ICustomerManager customerManager = factory.CreateChannel();

            // Same customer as the plain call, whose billing and delivery address are one shared
            // object, sent through the operation meant to keep that sharing.
            customerManager.StoreCustomerWithReferences(customer);
        }

		private static void CallRemoteObjectWithRemoting()
		{
			// We have to get our factory classes first
			IRemoteFactory factory = (IRemoteFactory) Activator.GetObject(typeof(IRemoteFactory), "http://localhost:8080/Factory.rem");
            // Two separate calls are made so that each proxy refers to its own server object; the
            // check below passes only if their stored values stay apart.
            IMySessionBoundObject session1 = factory.GetInstance();
            IMySessionBoundObject session2 = factory.GetInstance();

			session1.SetCurrentValue( "Hello" );
			session2.SetCurrentValue( "World" );
            session1.PrintCurrentValue();
            session2.PrintCurrentValue();

            if (session1.GetCurrentValue() == "Hello" && session2.GetCurrentValue() == "World")
            {
				Console.WriteLine("Remote instance management works as expected");
            }
        }

        private static void CallExceptionMethod()
        {
            Console.WriteLine("Calling an method which throws an Exception with WCF");
            ChannelFactory<ICustomerManager> factory = new ChannelFactory<ICustomerManager>("customermanager");
            ICustomerManager customerManager = factory.CreateChannel();

            try
            {
                // Catch order matters: FaultException must come before the general Exception
                // handler, or it would never be reached.
                customerManager.TestException();
            }
            catch (DivideByZeroException)
            {
                Console.WriteLine("Caught a DivideByZeroException");
            }
            catch (FaultException ex)
            {
                Console.WriteLine("Caught a FaultException: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Caught another Exception: " + ex.GetType().FullName + " - " + ex.Message);
            }
        }

        private static void CallRemoteObjectWithWCFWithFactory()
        {
            ChannelFactory<IRemoteFactory> channelFactory = new ChannelFactory<IRemoteFactory>("factory");
            IRemoteFactory factory = channelFactory.CreateChannel();
            // The factory service returns addresses in the serializable EndpointAddress10 form;
            // ToEndpointAddress turns them back into usable endpoint addresses.
            EndpointAddress10 address1 = factory.GetInstanceAddress();
            EndpointAddress10 address2 = factory.GetInstanceAddress();

            // The binding is built in code here rather than read from configuration, so it has to
            // match the binding the server uses for these addresses.
            ChannelFactory<IMySessionBoundObject> factory1 = new ChannelFactory<IMySessionBoundObject>(new NetTcpBinding(), address1.ToEndpointAddress());
            ChannelFactory<IMySessionBoundObject> factory2 = new ChannelFactory<IMySessionBoundObject>(new NetTcpBinding(), address2.ToEndpointAddress());

            IMySessionBoundObject session1 = factory1.CreateChannel();
            IMySessionBoundObject session2 = factory2.CreateChannel();

            session1.SetCurrentValue("Hello");
			session2.SetCurrentValue( "World" );
            session1.PrintCurrentValue();
            session2.PrintCurrentValue();

            if (session1.GetCurrentValue() == "Hello" && session2.GetCurrentValue() == "World")
            {
                Console.WriteLine("Remote instance management works as expected");
            }
        }

        private static void CallRemoteObjectWithWCFWithoutFactory()
        {
            // Both channels share one configured endpoint, so distinct values below show that the
            // service keeps separate state per channel or session rather than per endpoint.
            ChannelFactory<IMySessionBoundObject> factory = new ChannelFactory<IMySessionBoundObject>("sessionbound");
            IMySessionBoundObject session1 = factory.CreateChannel();
            IMySessionBoundObject session2 = factory.CreateChannel();

            session1.SetCurrentValue("Hello");
			session2.SetCurrentValue( "World" );
            session1.PrintCurrentValue();
            session2.PrintCurrentValue();

            if (session1.GetCurrentValue() == "Hello" && session2.GetCurrentValue() == "World")
            {
                Console.WriteLine("Remote instance management works as expected");
            }
        }
        
		private static Customer CreateDefaultCustomer()
		{
			Customer customer = new Customer();
			customer.Firstname = "John";
			customer.Lastname = "Doe";
			customer.DefaultBillingAddress = new Address();
			customer.DefaultBillingAddress.Street = "One Microsoft Way";
			// Delivery and billing address are the same Address instance, not copies.
			customer.DefaultDeliveryAddress = customer.DefaultBillingAddress;
            return customer; 
        }
    }
}
