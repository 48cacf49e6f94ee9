/*
 * Starts a duplex WCF lifetime-value calculation and receives its progress and result through
 * callbacks on this same instance.
 */
using System;
using System.ServiceModel;
using Shared;

namespace Client
{
	public class Calculation : ICustomerCalculationCallback
	{
		private ICustomerCalculation _calc;

		public void CalculateLifetimeValue(int customerID)
		{
			// Register the callback class with the server so the server knows to send back messages.
			DuplexChannelFactory<ICustomerCalculation> factory = new DuplexChannelFactory<ICustomerCalculation>(this, "customercalculation");
			Console.WriteLine("Starting customer calculation");
			_calc = factory.CreateChannel();
			_calc.CalculateLifetimeValue(customerID);
			Console.WriteLine("Calculation started");
		}
		#region ICustomerCalculationCallback Members

		public void PercentCompleted(int percentCompleted)
		{
			Console.WriteLine("{0} % completed", percentCompleted);
		}

		/// <summary>
		/// Callback for the final result: it closes the channel stored in _calc by
		/// CalculateLifetimeValue, so it relies on that call having run first on this instance.
		/// </summary>
		public void CalculationCompleted(decimal lifetimeValue)
		{
			Console.WriteLine("Lifetime value is {0}.", lifetimeValue);
			((ICommunicationObject)_calc).BeginClose(null, null);
		}

		#endregion
	}
}
