/*
 * Describes one remote function: its name, its numeric id and its return and argument types.
 */
using GaltaVan.Com;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	public class RPCFunction
	{
		internal string name;
		/// <summary>
		/// Stays 0 until the client resolves the name to an id.
		/// </summary>
		internal int id;
		internal string returnType;
		internal string[] argumentTypes;
		internal string[] argumentNames;

		protected RPCFunction()
		{
		}

		protected RPCFunction(string name, string[] arguments)
		{
			this.name = name;
			setArguments(arguments);
		}

		public RPCFunction(string name, string returnType, string[] arguments)
		{
			this.name = name;
			this.returnType = returnType;
			setArguments(arguments);
		}

		/// <summary>
		/// The input alternates type and name. For example, {"int16","x","double","y"} gives types
		/// {int16,double} and names {x,y}. A trailing odd element is dropped by the integer
		/// division.
		/// </summary>
		private void setArguments(string[] arguments)
		{
			int argc = arguments.Length/2;
			argumentTypes = new string[argc];
			argumentNames = new string[argc];

			int _i = 0;
			for(int i = 0; i < argc; ++i)
			{
				argumentTypes[i] = arguments[_i++];
				argumentNames[i] = arguments[_i++];
			}
		}
	}
}
