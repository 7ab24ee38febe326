/*
 * Holds a static, process-wide list of AccBoxProduct registrations and static router name and COM
 * port settings; the private constructor blocks instances, and connect and shutDown have empty
 * bodies.
 */
using System.Collections;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories {
	public class AccBoxManager {

		public static string bullRouterName = "LAB3";
		public static int bullComPort = 1;

		private static ArrayList products = new ArrayList();

		private AccBoxManager() {
		}

		public static void RegisterProduct(AccBoxProduct product) {
			products.Add( product );
		}

		public static void connect() {
		}

		public static void shutDown() {
		}
	}
}
