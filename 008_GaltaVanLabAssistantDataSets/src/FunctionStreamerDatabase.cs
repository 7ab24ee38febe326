/*
 * Restricts the base streamer registry to types derived from SimpleFunction, throwing
 * ArgumentException before base registration, and casts instantiated values back to
 * SimpleFunction.
 */
using System;

using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets {
	/// <summary>
	/// Specialized StreamerDatabase for 'Function's. Strongly typed. Contains static instance shared by the Function package
	/// </summary>
	public class FunctionStreamerDatabase : StreamerDatabase {
		/// <summary>
		/// Created once at type initialization and shared through Instance.
		/// </summary>
		static FunctionStreamerDatabase instance = new FunctionStreamerDatabase();
		public static FunctionStreamerDatabase Instance {
			get { return instance; }
		}

		public override void RegisterStreamer(string id, Type type, IDataSetStreamer streamer) {
			// IsSubclassOf is false for SimpleFunction itself, so only strict subclasses pass.
			if(!type.IsSubclassOf(typeof(GaltaVan.Util.StdMath.Function.SimpleFunction))) {
				throw new ArgumentException("Type of streamers registered to FunctionStreamerDatabase must be derived from SimpleFunction");
			}
			base.RegisterStreamer(id, type, streamer);
		}

		public override void RegisterStreamable(string id, Type type) {
			if(!type.IsSubclassOf(typeof(GaltaVan.Util.StdMath.Function.SimpleFunction))) {
				throw new ArgumentException("Type of streamers registered to FunctionStreamerDatabase must be derived from SimpleFunction");
			}
			base.RegisterStreamable(id, type);
		}

		/// <summary>
		/// This hides the base method rather than overriding it, so calls through a
		/// StreamerDatabase reference skip the cast; a null base result stays null.
		/// </summary>
		public new GaltaVan.Util.StdMath.Function.SimpleFunction Instanciate(GaltaVan.DataSets.Value val) {
			return (GaltaVan.Util.StdMath.Function.SimpleFunction)base.Instanciate(val);
		}
	}
}
