/*
 * Beh's static constructor builds one shared DataSet with the float "nisse" set to 5 and attaches
 * a ValueServer to it through infectTree. TestMarshalObj derives from MarshalByRefObject, so
 * remote callers reach it through a proxy; it hands out that DataSet and offers a wait/pulse pair
 * on its type lock.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	public class Beh
	{
		internal static ValueServer testValueServer;

		internal static DataSet testDataSet;
		public static DataSet DataSet { get { return testDataSet; } }

		static Beh()
		{
			testDataSet = new DataSet();
			testDataSet.setFloat("nisse", new DoubleEx(5));

			testValueServer = new ValueServer(false);
			testValueServer.infectTree(testDataSet);
		}
	}

	public class TestMarshalObj : System.MarshalByRefObject
	{
		static TestMarshalObj()
		{
		}

		public DataSet getDataSet()
		{ 
			Console.WriteLine("Nu kör jag");
			return Beh.testDataSet;
		}

		public static void waity()
		{
			lock(typeof(TestMarshalObj)) {
				// Blocks until another thread calls notifyiy; a pulse sent before this wait begins
				// is not remembered.
				System.Threading.Monitor.Wait(typeof(TestMarshalObj));
			}
		}

		public void notifyiy()
		{
			lock(typeof(TestMarshalObj)) {
				System.Threading.Monitor.PulseAll(typeof(TestMarshalObj));
			}
		}
	}
}
