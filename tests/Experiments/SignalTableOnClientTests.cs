using System;
using System.Reflection;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Results;
using NUnit.Framework;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// An ended experiment's signal table, as a client holds it: served by a value server, read by
	/// a value client of its own (not the server's local one).
	/// </summary>
	public class SignalTableOnClientTests
	{
		[Test]
		public void SignalTableWithItsBaselineDefinitionWriteLockedOnAClientIsReleasedWithoutError()
		{
			PrimitiveTypes.registerTypes();
			PolynomialBaselineDefinition.registerType();
			TableValue table = new TableValue();
			using (table.lockNonRecursive(LockType.WRITE))
			{
				// As the ampoule wizard adds it at the experiment's end.
				PolynomialBaselineDefinition definition = new PolynomialBaselineDefinition();
				definition.addPolynomSegment(1, new int[] { 0, 2 }, new int[] { 1 });
				table.createInfo().addValue(definition, "baselineDefinition");
			}
			ValueServer server = new ValueServer(false);
			server.infectTree(table);
			BottomFemaleSocket link = new BottomFemaleSocket("client");
			link.UseDedicatedThreads = true;
			server.acceptClient(link.getSocket(false), "client");
			ValueClient client = (ValueClient)typeof(ValueClient).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
				new Type[] { typeof(HandleValueClient), typeof(ReceiverSocket) }, null).Invoke(new object[] { null, link.getSocket(true) });
			client.start();
			try
			{
				TableValue onClient = (TableValue)client.getValue(server.getValueID(table));
				// The data reduction page clones the table under a write lock; its release uploads
				// the baseline definition.
				using (onClient.Lock(LockType.WRITE))
					Assert.IsTrue(onClient.getInfo().getValue("baselineDefinition") is PolynomialBaselineDefinition);
				PolynomialBaselineDefinition onServer = (PolynomialBaselineDefinition)table.getInfo().getValue("baselineDefinition");
				Assert.AreEqual(1, onServer.NumSegments);
				CollectionAssert.AreEqual(new int[] { 0, 2 }, onServer.GetSegment(0).FitSections);
			}
			finally
			{
				client.stop();
				server.close();
			}
		}

		[Test]
		public void BaselineFitOnASignalHistoryWithoutSectionsStartsAndStops()
		{
			// As a titration's initial baseline starts it: on the calorimeter's live history,
			// which carries no table sections.
			PrimitiveTypes.registerTypes();
			BaselineFitHelper fit = new BaselineFitHelper(new TableValue[] { new TableValue() });
			fit.Start();
			fit.Stop();
		}
	}
}
